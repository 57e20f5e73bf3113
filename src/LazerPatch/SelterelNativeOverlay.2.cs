using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;
using System.Text.Json;
using System.Reflection;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using osu.Game.Graphics.UserInterface;
using osu.Game.Graphics.Containers;
using osu.Game.Graphics.Cursor;
using osu.Game.Online.API;
using osu.Game.Online.API.Requests;
using osu.Game.Online.API.Requests.Responses;
using osu.Game.Online.Chat;
using osu.Game.Rulesets;
using osu.Game.Graphics.Sprites;
using osu.Game.Rulesets.Scoring;
using osu.Game.Screens.Select.Details;
using osu.Game.Beatmaps;
using osu.Game.Users;
using osu.Game.Overlays.Chat.ChannelList;
using osu.Game.Overlays.Comments;
using osu.Game.Skinning;
using osu.Framework.Bindables;
using osu.Framework.Caching;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Shapes;
using osu.Framework.Graphics.Textures;
using osu.Framework.Graphics.Colour;
using osu.Framework.Graphics.Sprites;
using osu.Framework.Input.Events;
using osu.Framework.Localisation;
using osuTK;
using osuTK.Input;
using osuTK.Graphics;

namespace Selterel.LazerPatch;

public static class SelterelNativeOverlay
{
    internal const string PresenceApiRoot = "https://game.example/api";
    /// <summary>
    /// One shared client for every request; proxies are bypassed and the 8 second timeout bounds
    /// each call, including the permission check.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    private static readonly object Gate = new();
    private static WeakReference<object>? _lastOverlay;
    private static SelterelShell? _shell;
    private static int _currentUserId;
    private static bool _canEditBeatmaps;

    public static string ApiRoot
    {
        get
        {
                    // A non-blank SELTEREL_API_ROOT wins, with trailing slashes stripped so
                    // appended "/api/..." paths do not get a double slash.
                    var overridden = Environment.GetEnvironmentVariable("SELTEREL_API_ROOT");
                    if (!string.IsNullOrWhiteSpace(overridden)) 
                        return overridden.TrimEnd('/');
                    return "https://api.game.example";
                }
    }

    /// <summary>
    /// The permission refresh is fire-and-forget; until it finishes, _canEditBeatmaps keeps its
    /// earlier value, which starts as false.
    /// </summary>
    public static void SetCurrentUserId(int userId) { _currentUserId = userId; _ = RefreshBeatmapPermissionAsync(); }
    public static int CurrentUserId => _currentUserId;
                private static async Task RefreshBeatmapPermissionAsync()
                {
                    var s = await GetStringAsync($"{ApiRoot}/api/bat/beatmaps/0/permissions?user_id={_currentUserId}", CancellationToken.None).ConfigureAwait(false);
                    // A failed request returns null, and a missing or non-boolean "allowed"
                    // throws; both cases leave editing disabled.
                    try { _canEditBeatmaps = s != null && JsonDocument.Parse(s).RootElement.GetProperty("allowed").GetBoolean(); } catch { _canEditBeatmaps = false; }
                }
            public static void AppendBatStatusMenuItem(object panel, object menuItems)
            {
                // The menu entry is added only when the server granted rights and the item
                // collection is a non-generic IList.
                if (!_canEditBeatmaps || menuItems is not IList list) return;
                try
                {
                    var p = panel.GetType();
                    // The panel's private fields and properties are read by reflection, so a
                    // renamed member yields null and the method returns without adding anything.
                    var pg = p.GetField("groupedBeatmapSet", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(panel);
                    var beatmapSet = pg?.GetType().GetProperty("BeatmapSet")?.GetValue(pg);
                    int onlineId = Convert.ToInt32(beatmapSet?.GetType().GetProperty("OnlineID")?.GetValue(beatmapSet) ?? 0);
                    var overlay = p.GetProperty("beatmapOverlay", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(panel);
                    // A set with no online ID (0 or less) has nothing to look up on the server, so
                    // no item is added.
                    if (onlineId <= 0 || overlay == null) return;
                    int beatmapId = 0;
                    var select = p.GetProperty("songSelect", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(panel);
                    var workingValue = select?.GetType().GetProperty("Beatmap")?.GetValue(select);
                    var working = workingValue?.GetType().GetProperty("Value")?.GetValue(workingValue);
                    var beatmap = working?.GetType().GetProperty("BeatmapInfo")?.GetValue(working);
                    // The beatmap ID comes from the beatmap currently selected in song select, not
                    // from this panel; it stays 0 when that lookup fails.
                    beatmapId = Convert.ToInt32(beatmap?.GetType().GetProperty("OnlineID")?.GetValue(beatmap) ?? 0);
                    list.Add(new OsuMenuItem("Ranked status", MenuItemType.Standard, () =>
                    {
                        // A known beatmap ID opens that beatmap; otherwise the whole set is shown
                        // by its set ID.
                        if (beatmapId > 0)
                            overlay.GetType().GetMethod("FetchAndShowBeatmap", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(overlay, new object[] { beatmapId });
                        else
                            overlay.GetType().GetMethod("FetchAndShowBeatmapSet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(overlay, new object[] { onlineId });
                    }));
                }
                catch (Exception ex) { Dbg("BNA menu item: " + ex.Message); }
            }

    public static void ProbeApiRoutes()
    {
        _ = ProbeApiRoutesAsync();
    }

    /// <summary>
    /// Each route is requested once and only its status and body length are logged; an exception is
    /// logged and the next probe still runs.
    /// </summary>
    private static async Task ProbeApiRoutesAsync()
    {
        var probes = new (string Name, string Url)[]
        {
            ("leaderboard", ApiRoot + "/api/v2/rankings/osu/performance"),
            ("profile/1522", ApiRoot + "/api/v2/users/1522/osu"),
            ("beatmaps/search", ApiRoot + "/api/v2/beatmapsets/search"),
            ("beatmaps/129891", ApiRoot + "/api/v2/beatmapsets/lookup?beatmap_id=129891"),
            ("friends", ApiRoot + "/api/v2/friends")
        };
        Dbg("api-probe start");
        foreach (var probe in probes)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, probe.Url);
                req.Headers.TryAddWithoutValidation("User-Agent", "SelterelNativeProbe/1.0");
                using var resp = await Http.SendAsync(req).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                Dbg($"api-probe {probe.Name} status={(int)resp.StatusCode} len={body.Length} url={probe.Url}");
            }
            catch (Exception ex) { Dbg("api-probe " + probe.Name + " error=" + ex.Message); }
        }
        Dbg("api-probe done");
    }
    internal static readonly Colour4
        Bg = Colour4.FromHex("#07080b"),
        Panel = Colour4.FromHex("#111319"),
        PanelAlt = Colour4.FromHex("#171a22"),
        Accent = Colour4.FromHex("#ff5b91"),
        AccentDim = Colour4.FromHex("#e8477e"),
        Cyan = Colour4.FromHex("#42d8c6"),
        Gold = Colour4.FromHex("#f3c85f"),
        Text = Colour4.FromHex("#f4f5f7"),
        Muted = Colour4.FromHex("#858b98");
    public static bool TryShow(object overlay, string path)
    {
        if (overlay is not Container host) return false;
        try
        {
            object? previous = null;
            // The previous overlay is captured before the lock and hidden only at the end, once
            // the shell has moved to the new host.
            if (_lastOverlay != null && _lastOverlay.TryGetTarget(out var old) && !ReferenceEquals(old, overlay)) previous = old;
            lock (Gate)
            {
                // At most one shell exists; the old one is detached and disposed before a new one
                // is built.
                if (_shell != null) { try { ((_shell.Parent as Container))?.Remove(_shell, true); } catch { } _shell = null; }
                var container = host;
                try
                {
                    // The shell goes into the overlay's "content" container when one exists,
                    // otherwise into the overlay itself. The fallback walk covers private fields
                    // declared on base types, which FlattenHierarchy does not return.
                    var contentField = overlay.GetType().GetField("content", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                    if (contentField == null)
                        for (var t = overlay.GetType().BaseType; t != null && contentField == null; t = t.BaseType)
                            contentField = t.GetField("content", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (contentField?.GetValue(overlay) is Container contentHost) container = contentHost;
                }
                catch { }
                DimStockChildren(container);
                // MinValue depth draws the shell above the stock children. AlwaysPresent keeps it
                // updating even at zero alpha.
                _shell = new SelterelShell(HideHost) { Depth = float.MinValue, AlwaysPresent = true };
                container.Add(_shell);
                _lastOverlay = new WeakReference<object>(overlay);
                _shell.Navigate(path, true);
                Dbg($"native show path={path} type={overlay.GetType().FullName} host={container.GetType().Name}");
                // Tabbed overlays rebuild their content themselves, so the shell is also swapped
                // in as their Child afterwards.
                if (IsTabbedOverlay(overlay))
                    ScheduleTabbedReplacement(overlay, path);
                if (string.Equals(Environment.GetEnvironmentVariable("SELTEREL_NATIVE_PROBE"), "1", StringComparison.Ordinal))
                    _shell.ScheduleRouteProbe();
                if (previous != null)
                    HideOverlay(previous);
                return true;
            }
        }
        catch (Exception ex)
        {
            Dbg("TryShow failed: " + ex);
            return false;
        }
    }

    public static void HideHost()
    {
        try
        {
            object? overlay = null;
            // The target is taken before clearing state, so the overlay can still be hidden after
            // _lastOverlay is reset.
            if (_lastOverlay != null && _lastOverlay.TryGetTarget(out var old)) overlay = old;
            lock (Gate)
            {
                if (_shell != null)
                {
                    try { ((_shell.Parent as Container))?.Remove(_shell, true); } catch { }
                    _shell = null;
                }
                _lastOverlay = null;
            }
            if (overlay != null) HideOverlay(overlay);
        }
        catch (Exception ex) { Dbg("HideHost: " + ex.Message); }
    }

    private static void DimStockChildren(Container host)
    {
        try
        {
            // A snapshot of the children is taken so the list can change while it is being walked.
            // Stock children are hidden with alpha only, not removed.
            foreach (var child in host.Children.ToArray())
                if (child is not SelterelShell)
                    child.Alpha = 0;
        }
        catch (Exception ex) { Dbg("DimStockChildren: " + ex.Message); }
    }

    /// <summary>
    /// Any non-success status, timeout or exception produces null, so callers must treat null as
    /// "no data".
    /// </summary>
    internal static async Task<string?> GetStringAsync(string url, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", "SelterelNative/1.0");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Dbg("GET " + url + " -> " + ex.Message); return null; }
    }

    /// <summary>
    /// Logging must never throw into callers, so every I/O failure is ignored.
    /// </summary>
    internal static void Dbg(string msg)
    {
        try
        {
            Directory.CreateDirectory(@"D:\Selterel\logs");
            File.AppendAllText(@"D:\Selterel\logs\native-overlay.log", $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        }
        catch { }
    }
    private static bool IsTabbedOverlay(object overlay)
    {
        var name = overlay.GetType().FullName;
        return name == "osu.Game.Overlays.RankingsOverlay"
            || name == "osu.Game.Overlays.BeatmapListingOverlay"
            || name == "osu.Game.Overlays.DashboardOverlay";
    }

    /// <summary>
    /// Ten tries 300 ms apart, each queued on the overlay's update thread through its own
    /// Schedule(Action). The loop stops early only if no such method exists.
    /// </summary>
    private static async void ScheduleTabbedReplacement(object overlay, string path)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(300).ConfigureAwait(false);
            try
            {
                var schedule = overlay.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "Schedule" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Action));
                if (schedule == null) break;
                schedule.Invoke(overlay, new object[] { (Action)(() => ReplaceTabbedChild(overlay, path)) });
            }
            catch (Exception ex) { Dbg("schedule native replacement: " + ex.Message); }
        }
    }

    private static void HideOverlay(object overlay)
    {
        // Only a parameterless Hide is invoked; if none exists, nothing happens.
        overlay.GetType().GetMethod("Hide", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(overlay, null);
    }

    internal static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => Http.SendAsync(request);

    private static void ReplaceTabbedChild(object overlay, string path)
    {
        try
        {
            var childProperty = overlay.GetType().GetProperty("Child", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Without a writable Child the tabbed overlay is left unchanged and the shell added
            // earlier stays in place.
            if (childProperty?.CanWrite != true)
            {
                Dbg("native replacement: Child property is not writable");
                return;
            }
            lock (Gate)
            {
                if (_shell != null)
                {
                    // The current shell is detached before the new one replaces the overlay's
                    // Child, so only one shell exists at a time.
                    try { (_shell.Parent as Container)?.Remove(_shell, true); } catch { }
                }

                var shell = new SelterelShell(HideHost) { RelativeSizeAxes = Axes.Both, Depth = float.MinValue, AlwaysPresent = true };
                childProperty.SetValue(overlay, shell);
                _shell = shell;
                _lastOverlay = new WeakReference<object>(overlay);
                shell.Navigate(path, true);
                Dbg("native replacement path=" + path + " child=" + shell.GetType().Name);
            }
        }
        catch (Exception ex) { Dbg("native replacement failed: " + ex); }
    }
}
