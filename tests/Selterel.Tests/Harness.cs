using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Sprites;
using osu.Game.Overlays;
using Selterel.LazerPatch;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selterel.Tests;

/// <summary>
/// The stand-in API server, started on a free loopback port with a data file; the test run's
/// server is pointed at by SELTEREL_API_ROOT and SELTEREL_PRESENCE_API_ROOT.
/// </summary>
public sealed class Server : IDisposable
{
    private readonly Process process;

    public Server(object data)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, JsonSerializer.Serialize(data));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        process = Process.Start(new ProcessStartInfo("dotnet", $"Selterel.Server.dll \"{file}\" --urls {Root}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
        });
        using var http = new HttpClient();
        var clock = Stopwatch.StartNew();
        while (!Try(() => http.GetAsync(Root + "/api/v2/beatmapsets/search").Result.IsSuccessStatusCode))
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the stand-in server did not start");
            Thread.Sleep(100);
        }
    }

    public static Server Main { get; } = Start();

    public string Root { get; }

    public string Get(string route) => new HttpClient().GetStringAsync(Root + route).Result;

    public void Dispose() => process.Kill();

    public void Use()
    {
        Environment.SetEnvironmentVariable("SELTEREL_API_ROOT", Root);
        Environment.SetEnvironmentVariable("SELTEREL_PRESENCE_API_ROOT", Root + "/api");
    }

    private static bool Try(Func<bool> check)
    {
        try { return check(); } catch { return false; }
    }

    private static Server Start()
    {
        var server = new Server(TestData.Build(friends: true));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Dispose();
        return server;
    }
}

/// <summary>
/// An overlay as the game shows it for a path, with the patch's shell over it, driven by frames on
/// the test's game thread.
/// </summary>
public sealed class Screen
{
    public Screen(Container overlay)
    {
        Overlay = overlay;
    }

    public Container Overlay { get; }

    public IReadOnlyList<string> Texts => Visible(Overlay).Select(t => t.Text).ToList();

    public SelterelShell Shell => Find<SelterelShell>();

    /// <summary>
    /// Opens the overlay that the game opens for the path through TryShow, with the API settings
    /// pointed at the server, and runs frames until the page has loaded; on a tabbed overlay, until
    /// its shell has stopped being replaced.
    /// </summary>
    public static Screen Show(string path, Server server = null)
    {
        var screen = Open(path, server);
        if (screen.Overlay is RankingsOverlay or BeatmapListingOverlay or DashboardOverlay)
        {
            var shell = screen.Shell;
            var replaced = Stopwatch.StartNew();
            var changes = 0;
            screen.RunUntil(() =>
            {
                if (screen.Shell != shell)
                {
                    shell = screen.Shell;
                    changes++;
                    replaced.Restart();
                }
                return changes > 0 && replaced.Elapsed > TimeSpan.FromSeconds(1.5);
            });
        }
        screen.Loaded();
        return screen;
    }

    public static Screen Open(string path, Server server = null)
    {
        (server ?? Server.Main).Use();
        var screen = new Screen(OverlayFor(path));
        screen.Overlay.UpdateSubTree();
        Assert.True(SelterelNativeOverlay.TryShow(screen.Overlay, path));
        return screen;
    }

    public static Container OverlayFor(string path) => path switch
    {
        _ when path.StartsWith("/leaderboard") => new RankingsOverlay(),
        _ when path.StartsWith("/beatmaps/search") => new BeatmapListingOverlay(),
        _ when path.StartsWith("/friends") => new DashboardOverlay(),
        _ when path.StartsWith("/profile/") => new UserProfileOverlay(),
        _ => new BeatmapSetOverlay(),
    };

    /// <summary>
    /// Runs the tests on a thread of their own that runs the frames, as the game's update thread does.
    /// </summary>
    public static void OnGameThread(Action test)
    {
        ExceptionDispatchInfo failure = null;
        var thread = new Thread(() =>
        {
            try { test(); } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
        });
        thread.Start();
        thread.Join();
        failure?.Throw();
    }

    public void RunUntil(Func<bool> done, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Overlay.UpdateSubTree();
            if (done())
                return;
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(seconds), "timed out; the screen shows: " + string.Join(" | ", Texts));
            Thread.Sleep(10);
        }
    }

    public void RunFor(double seconds)
    {
        var clock = Stopwatch.StartNew();
        RunUntil(() => clock.Elapsed > TimeSpan.FromSeconds(seconds));
    }

    public void Loaded() => RunUntil(() => !Texts.Contains("Loading..."));

    /// <summary>
    /// Runs the action of the clickable drawable around the first visible text that has one, then
    /// lets the page load.
    /// </summary>
    public void Click(string text)
    {
        var clickable = Visible(Overlay).Where(t => t.Text == text).Select(Clickable).First(c => c != null);
        clickable.Action();
        Loaded();
    }

    public void Contains(params string[] texts)
    {
        foreach (var text in texts)
            Assert.Contains(text, Texts);
    }

    /// <summary>
    /// Asserts that the texts stand on the screen in this order.
    /// </summary>
    public void InOrder(params string[] texts)
    {
        var position = -1;
        foreach (var text in texts)
        {
            position = Texts.ToList().IndexOf(text, position + 1);
            Assert.True(position >= 0, $"'{text}' is not in order in: " + string.Join(" | ", Texts));
        }
    }

    /// <summary>
    /// The texts that follow the first text equal to the label.
    /// </summary>
    public string[] After(string label, int count) => Texts.SkipWhile(t => t != label).Skip(1).Take(count).ToArray();

    public T Find<T>() => All(Overlay).OfType<T>().FirstOrDefault();

    public static void Eventually(Func<bool> check, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!check())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
            Thread.Sleep(20);
        }
    }

    private static ClickableContainer Clickable(Drawable drawable)
    {
        for (var d = drawable.Parent; d != null; d = d.Parent)
            if (d is ClickableContainer clickable)
                return clickable;
        return null;
    }

    private static IEnumerable<Drawable> All(Drawable drawable) =>
        drawable is Container container ? container.Children.SelectMany(All).Prepend(drawable) : [drawable];

    private static IEnumerable<SpriteText> Visible(Drawable drawable) => drawable.Alpha == 0 ? [] : drawable switch
    {
        SpriteText text => [text],
        Container container => container.Children.SelectMany(Visible),
        _ => [],
    };
}

/// <summary>
/// The tests' data: 24 players on one beatmap in one mode and client family, ranked 1 to 24 by pp
/// and the other way round by ranked score, and the first two with more plays.
/// </summary>
public static class TestData
{
    public const int Editor = 1, Player = 2;

    public static object Build(bool friends)
    {
        var players = Enumerable.Range(1, 24).Select(id => new
        {
            user_id = id,
            username = id switch { Editor => "Alice", Player => "Bob", _ => $"Player {id:00}" },
            country_code = id % 2 == 0 ? "DE" : "PL",
            clan_tag = id == Editor ? "AAA" : "",
            description = "",
            user_status = id <= 2 ? "online" : "offline",
            can_edit_beatmaps = id == Editor,
        });
        var scores = Enumerable.Range(1, 24).Select(id => Play(id, 11, 1000 - 10 * id, 1000 * id, id switch { 1 => 0.9876, 2 => 98.76, 3 => 9876, _ => 95 }, "A", 60, 1)).Concat(
        [
            Play(Editor, 12, 300, 500_000, 0.9876, "XH", 93_600, 2),
            Play(Editor, 21, 200, 400_000, 0.9876, "S", 60, 3),
            Play(Player, 12, 250, 900_000, 98.76, "S", 12_300, 4),
        ]);
        return new
        {
            players,
            scores,
            beatmapsets = new[]
            {
                new { id = 10, artist = "Artist A", title = "Title A", creator = "Alice", beatmaps = new[] { Beatmap(11, "Easy"), Beatmap(12, "Hard") } },
                new { id = 20, artist = "Artist B", title = "Title B", creator = "Bob", beatmaps = new[] { Beatmap(21, "Insane") } },
            },
            friends = friends ? new[] { Player, 3 } : null,
        };
    }

    private static object Play(int user, int beatmap, double pp, long score, double accuracy, string grade, int length, int day) => new
    {
        user_id = user, beatmap_id = beatmap, mode = "Standard", client_family = "lazer", score, performance_points = pp,
        accuracy, max_combo = 500, grade, mods = "HD", hits = 700, length, played_at = new DateTime(2026, 12, day, 12, 0, 0, DateTimeKind.Utc),
    };

    private static object Beatmap(int id, string version) =>
        new { id, version, difficulty_rating = id / 4.0, mode = "osu", status = 0 };
}
