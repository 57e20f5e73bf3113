using System.Text.RegularExpressions;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Sprites;
using osu.Framework.Graphics.UserInterface;
using osu.Framework.Input.Events;
using osu.Framework.Localisation;
using osu.Game.Graphics.UserInterface;
using osu.Game.Overlays;
using osu.Game.Overlays.Settings;
using osu.Game.Screens.Select;
using osuTK.Input;
using Selterel.LazerPatch;
using Selterel.NativeUi;
using Xunit;

namespace Selterel.Tests;

/// <summary>
/// Each job, driven through the hooks as the game calls them, on the stand-in overlays.
/// </summary>
public class HookTests
{
    [Fact]
    public void Rankings_list_players_by_pp_reorder_by_ranked_score_page_and_fall_back_to_all_families() => Screen.OnGameThread(() =>
    {
        var screen = Screen.Show("/leaderboard");
        // Totals match a 0.95-per-place weighting of each player's best plays: Alice's 990 +
        // 300·0.95 + 200·0.95² = 1455.5, shown as 1456pp, and Bob's 980 + 250·0.95 = 1217.5, shown
        // as 1218pp.
        screen.InOrder("1st", "[PL] Alice [AAA]", "1456pp", "98.76%", "2nd", "[DE] Bob", "1218pp", "98.76%", "3rd", "[PL] Player 03");

        screen.Click("Ranked score");
        // By ranked score, Bob has 2000 + 900000 = 902000 and Alice has 1000 + 500000 + 400000 =
        // 901000. The next highest is Player 24 with 24000.
        screen.InOrder("1st", "[DE] Bob", "2nd", "[PL] Alice [AAA]", "3rd", "[DE] Player 24");

        screen.Click("Next");
        screen.Contains("osu! · Ranked score · page 2");
        // Bob leads the ranked-score order, so he must not be on page 2.
        Assert.DoesNotContain("[DE] Bob", screen.Texts);

        // No stable scores exist in the data, so the list falls back to all families and keeps the
        // ranked-score order.
        screen.Click("stable");
        screen.InOrder("1st", "[DE] Bob", "2nd", "[PL] Alice [AAA]");
    });

    [Fact]
    public void Profile_by_id_and_by_name_shows_rank_pp_grades_and_scores() => Screen.OnGameThread(() =>
    {
        var screen = Screen.Show("/profile/1");
        Assert.Equal(["#1"], screen.After("GLOBAL", 1));
        Assert.Equal(["1456pp"], screen.After("PP", 1));
        // Alice's grades are A on Easy, XH on Hard and S on Insane, so every other count is 0.
        Assert.Equal(["XH", "1", "X", "0", "SH", "0", "S", "1", "A", "1"], screen.After("Grade collection", 10));
        // Best scores are ordered by pp (990, 300, 200). Recent scores are ordered by played day
        // (3, 2, 1).
        screen.InOrder("Alice",
            "Best scores", "Artist A - Title A [Easy]", "Artist A - Title A [Hard]", "Artist B - Title B [Insane]",
            "Recent scores", "Artist B - Title B [Insane]", "Artist A - Title A [Hard]", "Artist A - Title A [Easy]");
        // Only Insane counts as a first place: Bob's 900000 beats her on Hard, and Player 24 leads
        // Easy by score.
        Assert.Equal(["S", "Artist B - Title B [Insane]", "HD", "200pp", "98.76%", ">", "profile #1 · osu!"], screen.After("First places", 7));

        var byName = Screen.Show("/profile/Bob");
        Assert.Equal("Bob", byName.Texts[1]);
        Assert.Equal(["#2"], byName.After("GLOBAL", 1));

        // An unknown name ends on the error text rather than on an empty profile.
        Screen.Show("/profile/Nobody").Contains("User not found / API error");
    });

    [Fact]
    public void Beatmaps_search_opens_a_set_then_a_difficulty_and_a_bad_set_id_says_so() => Screen.OnGameThread(() =>
    {
        var screen = Screen.Show("/beatmaps/search");
        // Set 10 has status 0, which is shown as "pending".
        screen.InOrder("Artist A - Title A", "pending · by Alice · set 10", "Artist B - Title B");

        screen.Click("Artist A - Title A");
        // Star ratings come from id / 4.0 in the data: 11/4 = 2.75 and 12/4 = 3.00.
        screen.InOrder("Title A", "Artist A · by Alice", "[Easy] 2.75*", "#11 · osu", "[Hard] 3.00*", "#12 · osu");

        screen.Click("[Hard] 3.00*");
        screen.InOrder("Artist A - Title A", "opened via beatmap 12", "[Easy] 2.75*", "> [Hard] 3.00*", "beatmap 12");

        // Open is used instead of Show, so the test waits for the error text itself instead of for
        // loading to end.
        var bad = Screen.Open("/beatmapsets/x1");
        bad.RunUntil(() => bad.Texts.Contains("Bad set id"));
    });

    [Fact]
    public void Beatmap_status_buttons_change_the_status_for_the_allowed_player_only() => Screen.OnGameThread(() =>
    {
        // Only the Editor has can_edit_beatmaps set, so only that user gets the status line and
        // the buttons.
        SelterelNativeOverlay.SetCurrentUserId(TestData.Editor);
        var screen = Screen.Show("/beatmaps/21");
        screen.InOrder("Status: pending", "Pending", "Ranked", "Approved", "Qualified", "Loved", "Graveyard", "Artist B - Title B");

        screen.Click("Loved");
        screen.RunUntil(() => screen.Texts.Contains("beatmap 21 status updated"));
        // The new status is read back from the shared server, so later tests see beatmap 21 as
        // loved.
        Assert.Contains("\"status\":\"loved\"", Server.Main.Get("/api/v2/beatmaps/lookup?id=21"));

        SelterelNativeOverlay.SetCurrentUserId(TestData.Player);
        var denied = Screen.Show("/beatmaps/21");
        denied.Contains("Artist B - Title B");
        Assert.DoesNotContain(denied.Texts, t => t.StartsWith("Status:") || t == "Loved");
    });

    [Fact]
    public void Home_lists_friends_or_top_players_the_players_online_and_searches_users() => Screen.OnGameThread(() =>
    {
        var screen = Screen.Show("/friends");
        // The friends list holds Player and player 3, so their global ranks by pp, #2 and #3,
        // appear.
        screen.InOrder("Bob", "#2", "Player 03", "#3", "2 friends");

        screen.Click("Currently online");
        // Only users 1 and 2 have user_status "online".
        screen.InOrder("Alice", "online", "Bob", "online", "2 online");
        Assert.DoesNotContain("Player 03", screen.Texts);

        screen.Click("User search");
        var box = screen.Find<OsuTextBox>();
        // Enter on an empty box must show the prompt without starting a load.
        box.TriggerEvent(new KeyDownEvent(Key.Enter));
        screen.Contains("Enter a username and press Enter");
        Assert.DoesNotContain("Loading...", screen.Texts);
        box.Text = "Player 03";
        box.TriggerEvent(new KeyDownEvent(Key.Enter));
        screen.Loaded();
        Assert.Equal(["#3"], screen.After("GLOBAL", 1));

        // This second server is built without friends, so the friends request fails and the page
        // falls back to top rankings.
        using var refusing = new Server(TestData.Build(friends: false));
        var fallback = Screen.Show("/friends", refusing);
        fallback.InOrder("Friends API needs auth — showing top rankings instead", "Alice", "1456pp · #1", "Bob", "1218pp · #2");
    });

    [Fact]
    public void Back_and_escape_go_back_while_escape_at_the_start_and_close_hide_the_overlay() => Screen.OnGameThread(() =>
    {
        var screen = Screen.Show("/leaderboard");
        screen.Click("[DE] Bob");
        Assert.Equal(["#2"], screen.After("GLOBAL", 1));
        screen.Click("Back");
        screen.Contains("Rankings", "[DE] Bob");

        screen.Click("[DE] Bob");
        // The first Escape goes back to the rankings page. The second Escape, pressed at the start
        // page, removes the shell and hides the overlay.
        screen.Shell.TriggerEvent(new KeyDownEvent(Key.Escape));
        screen.Loaded();
        screen.Contains("Rankings", "[DE] Bob");
        screen.Shell.TriggerEvent(new KeyDownEvent(Key.Escape));
        Assert.Null(screen.Shell);
        Assert.Equal(0, screen.Overlay.Alpha);

        var unknown = Screen.Show("/nowhere");
        unknown.Contains("Unknown route: /nowhere");
        // Showing another path closes the overlay still open on the unknown route.
        var next = Screen.Show("/profile/1");
        Assert.Null(unknown.Shell);
        Assert.Equal(0, unknown.Overlay.Alpha);
        next.Click("Close");
        Assert.Null(next.Shell);
        Assert.Equal(0, next.Overlay.Alpha);
    });

    [Fact]
    public void A_tabbed_overlay_gets_a_new_shell_as_its_child_on_the_same_path_and_keeps_it_while_the_user_moves_on_or_closes() => Screen.OnGameThread(() =>
    {
        var screen = Screen.Open("/leaderboard");
        var first = screen.Shell;
        // The first shell is replaced once, and the overlay must end up with exactly one child
        // that is a new shell.
        screen.RunUntil(() => screen.Overlay.Children.Count == 1 && screen.Overlay.Children[0] is SelterelShell shell && shell != first, 5);
        screen.Loaded();
        screen.InOrder("Rankings", "1st", "[PL] Alice [AAA]");

        screen.Click("[DE] Bob");
        // Frames keep running so that a late replacement on this tabbed overlay would reset the
        // profile back to the rankings page and fail the next check.
        screen.RunFor(0.7);
        Assert.Equal(["#2"], screen.After("GLOBAL", 1));
        screen.Click("Close");
        // The same wait after Close checks that no new shell comes back.
        screen.RunFor(0.7);
        Assert.Null(screen.Shell);
    });

    [Fact]
    public void Ranked_status_menu_item_opens_the_selected_beatmap_or_the_set_for_the_allowed_player_only()
    {
        Server.Main.Use();
        var overlay = new BeatmapSetOverlay();
        var withDifficulty = new BeatmapSetPanel(10, overlay, 12);
        var setOnly = new BeatmapSetPanel(20, overlay, 0);
        List<MenuItem> Menu(BeatmapSetPanel panel)
        {
            var items = new List<MenuItem>();
            SelterelNativeOverlay.AppendBatStatusMenuItem(panel, items);
            return items;
        }

        SelterelNativeOverlay.SetCurrentUserId(TestData.Editor);
        // The menu is rebuilt until the item appears, because it can be missing on the first
        // calls.
        Screen.Eventually(() => Menu(withDifficulty).Count == 1);
        var item = Menu(withDifficulty).Single();
        Assert.Equal("Ranked status", item.Text);
        item.Action();
        // The panel has a selected beatmap, 12, so the item opens that beatmap. The second panel
        // has 0, so it opens set 20.
        Assert.Equal(12, overlay.RequestedBeatmapId);
        Menu(setOnly).Single().Action();
        Assert.Equal(20, overlay.RequestedBeatmapSetId);

        SelterelNativeOverlay.SetCurrentUserId(TestData.Player);
        Screen.Eventually(() => Menu(withDifficulty).Count == 0);
    }

    [Fact]
    public void Theme_section_is_added_first_once_and_keeps_the_chosen_theme()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "selterel-theme.txt");
        // The theme file is deleted first so that a choice saved by an earlier run cannot leak
        // into the default check.
        File.Delete(file);
        SettingsEnumDropdown<SelterelTheme> Open(SettingsSection section)
        {
            section.UpdateSubTree();
            return section.Children.OfType<SettingsEnumDropdown<SelterelTheme>>().Single();
        }
        SettingsSection NewSection() => SelterelThemeSettingsPatch.AddSection(new List<SettingsSection>()).Single();

        var sections = new List<SettingsSection> { new StockSection() };
        SelterelThemeSettingsPatch.AddSection(sections);
        SelterelThemeSettingsPatch.AddSection(sections);
        // Two calls add only one section, and it goes ahead of the stock one.
        Assert.Equal(2, sections.Count);
        var dropdown = Open(sections[0]);
        Assert.Equal(SelterelTheme.Selterel, dropdown.Current.Value);
        // The default theme is not written to disk, and no notice is shown until the user changes
        // the theme.
        Assert.False(File.Exists(file));
        Assert.Null(dropdown.NoticeText);

        dropdown.Current.Value = SelterelTheme.Ember;
        Assert.Equal("ember", File.ReadAllText(file));
        Assert.Equal("Restart lazer to apply the theme.", dropdown.NoticeText);
        Assert.Equal(SelterelTheme.Ember, Open(NewSection()).Current.Value);

        File.WriteAllText(file, "bogus");
        // An unreadable theme name falls back to the default theme.
        Assert.Equal(SelterelTheme.Selterel, Open(NewSection()).Current.Value);
        File.Delete(file);
    }

    [Fact]
    public void Probes_log_each_route_and_the_shell_visits_five_routes() => Screen.OnGameThread(() =>
    {
        var log = Path.Combine(@"D:\Selterel\logs", "native-overlay.log");
        // The log is read from its length at this point, so only lines written during this test
        // are matched.
        var start = File.Exists(log) ? new FileInfo(log).Length : 0;
        string Logged()
        {
            // ReadWrite sharing lets the log be read while the patch may still hold it open for
            // writing.
            using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = start;
            return new StreamReader(stream).ReadToEnd();
        }

        Server.Main.Use();
        SelterelNativeOverlay.ProbeApiRoutes();
        Screen.Eventually(() => Logged().Contains("] api-probe done"));
        foreach (var route in new[] { "leaderboard", "profile/1522", "beatmaps/search", "beatmaps/129891", "friends" })
            Assert.Matches($"api-probe {Regex.Escape(route)} status=\\d+ ", Logged());
        Assert.Contains("api-probe beatmaps/search status=200", Logged());

        // With this variable set, the shell visits the five routes. It is cleared in finally so
        // that later tests do not probe.
        Environment.SetEnvironmentVariable("SELTEREL_NATIVE_PROBE", "1");
        try
        {
            var screen = Screen.Show("/profile/1");
            screen.RunUntil(() => Logged().Contains("] probe done"), 20);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELTEREL_NATIVE_PROBE", null);
        }
        foreach (var route in new[] { "/leaderboard", "/profile/1522", "/beatmaps/search", "/beatmaps/129891", "/friends" })
            Assert.Contains($"probe visited path={route} status=", Logged());
    });

    /// <summary>
    /// A stock section of the game's settings.
    /// </summary>
    private sealed class StockSection : SettingsSection
    {
        /// <summary>
        /// The header and icon exist only to make the section concrete, so it can stand as the
        /// stock section the theme section goes before.
        /// </summary>
        public override LocalisableString Header => "Audio";

        public override Drawable CreateIcon() => new SpriteIcon();
    }
}

/// <summary>
/// The rules the pages rest on, where a fault would show on screen.
/// </summary>
public class DisplayRuleTests
{
    [Fact]
    public void Leaderboard_shows_any_accuracy_form_as_a_percentage_and_ranks_as_ordinals() => Screen.OnGameThread(() =>
    {
        var screen = Screen.Show("/leaderboard");
        // Players 1 to 3 store accuracy as 0.9876, 98.76 and 9876, and all three forms must read
        // 98.76%.
        Assert.Equal(["98.76%", "98.76%", "98.76%"], screen.Texts.Where(t => t.StartsWith("98.")));
        // The teens 11th to 13th take "th", while 21st to 23rd take the usual suffixes.
        screen.InOrder("1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st", "22nd", "23rd", "24th");
    });

    [Fact]
    public void Profile_shows_play_time_and_accuracy_and_a_query_or_trailing_slash_opens_the_same_page() => Screen.OnGameThread(() =>
    {
        var screen = Screen.Show("/profile/1/?mode=osu");
        Assert.Equal("Alice", screen.Texts[1]);
        // Alice's lengths sum to 60 + 93600 + 60 = 93720 seconds, which is 26h 2m, shown as "1d
        // 2h".
        Assert.Equal(["1d 2h"], screen.After("Playtime", 1));
        screen.Contains("98.76% accuracy · 3 plays");

        // Bob's lengths sum to 60 + 12300 = 12360 seconds, which is 3h 26m. The path's trailing
        // slash must not change the page.
        Assert.Equal(["3h 26m"], Screen.Show("/profile/2/").After("Playtime", 1));
    });
}
