// Plays the game's part with the patch's hooks: sets the signed-in player, adds the theme section
// to the settings, opens the overlay that the game shows for a path and lets the patch take it
// over, running frames on this thread until the page has loaded. Then it prints what the screen
// shows. Usage: LazerHost [path] [user-id]
using System.Diagnostics;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Sprites;
using osu.Game.Overlays;
using osu.Game.Overlays.Settings;
using Selterel.LazerPatch;
using Selterel.NativeUi;

var path = args.Length > 0 ? args[0] : "/leaderboard";
if (args.Length > 1)
    SelterelNativeOverlay.SetCurrentUserId(int.Parse(args[1]));

var sections = new List<SettingsSection>();
SelterelThemeSettingsPatch.AddSection(sections);
foreach (var section in sections)
{
    section.UpdateSubTree();
    var dropdown = section.Children.OfType<SettingsEnumDropdown<SelterelTheme>>().FirstOrDefault();
    Console.WriteLine($"Settings section: {section.Header} (theme: {dropdown?.Current.Value})");
}

Container overlay = path switch
{
    _ when path.StartsWith("/leaderboard") => new RankingsOverlay(),
    _ when path.StartsWith("/beatmaps/search") => new BeatmapListingOverlay(),
    _ when path.StartsWith("/friends") => new DashboardOverlay(),
    _ when path.StartsWith("/profile/") => new UserProfileOverlay(),
    _ => new BeatmapSetOverlay(),
};
if (!SelterelNativeOverlay.TryShow(overlay, path))
{
    Console.Error.WriteLine("The patch did not take over " + overlay.GetType().Name);
    return 1;
}

// A tabbed overlay has its shell replaced after it loads: the page counts once that has stopped.
var tabbed = overlay is RankingsOverlay or BeatmapListingOverlay or DashboardOverlay;
var shell = overlay.Children[^1];
var replacedAt = TimeSpan.Zero;
var clock = Stopwatch.StartNew();
while (clock.Elapsed < TimeSpan.FromSeconds(20))
{
    overlay.UpdateSubTree();
    if (overlay.Children.Count > 0 && overlay.Children[^1] != shell)
    {
        shell = overlay.Children[^1];
        replacedAt = clock.Elapsed;
    }

    var settled = !tabbed || replacedAt > TimeSpan.Zero && clock.Elapsed - replacedAt > TimeSpan.FromSeconds(1);
    if (settled && !VisibleTexts(overlay).Contains("Loading..."))
        break;
    Thread.Sleep(16);
}

Console.WriteLine($"{overlay.GetType().Name} {path}:");
foreach (var text in VisibleTexts(overlay))
    Console.WriteLine(text);
return 0;

static IEnumerable<string> VisibleTexts(Drawable drawable) => drawable.Alpha == 0 ? [] : drawable switch
{
    SpriteText sprite => [sprite.Text],
    Container container => container.Children.SelectMany(VisibleTexts),
    _ => [],
};
