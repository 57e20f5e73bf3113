/*
 * Overlays the game's online panels with a SelterelShell navigated to a path, and adds a Ranked
 * status context-menu entry for users whose permission check against the local service returned
 * allowed. TryShow hides the overlay's stock children and adds the shell on top. For tabbed
 * overlays it also keeps a fresh shell as the overlay's Child, swapped in through the overlay's
 * own Schedule. Every shell swap goes through one static slot guarded by Gate. HideHost clears
 * that slot and calls Hide on the last overlay through a weak reference. All network calls share
 * one HttpClient, and failures are logged to a file rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;

namespace Selterel.LazerPatch
{
    public static partial class SelterelNativeOverlay
    {
        /// <summary>
        /// One client serves the whole process: it uses no proxy, follows redirects and cuts every
        /// request off after 8 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = true
        }) { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Guards _shell and _lastOverlay so that only one shell is tracked at a time.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Held weakly so a closed overlay can still be collected. HideHost calls Hide only while
        /// the target is alive.
        /// </summary>
        private static WeakReference<object> _lastOverlay;
        private static SelterelShell _shell;
        private static int _currentUserId;
        /// <summary>
        /// Starts false, so no menu entry appears until a permission response arrives with allowed
        /// set to true.
        /// </summary>
        private static bool _canEditBeatmaps;

        public static void SetCurrentUserId(int userId)
        {
            _currentUserId = userId;
            // Not awaited. The flag updates whenever the response arrives, and
            // AppendBatStatusMenuItem reads whatever value is current when the menu is built.
            RefreshBeatmapPermissionAsync();
        }

        public static int CurrentUserId => _currentUserId;

        private static async Task RefreshBeatmapPermissionAsync()
        {
            // GetStringAsync returns null for a non-success status or any exception.
            var body = await GetStringAsync($"{ApiRoot}/api/bat/beatmaps/0/permissions?user_id={_currentUserId}", CancellationToken.None).ConfigureAwait(false);
            try
            {
                // A null body is parsed as a denial. A missing allowed property or a non-boolean
                // value throws, which also ends as false.
                using var doc = JsonDocument.Parse(body ?? "{\"allowed\":false}");
                _canEditBeatmaps = doc.RootElement.GetProperty("allowed").GetBoolean();
            }
            catch
            {
                _canEditBeatmaps = false;
            }
        }

        public static void AppendBatStatusMenuItem(object panel, object menuItems)
        {
            // Leaves the menu untouched when permission is off or the items are not a non-generic
            // IList.
            if (!_canEditBeatmaps || !(menuItems is System.Collections.IList list))
                return;

            try
            {
                // Reads the panel's private members by name. If any link in the chain is missing,
                // the null-conditional calls give null and the set id falls back to 0.
                var mappingField = panel.GetType().GetField("groupedBeatmapSet", BindingFlags.NonPublic | BindingFlags.Instance);
                var mapping = mappingField?.GetValue(panel);
                var set = mapping?.GetType().GetProperty("BeatmapSet")?.GetValue(mapping);
                var setId = Convert.ToInt32(set?.GetType().GetProperty("OnlineID")?.GetValue(set) ?? 0);
                var overlayProperty = panel.GetType().GetProperty("beatmapOverlay", BindingFlags.NonPublic | BindingFlags.Instance);
                var overlay = overlayProperty?.GetValue(panel);
                // Without an online set id or an overlay to open, no item is added.
                if (setId <= 0 || overlay == null)
                    return;

                int beatmapId = 0;
                var songSelectProperty = panel.GetType().GetProperty("songSelect", BindingFlags.NonPublic | BindingFlags.Instance);
                var songSelect = songSelectProperty?.GetValue(panel);
                var beatmapBindable = songSelect?.GetType().GetProperty("Beatmap")?.GetValue(songSelect);
                var beatmapValue = beatmapBindable?.GetType().GetProperty("Value")?.GetValue(beatmapBindable);
                var beatmapInfo = beatmapValue?.GetType().GetProperty("BeatmapInfo")?.GetValue(beatmapValue);
                // A beatmap id of 0 means no selected difficulty could be resolved, so a click
                // opens the whole set instead.
                beatmapId = Convert.ToInt32(beatmapInfo?.GetType().GetProperty("OnlineID")?.GetValue(beatmapInfo) ?? 0);

                list.Add(new osu.Game.Graphics.UserInterface.OsuMenuItem(
                    "Ranked status",
                    osu.Game.Graphics.UserInterface.MenuItemType.Standard,
                    () =>
                    {
                        // Both ids are captured when the menu is built, not when the item is
                        // clicked.
                        if (beatmapId > 0)
                        {
                            var showDifficulty = overlay.GetType().GetMethod("FetchAndShowBeatmap", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                            showDifficulty?.Invoke(overlay, new object[] { beatmapId });
                            return;
                        }

                        var show = overlay.GetType().GetMethod("FetchAndShowBeatmapSet", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        show?.Invoke(overlay, new object[] { setId });
                    }));
            }
            catch (Exception ex)
            {
                // list.Add is the last step in the try block, so on any failure the menu keeps
                // only its stock items.
                Dbg("BNA menu item: " + ex.Message);
            }
        }

        public static void ProbeApiRoutes()
        {
            // The task is discarded. Each probe catches its own errors, so the task does not
            // fault.
            _ = ProbeApiRoutesAsync();
        }

        private static async Task ProbeApiRoutesAsync()
        {
            var probes = new[]
            {
                ("leaderboard", ApiRoot + "/api/v2/rankings/osu/performance"),
                ("profile/1522", ApiRoot + "/api/v2/users/1522/osu"),
                ("beatmaps/search", ApiRoot + "/api/v2/beatmapsets/search"),
                ("beatmaps/129891", ApiRoot + "/api/v2/beatmapsets/lookup?beatmap_id=129891"),
                ("friends", ApiRoot + "/api/v2/friends"),
            };
            Dbg("api-probe start");
            // Probes run one after another, and each is bounded by the client's 8-second timeout.
            foreach (var (name, url) in probes)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.TryAddWithoutValidation("User-Agent", "SelterelNativeProbe/1.0");
                    using var resp = await Http.SendAsync(req).ConfigureAwait(false);
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Only the status and the body length are logged; the body itself is not
                    // inspected.
                    Dbg($"api-probe {name} status={(int)resp.StatusCode} len={body.Length} url={url}");
                }
                catch (Exception ex)
                {
                    Dbg("api-probe " + name + " error=" + ex.Message);
                }
            }
            Dbg("api-probe done");
        }

        private static void DimStockChildren(Container host)
        {
            // Stock children are hidden with alpha=0 rather than removed, so they don't paint
            // but their internal state keeps working.
            try
            {
                // Iterates a copy of the child list. Skipping SelterelShell keeps any shell
                // already in this container visible.
                var snapshot = host.Children.ToArray();
                foreach (var d in snapshot)
                {
                    if (d is SelterelShell) continue;
                    d.Alpha = 0f;
                }
            }
            catch (Exception ex)
            {
                Dbg("DimStockChildren: " + ex.Message);
            }
        }
        internal static async Task<string> GetStringAsync(string url, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("User-Agent", "SelterelNative/1.0");
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // A non-success status, an exception and a cancellation through ct all give null,
                // so callers cannot tell them apart.
                if (!resp.IsSuccessStatusCode) return null;
                return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Dbg("GET " + url + " -> " + ex.Message);
                return null;
            }
        }

        internal static void Dbg(string msg)
        {
            try
            {
                // Each call creates the directory if needed and appends one timestamped line. Any
                // IO failure is ignored, so logging never throws into its caller.
                var dir = @"D:\Selterel\logs";
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "native-overlay.log"), $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }
        /// <summary>
        /// Colour constants defined from hex strings and shared within the assembly.
        /// </summary>
        internal static readonly Colour4 Bg = Colour4.FromHex("#07080b");
        internal static readonly Colour4 Panel = Colour4.FromHex("#111319");
        internal static readonly Colour4 PanelAlt = Colour4.FromHex("#171a22");
        internal static readonly Colour4 Accent = Colour4.FromHex("#ff5b91");
        internal static readonly Colour4 AccentDim = Colour4.FromHex("#e8477e");
        internal static readonly Colour4 Cyan = Colour4.FromHex("#42d8c6");
        internal static readonly Colour4 Gold = Colour4.FromHex("#f3c85f");
        internal static readonly Colour4 Text = Colour4.FromHex("#f4f5f7");
        internal static readonly Colour4 Muted = Colour4.FromHex("#858b98");

        private static bool IsTabbedOverlay(object overlay)
        {
            var name = overlay.GetType().FullName;
            // Matched by full type name, so only these three overlays take the Child-replacement
            // path.
            return name == "osu.Game.Overlays.RankingsOverlay"
                || name == "osu.Game.Overlays.BeatmapListingOverlay"
                || name == "osu.Game.Overlays.DashboardOverlay";
        }

        /// <summary>
        /// async void, so callers cannot await it. Exceptions are caught on each attempt.
        /// </summary>
        private static async void ScheduleTabbedReplacement(object overlay, string path)
        {
            // Ten attempts 300 ms apart mean a replacement is scheduled at roughly 0.3 s, 0.6 s,
            // and so on up to 3 s after TryShow. Each attempt schedules a replacement, which puts
            // a new shell in only where the overlay no longer shows the current one.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // After ConfigureAwait(false) this continues on a pool thread, so the replacement
                // goes through the overlay's Schedule to run on the overlay's own update thread.
                await Task.Delay(300).ConfigureAwait(false);
                try
                {
                    var schedule = overlay.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == "Schedule" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Action));
                    // Without a Schedule overload that takes a single Action, the retries stop.
                    if (schedule == null) break;
                    schedule.Invoke(overlay, new object[] { new Action(() => ReplaceTabbedChild(overlay, path)) });
                }
                catch (Exception ex)
                {
                    Dbg("schedule native replacement: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Gives other classes in the assembly access to the shared client, with its timeout and
        /// proxy settings.
        /// </summary>
        internal static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return Http.SendAsync(request);
        }

        private static void ReplaceTabbedChild(object overlay, string path)
        {
            try
            {
                var childProp = overlay.GetType().GetProperty("Child", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // If Child is missing or read-only, the shell added by TryShow stays in place.
                if (childProp == null || !childProp.CanWrite)
                {
                    Dbg("native replacement: Child property is not writable");
                    return;
                }

                lock (Gate)
                {
                    // A shell that was closed or moved to another overlay since is not brought back,
                    // and one that is still the overlay's Child keeps the page the user went to.
                    if (_shell == null || _lastOverlay == null || !_lastOverlay.TryGetTarget(out var tracked) || !ReferenceEquals(tracked, overlay))
                        return;
                    if (overlay is Container host && host.Children.Count == 1 && ReferenceEquals(host.Children[0], _shell))
                        return;
                    path = _shell.CurrentPath;
                    if (_shell != null)
                    {
                        // The old shell is detached here, and _shell is reassigned below rather
                        // than cleared.
                        try { if (_shell.Parent is Container p) p.Remove(_shell, true); } catch { }
                    }

                    var shell = new SelterelShell(HideHost)
                    {
                        RelativeSizeAxes = Axes.Both,
                        Depth = float.MinValue,
                        AlwaysPresent = true
                    };
                    // Setting Child replaces the overlay's whole content, whereas TryShow hides
                    // the stock children and adds the shell alongside them.
                    childProp.SetValue(overlay, shell);
                    _shell = shell;
                    _lastOverlay = new WeakReference<object>(overlay);
                    shell.Navigate(path, true);
                    Dbg("native replacement path=" + path + " child=" + shell.GetType().Name);
                }
            }
            catch (Exception ex)
            {
                Dbg("native replacement failed: " + ex);
            }
        }
    }
}
