/*
 * Implements a navigable view over a web API: a header of fixed navigation buttons, a row of
 * filter chips that depends on the route, a scrolling body and a status line. Navigate normalizes
 * a path, records the previous one on a back stack, rebuilds the chips for that route and starts
 * LoadPathAsync, which picks one loader per page type by path prefix. Each loader awaits JSON with
 * continuations that may resume off the update thread, checks a cancellation token that a newer
 * navigation trips, and then uses Schedule to clear and refill the body on the update thread.
 * Filter state (ruleset, ranking type, page, client family, dashboard tab) lives in fields that
 * outlive one navigation, so chips change a field and re-navigate to the same path without adding
 * history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using osu.Framework.Allocation;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Shapes;
using osu.Framework.Graphics.Sprites;
using osu.Framework.Graphics.Textures;
using osu.Framework.Graphics.UserInterface;
using osuTK;
using osuTK.Input;

namespace Selterel.LazerPatch
{
    /// <summary>
    /// Native navigable shell — leaderboards, profiles, beatmaps, friends.
    /// </summary>
    public sealed class SelterelShell : Container
    {
        /// <summary>
        /// Called by the Close button, by Escape when the back stack is empty, and by GoBack on an
        /// empty stack; the shell never removes itself, so the callback decides how it goes away.
        /// </summary>
        private readonly Action _close;
        /// <summary>
        /// Title and subtitle start as placeholders; Navigate resets the title and shows the path
        /// as subtitle, and each loader then overwrites both inside its scheduled update.
        /// </summary>
        private readonly SpriteText _title;
        private readonly SpriteText _subtitle;
        /// <summary>
        /// Holds the chips built by RebuildTabs; it is cleared and refilled on every Navigate, so
        /// chips never pile up across routes.
        /// </summary>
        private readonly FillFlowContainer _tabBar;
        private readonly BasicScrollContainer _scroll;
        /// <summary>
        /// Every loader clears this flow before adding rows, so only the latest route's content
        /// stays visible inside the scroll container.
        /// </summary>
        private readonly FillFlowContainer _body;
        private readonly SpriteText _status;
        /// <summary>
        /// Previous normalized paths, newest on top; only Navigate with pushHistory set pushes, and
        /// only GoBack pops.
        /// </summary>
        private readonly Stack<string> _history = new Stack<string>();
        /// <summary>
        /// Makes the diagnostic log in Update fire once, on the first frame, rather than every
        /// frame.
        /// </summary>
        private bool _runtimeLogged;
        /// <summary>
        /// Current normalized path; it starts at the leaderboard so the back check in Navigate has
        /// a non-empty value before the first navigation.
        /// </summary>
        private string _path = "/leaderboard";
        /// <summary>
        /// Source for the most recent load; LoadPathAsync cancels the previous one before replacing
        /// it, so a slow earlier response that checks its token afterwards drops its results.
        /// </summary>
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// Ruleset key sent as-is in API query strings and turned into display text by ModeLabel;
        /// it is shared by the rankings and profile routes.
        /// </summary>
        private string _ruleset = "Standard";
        /// <summary>
        /// Either "Pp" or "Score"; it goes straight into the leaderboard query's type parameter.
        /// </summary>
        private string _rankingType = "Pp";
        /// <summary>
        /// One-based leaderboard page; every filter chip resets it to 1, and the Previous chip
        /// never lowers it below 1.
        /// </summary>
        private int _rankingPage = 1;
        /// <summary>
        /// Empty means no client filter: loaders then omit the client_family parameter (the profile
        /// stats request still sends it, empty).
        /// </summary>
        private string _clientFamily = "";
        /// <summary>
        /// Selects which dashboard LoadFriendsAsync shows: "friends", "online" or "search".
        /// </summary>
        private string _dashboardTab = "friends";

        /// <summary>
        /// Builds the fixed frame once: header, chip bar, scroll area and status line. Only the
        /// chip bar and body change afterwards, so the layout offsets set here must stay in step
        /// with the header height.
        /// </summary>
        public SelterelShell(Action close)
        {
            _close = close;
            RelativeSizeAxes = Axes.Both;
            Masking = true;
            _title = new SpriteText
            {
                Text = "Selterel",
                Colour = SelterelNativeOverlay.Accent,
                Anchor = Anchor.CentreLeft,
                Origin = Anchor.CentreLeft,
                Width = 190,
                Truncate = true,
                Font = new FontUsage(size: 22f),
            };
            _subtitle = new SpriteText
            {
                Text = "native",
                Colour = SelterelNativeOverlay.Muted,
                Anchor = Anchor.CentreLeft,
                Origin = Anchor.CentreLeft,
                X = 205,
                Width = 130,
                Truncate = true,
                Font = new FontUsage(size: 14f),
            };
            _tabBar = new FillFlowContainer
            {
                RelativeSizeAxes = Axes.X,
                AutoSizeAxes = Axes.Y,
                Direction = FillDirection.Horizontal,
                Spacing = new Vector2(8, 0),
            };
            _body = new FillFlowContainer
            {
                RelativeSizeAxes = Axes.X,
                AutoSizeAxes = Axes.Y,
                Direction = FillDirection.Vertical,
                Spacing = new Vector2(0, 6),
                Padding = new MarginPadding { Bottom = 24 },
            };
            _scroll = new BasicScrollContainer(Direction.Vertical)
            {
                RelativeSizeAxes = Axes.Both,
                Child = _body,
            };
            _status = new SpriteText
            {
                Anchor = Anchor.BottomLeft,
                Origin = Anchor.BottomLeft,
                Colour = SelterelNativeOverlay.Muted,
                Font = new FontUsage(size: 13f),
                Text = "Ready",
            };

            // Draw order is a full background box, then a padded layer with the 56-high header at
            // the top, the chip bar at Y 64, the scroll area pushed down by 104 so it starts below
            // both, and the status text anchored bottom-left inside the same padding.
            InternalChildren = new Drawable[]
            {
                new Box
                {
                    RelativeSizeAxes = Axes.Both,
                    Colour = SelterelNativeOverlay.Bg,
                },
                new Container
                {
                    RelativeSizeAxes = Axes.Both,
                    Padding = new MarginPadding { Top = 12, Bottom = 12, Left = 28, Right = 28 },
                    Children = new Drawable[]
                    {
                        new Container
                        {
                            // Header strip: a translucent panel behind a horizontal flow of Back,
                            // the title block (350 wide, holding title and subtitle side by side),
                            // then the three route shortcuts and Close.
                            RelativeSizeAxes = Axes.X,
                            Height = 56,
                            Children = new Drawable[]
                            {
                                new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Panel, Alpha = 0.95f },
                                new FillFlowContainer
                                {
                                    RelativeSizeAxes = Axes.Both,
                                    Direction = FillDirection.Horizontal,
                                    Spacing = new Vector2(10, 0),
                                    Padding = new MarginPadding { Left = 12, Right = 12 },
                                    Children = new Drawable[]
                                    {
                                        MakeHeaderButton("Back", GoBack),
                                        new Container
                                        {
                                            RelativeSizeAxes = Axes.Y,
                                            Width = 350,
                                            Children = new[] { _title, _subtitle },
                                        },
                                        MakeHeaderButton("Rankings", () => Navigate("/leaderboard")),
                                        MakeHeaderButton("Beatmaps", () => Navigate("/beatmaps/search")),
                                        MakeHeaderButton("Home", () => Navigate("/friends")),
                                        MakeHeaderButton("Close", () => _close()),
                                    }
                                },
                            }
                        },
                        new Container
                        {
                            RelativeSizeAxes = Axes.X,
                            AutoSizeAxes = Axes.Y,
                            Y = 64,
                            Child = _tabBar,
                        },
                        new Container
                        {
                            RelativeSizeAxes = Axes.Both,
                            Padding = new MarginPadding { Top = 104, Bottom = 28 },
                            Child = _scroll,
                        },
                        _status,
                    },
                },
            };
        }

        /// <summary>
        /// Each frame calls the base update, logs the shell's state once, and then forces the alpha
        /// of every other child of a Container parent to 0, so those siblings stay hidden for as
        /// long as the shell sits beside them.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (!_runtimeLogged)
            {
                _runtimeLogged = true;
                SelterelNativeOverlay.Dbg($"shell runtime path={_path} parent={Parent?.GetType().FullName ?? "null"} present={IsPresent} alpha={Alpha:0.###} size={DrawSize} state={LoadState}");
            }

            // This runs every frame rather than once, so a sibling that raises its own alpha again
            // is hidden on the next update.
            if (Parent is Container container)
            {
                foreach (var sibling in container.Children)
                {
                    if (sibling != this)
                        sibling.Alpha = 0;
                }
            }
        }

        /// <summary>
        /// Shared look for header buttons: a rounded dim-accent box sized to its label plus
        /// margins, centred vertically in the header flow.
        /// </summary>
        private static ClickableContainer MakeHeaderButton(string label, Action action)
        {
            return new ClickableContainer
            {
                AutoSizeAxes = Axes.Both,
                Anchor = Anchor.CentreLeft,
                Origin = Anchor.CentreLeft,
                Action = action,
                Child = new Container
                {
                    AutoSizeAxes = Axes.Both,
                    Masking = true,
                    CornerRadius = 6,
                    Children = new Drawable[]
                    {
                        new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.AccentDim },
                        new SpriteText
                        {
                            Text = label,
                            Colour = SelterelNativeOverlay.Text,
                            Font = new FontUsage(size: 14f),
                            Margin = new MarginPadding { Horizontal = 12, Vertical = 7 },
                        },
                    }
                }
            };
        }

        /// <summary>
        /// Escape is consumed in both cases: it steps back one route when history exists and closes
        /// the shell otherwise; every other key goes to the base handler.
        /// </summary>
        protected override bool OnKeyDown(osu.Framework.Input.Events.KeyDownEvent e)
        {
            if (e.Key == Key.Escape)
            {
                if (_history.Count > 0)
                    GoBack();
                else
                    _close();
                return true;
            }
            return base.OnKeyDown(e);
        }

        /// <summary>
        /// Read-only view of the current normalized path for callers outside the shell.
        /// </summary>
        internal string CurrentPath => _path;

        /// <summary>
        /// Normalizes the path, optionally stacks the old path, shows a loading state, rebuilds the
        /// chips for the new route and starts the load without awaiting it, so the call returns at
        /// once and the body updates later through Schedule.
        /// </summary>
        public void Navigate(string path, bool pushHistory = true)
        {
            path = Normalize(path);
            // Skips the push when the normalized path equals the current one, so re-clicking
            // Rankings while on the leaderboard adds no duplicate entry to the back stack.
            if (pushHistory && !string.IsNullOrEmpty(_path) && _path != path)
                _history.Push(_path);
            _path = path;
            _title.Text = "Selterel";
            _subtitle.Text = path;
            SetStatus("Loading...");
            RebuildTabs();
            // The task is discarded; LoadPathAsync catches its own exceptions and reports them in
            // the body, so nothing observes this task.
            _ = LoadPathAsync(path);
        }

        /// <summary>
        /// Pops one entry and navigates with pushHistory off, so stepping back does not push the
        /// page being left; with an empty stack it closes instead.
        /// </summary>
        private void GoBack()
        {
            if (_history.Count == 0)
            {
                _close();
                return;
            }
            Navigate(_history.Pop(), pushHistory: false);
        }

        /// <summary>
        /// Example traces: "profile/5?x=1" gains a leading slash and loses the query, giving
        /// "/profile/5"; "/friends/" loses the trailing slash; null or whitespace gives
        /// "/leaderboard"; "/" trims to empty and is returned as "/".
        /// </summary>
        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "/leaderboard";
            if (!path.StartsWith('/'))
                path = "/" + path;
            // The query part is dropped before trimming, so filters travel only through fields,
            // never through the path.
            var q = path.IndexOf('?');
            if (q >= 0)
                path = path[..q];
            path = path.TrimEnd('/');
            return path.Length == 0 ? "/" : path;
        }

        /// <summary>
        /// Clears and rebuilds the chip bar from the current path and filter fields. Routes are
        /// tested in order: leaderboard or "/rankings", profile, friends, then the beatmap routes;
        /// a path that matches none leaves the bar empty.
        /// </summary>
        private void RebuildTabs()
        {
            _tabBar.Clear();
            if (_path.StartsWith("/leaderboard", StringComparison.OrdinalIgnoreCase) || _path == "/rankings")
            {
                // Six ruleset chips; the one matching _ruleset is drawn active.
                foreach (var mode in new[] { "Standard", "RelaxStandard", "AutopilotStandard", "CatchTheBeat", "Taiko", "Mania" })
                {
                    // Each iteration copies the value so each chip's lambda keeps its own value.
                    var m = mode;
                    // Choosing a ruleset resets the page and reloads the leaderboard without a
                    // history entry, so Back leaves the leaderboard rather than undoing filters
                    // one by one.
                    _tabBar.Add(TabChip(ModeLabel(m), _ruleset == m, () => { _ruleset = m; _rankingPage = 1; Navigate("/leaderboard", pushHistory: false); }));
                }
                foreach (var type in new[] { "Pp", "Score" })
                {
                    var t = type;
                    _tabBar.Add(TabChip(t == "Pp" ? "Performance" : "Ranked score", _rankingType == t, () => { _rankingType = t; _rankingPage = 1; Navigate("/leaderboard", pushHistory: false); }));
                }
                // Client family chips; the empty string is labelled "All" and means no filter.
                foreach (var family in new[] { "", "lazer", "stable" })
                {
                    var f = family;
                    _tabBar.Add(TabChip(string.IsNullOrEmpty(f) ? "All" : f, _clientFamily == f, () => { _clientFamily = f; _rankingPage = 1; Navigate("/leaderboard", pushHistory: false); }));
                }
                // Previous only acts when the page is above 1; on page 1 the click does nothing
                // and no reload starts.
                _tabBar.Add(TabChip("Previous", false, () => { if (_rankingPage > 1) { _rankingPage--; Navigate("/leaderboard", pushHistory: false); } }));
                // Next increments without an upper bound; a page past the end comes back with no
                // rows and shows the empty-rankings message.
                _tabBar.Add(TabChip("Next", false, () => { _rankingPage++; Navigate("/leaderboard", pushHistory: false); }));
                return;
            }
            // Profile chips reload the same profile path with the new ruleset or family; the page
            // field is not touched here since profiles are not paged.
            if (_path.StartsWith("/profile/", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var mode in new[] { "Standard", "RelaxStandard", "AutopilotStandard", "CatchTheBeat", "Taiko", "Mania" })
                {
                    var m = mode;
                    _tabBar.Add(TabChip(ModeLabel(m), _ruleset == m, () => { _ruleset = m; Navigate(_path, pushHistory: false); }));
                }
                foreach (var family in new[] { "", "lazer", "stable" })
                {
                    var f = family;
                    _tabBar.Add(TabChip(string.IsNullOrEmpty(f) ? "All" : f, _clientFamily == f, () => { _clientFamily = f; Navigate(_path, pushHistory: false); }));
                }
                return;
            }
            // Dashboard chips switch _dashboardTab and reload "/friends", which LoadFriendsAsync
            // reads to choose what to show.
            if (_path.StartsWith("/friends", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var tab in new[] { ("friends", "Friends"), ("online", "Currently online"), ("search", "User search") })
                {
                    var value = tab.Item1;
                    _tabBar.Add(TabChip(tab.Item2, _dashboardTab == value, () => { _dashboardTab = value; Navigate("/friends", pushHistory: false); }));
                }
                return;
            }
            // Both beatmap prefixes get a single always-active chip that returns to the search
            // list.
            if (_path.StartsWith("/beatmaps", StringComparison.OrdinalIgnoreCase) || _path.StartsWith("/beatmapsets", StringComparison.OrdinalIgnoreCase))
            {
                _tabBar.Add(TabChip("search", true, () => Navigate("/beatmaps/search", pushHistory: false)));
            }
        }

        /// <summary>
        /// Active chips swap colours, accent background with background-coloured text, so the
        /// selected filter stands out; inactive ones use the alternate panel colour with normal
        /// text.
        /// </summary>
        private ClickableContainer TabChip(string label, bool active, Action action)
        {
            var bg = active ? SelterelNativeOverlay.Accent : SelterelNativeOverlay.PanelAlt;
            var fg = active ? SelterelNativeOverlay.Bg : SelterelNativeOverlay.Text;
            return new ClickableContainer
            {
                AutoSizeAxes = Axes.Both,
                Action = action,
                Child = new Container
                {
                    AutoSizeAxes = Axes.Both,
                    Masking = true,
                    CornerRadius = 10,
                    Children = new Drawable[]
                    {
                        new Box { RelativeSizeAxes = Axes.Both, Colour = bg },
                        new SpriteText
                        {
                            Text = label,
                            Colour = fg,
                            Font = new FontUsage(size: 13f),
                            Margin = new MarginPadding { Horizontal = 14, Vertical = 6 },
                        },
                    }
                }
            };
        }

        /// <summary>
        /// Replaces the current cancellation source, then dispatches on path prefix to one loader.
        /// Loader exceptions land in the catch blocks here, which log them and show an error row;
        /// cancellation is swallowed because a newer load owns the body.
        /// </summary>
        private async Task LoadPathAsync(string path)
        {
            // Cancels whatever load is still running before the new one starts, so a slower
            // earlier request returns with its token cancelled and returns before scheduling a
            // body update.
            _loadCts?.Cancel();
            var cts = new CancellationTokenSource();
            _loadCts = cts;
            var ct = cts.Token;

            try
            {
                // Order matters: the search routes are tested before the "/beatmapsets/" and
                // "/beatmaps/" prefixes, or "/beatmaps/search" would be treated as a beatmap id
                // "search".
                if (path.StartsWith("/leaderboard", StringComparison.OrdinalIgnoreCase))
                {
                    // ConfigureAwait(true) keeps the continuation on the captured context, while
                    // the loaders themselves use ConfigureAwait(false) and route their UI work
                    // through Schedule.
                    await LoadRankingsAsync(ct).ConfigureAwait(true);
                    return;
                }
                if (path.StartsWith("/profile/", StringComparison.OrdinalIgnoreCase))
                {
                    // Passes everything after "/profile/" as the key, so "/profile/1234" gives
                    // "1234" and "/profile/some%20name" gives the still-escaped name.
                    await LoadProfileAsync(path["/profile/".Length..], ct).ConfigureAwait(true);
                    return;
                }
                if (path.StartsWith("/beatmaps/search", StringComparison.OrdinalIgnoreCase) ||
                    path.Equals("/beatmaps", StringComparison.OrdinalIgnoreCase) ||
                    path.Equals("/beatmapsets", StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith("/beatmapsets/search", StringComparison.OrdinalIgnoreCase))
                {
                    await LoadBeatmapSearchAsync(ct).ConfigureAwait(true);
                    return;
                }
                if (path.StartsWith("/beatmapsets/", StringComparison.OrdinalIgnoreCase))
                {
                    // Adds 13, the length of "/beatmapsets/", to skip the prefix and keeps the
                    // first segment: "/beatmapsets/42/extra" gives "42". Non-numeric ids are
                    // rejected inside the loader.
                    var setId = path[(path.IndexOf("/beatmapsets/", StringComparison.OrdinalIgnoreCase) + 13)..].Split('/')[0];
                    await LoadBeatmapSetAsync(setId, ct).ConfigureAwait(true);
                    return;
                }
                if (path.StartsWith("/beatmaps/", StringComparison.OrdinalIgnoreCase))
                {
                    // Same slicing with 10, the length of "/beatmaps/": "/beatmaps/77" gives "77".
                    var id = path[(path.IndexOf("/beatmaps/", StringComparison.OrdinalIgnoreCase) + 10)..].Split('/')[0];
                    await LoadBeatmapAsync(id, ct).ConfigureAwait(true);
                    return;
                }
                if (path.StartsWith("/friends", StringComparison.OrdinalIgnoreCase))
                {
                    await LoadFriendsAsync(ct).ConfigureAwait(true);
                    return;
                }
                // No prefix matched, so the body shows the unknown path; this is scheduled because
                // the method may already have left the update thread.
                Schedule(() =>
                {
                    _body.Clear();
                    _body.Add(InfoRow($"Unknown route: {path}"));
                    SetStatus("Unknown route");
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The full exception goes to the debug log while only its message reaches the
                // body.
                SelterelNativeOverlay.Dbg("LoadPath: " + ex);
                Schedule(() =>
                {
                    _body.Clear();
                    _body.Add(InfoRow("Error: " + ex.Message));
                    SetStatus("Error");
                });
            }
        }

        /// <summary>
        /// Builds the leaderboard query from the filter fields, retries without the client filter
        /// when the filtered result is empty, and renders a header plus one row per user on the
        /// update thread.
        /// </summary>
        private async Task LoadRankingsAsync(CancellationToken ct)
        {
            // The family fragment carries its own leading "&" so it can be appended after limit
            // without further joining; it is empty when no family is chosen.
            var family = string.IsNullOrEmpty(_clientFamily) ? "" : $"&client_family={Uri.EscapeDataString(_clientFamily)}";
            var url = $"{SelterelNativeOverlay.ApiRoot}/user/leaderboard?mode={Uri.EscapeDataString(_ruleset)}&type={_rankingType}&page={_rankingPage}&limit=50{family}";
            var json = await SelterelNativeOverlay.GetStringAsync(url, ct).ConfigureAwait(false);
            // A filtered request that yields no users is replaced by the unfiltered query, so
            // choosing a family with no players still shows the full ranking; url is reassigned
            // and the status line shows the query actually used.
            if (!string.IsNullOrEmpty(_clientFamily) && RankingsAreEmpty(json))
            {
                url = $"{SelterelNativeOverlay.ApiRoot}/user/leaderboard?mode={Uri.EscapeDataString(_ruleset)}&type={_rankingType}&page={_rankingPage}&limit=50";
                json = await SelterelNativeOverlay.GetStringAsync(url, ct).ConfigureAwait(false);
            }
            // Checked after both awaits; a cancelled load returns before Schedule, so it never
            // clears a body a newer load is filling.
            if (ct.IsCancellationRequested)
                return;

            // Everything from here on touches drawables, so it runs on the update thread; json and
            // url are captured from the async part.
            Schedule(() =>
            {
                _body.Clear();
                _title.Text = "Rankings";
                _subtitle.Text = $"{ModeLabel(_ruleset)} · {(_rankingType == "Pp" ? "Performance" : "Ranked score")} · page {_rankingPage}";

                if (json == null)
                {
                    _body.Add(InfoRow("API unavailable — is Selterel.Server on :5123?"));
                    SetStatus("API error");
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("users", out var users) || users.ValueKind != JsonValueKind.Array)
                {
                    _body.Add(InfoRow("Empty rankings"));
                    SetStatus("0 rows");
                    return;
                }

                // rank counts rows on this page; pos turns it into an absolute position. Example:
                // page 3, third row gives (3 - 1) * 50 + 3 = 103, shown as "103rd".
                var rank = 0;
                _body.Add(LeaderboardHeader());
                foreach (var item in users.EnumerateArray())
                {
                    rank++;
                    var pos = (_rankingPage - 1) * 50 + rank;
                    // A missing or non-object stats value becomes a default element, and
                    // GetDouble, GetInt and GetLong return 0 for it, so such rows render with zero
                    // numbers.
                    var stats = item.TryGetProperty("stats", out var st) && st.ValueKind == JsonValueKind.Object ? st : default;
                    var pp = GetDouble(stats, "pp");
                    var acc = GetDouble(stats, "accuracy");
                    var plays = GetInt(stats, "play_count");
                    var ranked = GetLong(stats, "ranked_score");

                    var username = "?";
                    var userId = 0;
                    // Username falls back to "?" and user id to 0 when the nested user object or
                    // its fields are missing or of another type.
                    if (item.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
                    {
                        username = user.TryGetProperty("username", out var un) ? un.GetString() ?? "?" : "?";
                        if (user.TryGetProperty("user_id", out var ui) && ui.TryGetInt32(out var uid))
                            userId = uid;
                    }

                    // user is the out value from the check above; when that lookup failed it is a
                    // default element whose ValueKind is not Object, so country and clan fall back
                    // to empty strings.
                    var countryCode = user.ValueKind == JsonValueKind.Object && user.TryGetProperty("country_code", out var cc) ? cc.GetString() ?? "" : "";
                    var clanTag = user.ValueKind == JsonValueKind.Object && user.TryGetProperty("clan_tag", out var tag) ? tag.GetString() ?? "" : "";
                    // Rows with user id 0 get a null action, which LeaderboardRow swaps for an
                    // empty delegate, so they stay visible but do nothing when clicked.
                    _body.Add(LeaderboardRow(
                        pos,
                        username,
                        countryCode,
                        clanTag,
                        pp,
                        acc,
                        plays,
                        ranked,
                        userId > 0 ? () => Navigate($"/profile/{userId}") : null));
                }

                // Status shows the last absolute position reached against the total; a missing
                // total_count reads as 0.
                var total = GetInt(doc.RootElement, "total_count");
                SetStatus($"{(_rankingPage - 1) * 50 + rank}/{total} players · {url}");
            });
        }

        /// <summary>
        /// Treats null or blank text, JSON that fails to parse, a missing "users" property, a
        /// non-array value, or an empty array all as empty, so any odd filtered response sends
        /// LoadRankingsAsync to the unfiltered query.
        /// </summary>
        private static bool RankingsAreEmpty(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return true;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("users", out var users))
                    return true;
                return users.ValueKind != JsonValueKind.Array || users.GetArrayLength() == 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Fetches the user record, resolves a numeric id, fetches stats, grades, rank graph and
        /// three score lists for that id, resolves beatmap titles for the scores, and then builds
        /// the whole profile in one scheduled pass.
        /// </summary>
        private async Task LoadProfileAsync(string idOrName, CancellationToken ct)
        {
            // Unescaping then escaping turns both raw and already-escaped names into one escaped
            // form: "a b" and "a%20b" both become "a%20b", so the name is never escaped twice.
            var key = Uri.EscapeDataString(Uri.UnescapeDataString(idOrName));
            // A numeric key is looked up as an id; anything else adds key=username so the server
            // looks the user up by name.
            var url = int.TryParse(idOrName, out _)
                ? $"{SelterelNativeOverlay.ApiRoot}/user/{key}"
                : $"{SelterelNativeOverlay.ApiRoot}/user/{key}?key=username";
            var json = await SelterelNativeOverlay.GetStringAsync(url, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;

            // Starts with the numeric path value when there is one; the id read from the response
            // replaces it below, so a name lookup still yields a usable id.
            var userId = int.TryParse(idOrName, out var numeric) ? numeric : 0;
            string scoresJson = null;
            string recentJson = null;
            string topJson = null;
            string statsJson = null;
            string gradesJson = null;
            string graphJson = null;
            // A parse failure here is ignored; userId then keeps the value from the path, and the
            // full parse in the scheduled block decides what is shown.
            if (json != null)
            {
                try
                {
                    using (var du = JsonDocument.Parse(json))
                    {
                        var ru = du.RootElement;
                        if (ru.TryGetProperty("user_id", out var idEl) && idEl.TryGetInt32(out var fetchedId))
                            userId = fetchedId;
                    }
                }
                catch
                {
                }
            }
            // These six requests run one after another, each awaited before the next; without a
            // positive id none run and every section later shows its empty text.
            if (userId > 0)
            {
                // The stats request below appends client_family itself, while the grades and score
                // requests use this fragment, which is empty when no family is chosen.
                var family = string.IsNullOrEmpty(_clientFamily) ? "" : $"&client_family={Uri.EscapeDataString(_clientFamily)}";
                statsJson = await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/user/{userId}/{_ruleset}?client_family={Uri.EscapeDataString(_clientFamily)}", ct).ConfigureAwait(false);
                gradesJson = await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/user/{userId}/grades?mode={_ruleset}{family}", ct).ConfigureAwait(false);
                graphJson = await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/user/{userId}/graph?mode={_ruleset}", ct).ConfigureAwait(false);
                scoresJson = await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/user/{userId}/scores?mode={_ruleset}&type=Best&page=1&limit=10{family}", ct).ConfigureAwait(false);
                recentJson = await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/user/{userId}/scores?mode={_ruleset}&type=Recent&page=1&limit=5{family}", ct).ConfigureAwait(false);
                topJson = await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/user/{userId}/scores?mode={_ruleset}&type=Top&page=1&limit=5{family}", ct).ConfigureAwait(false);
            }
            if (ct.IsCancellationRequested)
                return;
            // One batch of beatmap lookups covers all three score lists; lists that were never
            // fetched are null and are skipped.
            var beatmapPreviews = await ResolveBeatmapPreviewsAsync(
                new[] { scoresJson, recentJson, topJson }, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;

            // Built only after every request has finished, so the body switches from the previous
            // page to the full profile in a single update.
            Schedule(() =>
            {
                _body.Clear();
                // Only a missing user record counts as an error; missing stats, grades or scores
                // just leave their sections zeroed or empty.
                if (json == null)
                {
                    _title.Text = "Profile";
                    _body.Add(InfoRow("User not found / API error"));
                    SetStatus("error");
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // statsDoc is null when the stats request failed; statsRoot then becomes a default
                // element whose kind is not Object, and the getters read it as 0.
                using var statsDoc = statsJson == null ? null : JsonDocument.Parse(statsJson);
                var statsRoot = statsDoc?.RootElement ?? default;
                // Accepts stats either wrapped in a "stats" object or as the root object itself;
                // any other shape leaves the top-level value in use.
                var stats = statsRoot.ValueKind == JsonValueKind.Object && statsRoot.TryGetProperty("stats", out var statsEl) ? statsEl : statsRoot;
                // With no username in the record, the title shows the raw key from the path.
                var username = root.TryGetProperty("username", out var un) ? un.GetString() ?? idOrName : idOrName;
                var country = root.TryGetProperty("country_code", out var cc) ? cc.GetString() ?? "" : "";
                var description = root.TryGetProperty("description", out var desc) ? desc.GetString() ?? "" : "";
                var status = root.TryGetProperty("user_status", out var stat) ? stat.GetString() ?? "" : "";
                _title.Text = username;
                _subtitle.Text = ModeLabel(_ruleset) + " · " + (_clientFamily == "" ? "All" : _clientFamily);
                var pp = 0.0;
                var accuracy = 0.0;
                var plays = 0;
                var combo = 0;
                if (stats.ValueKind == JsonValueKind.Object)
                {
                    pp = GetDouble(stats, "pp");
                    accuracy = GetDouble(stats, "accuracy");
                    plays = GetInt(stats, "play_count");
                    combo = GetInt(stats, "max_combo");
                }

                // Body order: hero banner, in-body ruleset and family chips, overview grid, then
                // the best, recent and first-place score sections.
                _body.Add(ProfileHero(username, userId, country, status, pp, stats));
                _body.Add(ProfileModeTabs());
                _body.Add(ProfileOverview(username, userId, description, pp, accuracy, plays, combo, stats, gradesJson, graphJson));
                AppendScoreSection("Best scores", scoresJson, 10, beatmapPreviews);
                AppendScoreSection("Recent scores", recentJson, 5, beatmapPreviews);
                AppendScoreSection("First places", topJson, 5, beatmapPreviews);
                SetStatus($"profile #{userId} · {ModeLabel(_ruleset)}");
            });
        }

        /// <summary>
        /// Collects each distinct beatmap id from the score lists, then fetches every beatmap and
        /// its set, one request after another, to build display titles. An id whose fetch or parse
        /// fails is left out of the map, and AppendScoreSection falls back to data inside the
        /// score.
        /// </summary>
        private async Task<Dictionary<int, BeatmapPreview>> ResolveBeatmapPreviewsAsync(
            IEnumerable<string?> scoreJsons,
            CancellationToken ct)
        {
            // The set removes duplicates: a beatmap that appears in best and recent scores is
            // fetched once. Ids of 0 or below are never added.
            var ids = new HashSet<int>();
            foreach (var json in scoreJsons)
            {
                if (string.IsNullOrEmpty(json))
                    continue;
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    // Accepts both a {"scores": [...]} wrapper and a bare array; anything else, or
                    // unparseable text, contributes no ids.
                    var scores = doc.RootElement.TryGetProperty("scores", out var s) ? s : doc.RootElement;
                    if (scores.ValueKind != JsonValueKind.Array)
                        continue;
                    foreach (var score in scores.EnumerateArray())
                    {
                        var beatmapId = GetInt(score, "beatmap_id");
                        if (beatmapId > 0)
                            ids.Add(beatmapId);
                    }
                }
                catch
                {
                }
            }

            // With n distinct ids this makes up to 2n requests, a beatmap fetch and, when it
            // carries a set id, a set fetch.
            var previews = new Dictionary<int, BeatmapPreview>();
            foreach (var id in ids)
            {
                var json = await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/beatmap/{id}", ct).ConfigureAwait(false);
                if (json == null)
                    continue;
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    var setId = GetInt(root, "beatmapset_id");
                    var artist = root.TryGetProperty("artist", out var artistEl) ? artistEl.GetString() ?? "" : "";
                    var title = root.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "" : "";
                    // Artist and title from the set replace the beatmap's own values when present;
                    // a failed or unparseable set response keeps the beatmap's values.
                    if (setId > 0)
                    {
                        var setJson = await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/beatmapset/{setId}", ct).ConfigureAwait(false);
                        if (setJson != null)
                        {
                            try
                            {
                                using var setDoc = JsonDocument.Parse(setJson);
                                artist = setDoc.RootElement.TryGetProperty("artist", out var setArtist) ? setArtist.GetString() ?? artist : artist;
                                title = setDoc.RootElement.TryGetProperty("title", out var setTitle) ? setTitle.GetString() ?? title : title;
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The difficulty name always comes from the beatmap record, since a set holds
                    // several of them.
                    previews[id] = new BeatmapPreview(
                        setId,
                        artist,
                        title,
                        root.TryGetProperty("version", out var version) ? version.GetString() ?? "" : "");
                }
                catch
                {
                }
            }
            return previews;
        }

        /// <summary>
        /// Adds a section title and at most limit score cards parsed from json; a null list,
        /// unparseable text or no array items leaves rank at 0, which adds the "No ..." row.
        /// </summary>
        private void AppendScoreSection(string title, string? json, int limit, IReadOnlyDictionary<int, BeatmapPreview> previews)
        {
            _body.Add(ProfileSectionTitle(title));
            var rank = 0;
            if (json != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    var list = root.TryGetProperty("scores", out var arr) ? arr : root;
                    if (list.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var score in list.EnumerateArray())
                        {
                            // Post-increment: the first limit items pass, and the item after them
                            // triggers the break, so exactly limit cards are added when more are
                            // present.
                            if (rank++ >= limit)
                                break;
                            var beatmapId = GetInt(score, "beatmap_id");
                            var beatmapSetId = GetInt(score, "beatmapset_id");
                            // Prefers performance_points and falls back to pp when the first is
                            // missing or zero.
                            var pp = GetDouble(score, "performance_points");
                            if (pp == 0)
                                pp = GetDouble(score, "pp");
                            var acc = GetDouble(score, "accuracy");
                            var grade = score.TryGetProperty("grade", out var gradeEl) ? gradeEl.GetString() ?? "-" : "-";
                            var modsText = score.TryGetProperty("mods", out var modsEl) ? modsEl.ToString() : "";
                            // A beatmap with no preview yields the default record, whose SetId is
                            // 0, so the checks below skip the preview's values.
                            previews.TryGetValue(beatmapId, out var preview);
                            // Set id precedence: a preview's set id replaces the score's own
                            // beatmapset_id; only when the result is still 0 are the nested
                            // beatmap and then the nested beatmapset consulted.
                            if (preview.SetId > 0)
                                beatmapSetId = preview.SetId;
                            if (score.TryGetProperty("beatmap", out var beatmap) && beatmap.ValueKind == JsonValueKind.Object && beatmapSetId == 0)
                                beatmapSetId = GetInt(beatmap, "beatmapset_id");
                            if (score.TryGetProperty("beatmapset", out var beatmapSet) && beatmapSet.ValueKind == JsonValueKind.Object && beatmapSetId == 0)
                                beatmapSetId = GetInt(beatmapSet, "id");
                            // Title precedence: preview artist, title and version; else artist and
                            // title from a nested beatmapset; else "Beatmap #id".
                            var scoreTitle = preview.SetId > 0
                                ? $"{preview.Artist} - {preview.Title} [{preview.Version}]"
                                : score.TryGetProperty("beatmapset", out var nested) && nested.ValueKind == JsonValueKind.Object
                                ? (nested.TryGetProperty("artist", out var a) ? a.GetString() : "") + " - " + (nested.TryGetProperty("title", out var t) ? t.GetString() : "")
                                : $"Beatmap #{beatmapId}";
                            var captured = beatmapId;
                            // The cover address is built only from a positive set id; with none it
                            // is empty and RemoteCover skips loading a texture.
                            var coverUrl = beatmapSetId > 0 ? $"https://assets.ppy.sh/beatmaps/{beatmapSetId}/covers/card.jpg" : "";
                            // The subtitle uses the " · " separated layout that ScoreGrade,
                            // ScorePoints, ScoreAccuracy and ScoreDetails split back apart, so the
                            // field order here must match them; mods text containing " · " would
                            // shift those fields.
                            _body.Add(ScoreCard(
                                scoreTitle,
                                $"{pp:0}pp · {grade} · {modsText} · {FormatAcc(acc)}",
                                coverUrl,
                                captured > 0 ? () => Navigate($"/beatmaps/{captured}") : null));
                        }
                    }
                }
                catch
                {
                }
            }
            if (rank == 0)
                _body.Add(InfoRow("No " + title.ToLowerInvariant()));
        }

        /// <summary>
        /// Fetches the search endpoint with no query parameters and lists up to 40 sets, each
        /// linking to its set page.
        /// </summary>
        private async Task LoadBeatmapSearchAsync(CancellationToken ct)
        {
            var url = SelterelNativeOverlay.ApiRoot + "/api/v2/beatmapsets/search";
            var json = await SelterelNativeOverlay.GetStringAsync(url, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;

            Schedule(() =>
            {
                _body.Clear();
                _title.Text = "Beatmaps";
                _subtitle.Text = "search";
                if (json == null)
                {
                    _body.Add(InfoRow("Search API unavailable"));
                    SetStatus("error");
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("beatmapsets", out var sets) || sets.ValueKind != JsonValueKind.Array)
                {
                    _body.Add(InfoRow("No beatmapsets"));
                    SetStatus("0");
                    return;
                }

                var count = 0;
                foreach (var set in sets.EnumerateArray())
                {
                    count++;
                    // The counter rises before the check, so the loop breaks on the 41st item and
                    // at most 40 cards are added.
                    if (count > 40)
                        break;
                    // A missing or non-integer id gives 0, which renders "set 0" and a card
                    // without a click action.
                    var id = set.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var sid) ? sid : 0;
                    var artist = set.TryGetProperty("artist", out var an) ? an.GetString() ?? "" : "";
                    var title = set.TryGetProperty("title", out var tn) ? tn.GetString() ?? "" : "";
                    var creator = set.TryGetProperty("creator", out var cn) ? cn.GetString() ?? "" : "";
                    var status = set.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
                    var captured = id;
                    _body.Add(RowCard(
                        artist + " - " + title,
                        $"{status} · by {creator} · set {id}",
                        captured > 0 ? () => Navigate($"/beatmapsets/{captured}") : null));
                }
                SetStatus($"{count} sets · {url}");
            });
        }

        /// <summary>
        /// Rejects non-numeric ids without any request, otherwise fetches the set and lists a
        /// highlighted header card plus one card per difficulty linking to its beatmap page.
        /// </summary>
        private async Task LoadBeatmapSetAsync(string idStr, CancellationToken ct)
        {
            if (!int.TryParse(idStr, out var id))
            {
                Schedule(() => { _body.Clear(); _body.Add(InfoRow("Bad set id")); });
                return;
            }

            var url = $"{SelterelNativeOverlay.ApiRoot}/api/v2/beatmapsets/{id}";
            var json = await SelterelNativeOverlay.GetStringAsync(url, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;

            Schedule(() =>
            {
                _body.Clear();
                if (json == null)
                {
                    _title.Text = "Beatmapset";
                    _body.Add(InfoRow("Set not found"));
                    SetStatus("error");
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var artist = root.TryGetProperty("artist", out var an) ? an.GetString() ?? "" : "";
                var title = root.TryGetProperty("title", out var tn) ? tn.GetString() ?? "" : "";
                var creator = root.TryGetProperty("creator", out var cn) ? cn.GetString() ?? "" : "";

                _title.Text = title;
                _subtitle.Text = artist + " · by " + creator;
                // The header card passes highlight true and no action, so it stands out but is not
                // clickable.
                _body.Add(RowCard(artist + " - " + title, $"set {id} · {creator}", null, true));

                if (root.TryGetProperty("beatmaps", out var beatmaps) && beatmaps.ValueKind == JsonValueKind.Array)
                {
                    foreach (var bm in beatmaps.EnumerateArray())
                    {
                        // Each difficulty reads id, version, star rating and mode; the mode is
                        // shown through ToString, so a number or a string both print.
                        var bid = bm.TryGetProperty("id", out var biEl) && biEl.TryGetInt32(out var x) ? x : 0;
                        var version = bm.TryGetProperty("version", out var v) ? v.GetString() ?? "?" : "?";
                        var stars = bm.TryGetProperty("difficulty_rating", out var sr) ? sr.GetDouble() : 0;
                        var mode = bm.TryGetProperty("mode", out var md) ? md.ToString() : "";
                        var captured = bid;
                        _body.Add(RowCard(
                            $"[{version}] {stars:0.00}*",
                            $"#{bid} · {mode}",
                            captured > 0 ? () => Navigate($"/beatmaps/{captured}") : null));
                    }
                }
                SetStatus(url);
            });
        }

        /// <summary>
        /// Shows a beatmap, trying a set lookup by beatmap id first and a plain beatmap lookup
        /// second, and adds status buttons when the permissions endpoint allows the current user.
        /// </summary>
        private async Task LoadBeatmapAsync(string idStr, CancellationToken ct)
        {
            if (!int.TryParse(idStr, out var id))
            {
                Schedule(() => { _body.Clear(); _body.Add(InfoRow("Bad beatmap id")); });
                return;
            }

            // The second lookup runs only when the first returned null; both responses feed the
            // same renderer, which tells the two shapes apart by the "beatmaps" property.
            var url = $"{SelterelNativeOverlay.ApiRoot}/api/v2/beatmapsets/lookup?beatmap_id={id}";
            var json = await SelterelNativeOverlay.GetStringAsync(url, ct).ConfigureAwait(false);
            if (json == null)
            {
                url = $"{SelterelNativeOverlay.ApiRoot}/api/v2/beatmaps/lookup?id={id}";
                json = await SelterelNativeOverlay.GetStringAsync(url, ct).ConfigureAwait(false);
            }
            if (ct.IsCancellationRequested)
                return;

            // The permission check is skipped without a logged-in user id, which leaves
            // canEditStatus false.
            var permissionsJson = SelterelNativeOverlay.CurrentUserId > 0
                ? await SelterelNativeOverlay.GetStringAsync($"{SelterelNativeOverlay.ApiRoot}/api/bat/beatmaps/{id}/permissions?user_id={SelterelNativeOverlay.CurrentUserId}", ct).ConfigureAwait(false)
                : null;
            var canEditStatus = false;
            if (permissionsJson != null)
            {
                try
                {
                    using var permissionsDoc = JsonDocument.Parse(permissionsJson);
                    // GetProperty throws when "allowed" is missing and GetBoolean throws on a
                    // non-boolean; the catch turns both into no permission.
                    canEditStatus = permissionsDoc.RootElement.GetProperty("allowed").GetBoolean();
                }
                catch
                {
                }
            }

            Schedule(() =>
            {
                _body.Clear();
                _title.Text = $"Beatmap {id}";
                if (json == null)
                {
                    _body.Add(InfoRow("Beatmap not found"));
                    SetStatus("error");
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var currentStatus = root.TryGetProperty("status", out var st) ? st.GetString() ?? "unknown" : "unknown";
                // The status control goes above the beatmap details so it is the first row when
                // shown.
                if (canEditStatus)
                    _body.Add(BeatmapStatusControl(id, currentStatus));
                // A set-shaped response: the set card links to the set page, and each difficulty
                // is listed with the requested one highlighted and prefixed with "> ".
                if (root.TryGetProperty("beatmaps", out _))
                {
                    var setId = root.TryGetProperty("id", out var sid) && sid.TryGetInt32(out var parsedSet) ? parsedSet : 0;
                    var artist = root.TryGetProperty("artist", out var a) ? a.GetString() ?? "" : "";
                    var title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                    _title.Text = title;
                    _subtitle.Text = artist;
                    _body.Add(RowCard(artist + " - " + title, $"opened via beatmap {id}", setId > 0 ? () => Navigate($"/beatmapsets/{setId}") : null, true));
                    if (root.TryGetProperty("beatmaps", out var beatmaps) && beatmaps.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var bm in beatmaps.EnumerateArray())
                        {
                            var bid = bm.TryGetProperty("id", out var biEl) && biEl.TryGetInt32(out var x) ? x : 0;
                            var version = bm.TryGetProperty("version", out var v) ? v.GetString() ?? "?" : "?";
                            var stars = bm.TryGetProperty("difficulty_rating", out var sr) ? sr.GetDouble() : 0;
                            // Marks the difficulty whose id equals the one in the path; those
                            // cards have no click action.
                            var selected = bid == id;
                            _body.Add(RowCard(
                                $"{(selected ? "> " : "")}[{version}] {stars:0.00}*",
                                $"#{bid}",
                                null,
                                selected));
                        }
                    }
                }
                else
                {
                    // A single-beatmap response: one highlighted card for it, plus a link card to
                    // its set when the set id is positive.
                    var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "?" : "?";
                    var stars = root.TryGetProperty("difficulty_rating", out var sr) ? sr.GetDouble() : 0;
                    var setId = root.TryGetProperty("beatmapset_id", out var sid) && sid.TryGetInt32(out var parsed) ? parsed : 0;
                    _body.Add(RowCard($"[{version}] {stars:0.00}*", $"beatmap {id}", null, true));
                    if (setId > 0)
                        _body.Add(RowCard($"Open beatmapset", $"set {setId}", () => Navigate($"/beatmapsets/{setId}")));
                }
                SetStatus("beatmap " + id);
            });
        }

        /// <summary>
        /// A 62-high row with the current status text at the left and six absolutely positioned
        /// buttons, each sending its numeric status code for this beatmap.
        /// </summary>
        private Container BeatmapStatusControl(int beatmapId, string currentStatus)
        {
            var container = new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = 62,
                Children = new Drawable[]
                {
                    new SpriteText
                    {
                        Text = "Status: " + currentStatus,
                        X = 14,
                        Anchor = Anchor.CentreLeft,
                        Origin = Anchor.CentreLeft,
                        Colour = SelterelNativeOverlay.Text,
                        Font = new FontUsage(size: 14f),
                    },
                    StatusButton("Pending", 0, beatmapId), StatusButton("Ranked", 1, beatmapId), StatusButton("Approved", 2, beatmapId),
                    StatusButton("Qualified", 3, beatmapId), StatusButton("Loved", 4, beatmapId), StatusButton("Graveyard", -2, beatmapId),
                },
            };

            return container;
        }

        /// <summary>
        /// X places buttons 92 apart from 150 by their position in the label list: Pending at 150,
        /// Ranked at 242, Graveyard (index 5) at 610. A label missing from that list gets index -1
        /// and lands at 58.
        /// </summary>
        private ClickableContainer StatusButton(string label, int status, int beatmapId)
        {
            var button = new ClickableContainer
            {
                AutoSizeAxes = Axes.Both,
                X = label == "Pending" ? 150 : 150 + Array.IndexOf(new[] { "Pending", "Ranked", "Approved", "Qualified", "Loved", "Graveyard" }, label) * 92,
                Y = 12,
                Action = () => _ = SetBeatmapStatusAsync(beatmapId, status),
                Child = new Container
                {
                    AutoSizeAxes = Axes.Both,
                    Masking = true,
                    CornerRadius = 6,
                    Children = new Drawable[]
                    {
                        new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.PanelAlt },
                        new SpriteText
                        {
                            Text = label,
                            Padding = new MarginPadding { Horizontal = 10, Vertical = 7 },
                            Colour = SelterelNativeOverlay.Text,
                            Font = new FontUsage(size: 12f),
                        },
                    },
                },
            };

            return button;
        }

        /// <summary>
        /// Sends a PUT with a JSON body of user_id and status; with no logged-in user it returns
        /// without a request. Success, an error code or an exception are each reported only in the
        /// status line.
        /// </summary>
        private async Task SetBeatmapStatusAsync(int beatmapId, int status)
        {
            if (SelterelNativeOverlay.CurrentUserId <= 0)
                return;

            try
            {
                // The anonymous object serializes to {"user_id": id, "status": code}, with
                // property names as written here.
                using var request = new HttpRequestMessage(HttpMethod.Put, $"{SelterelNativeOverlay.ApiRoot}/api/bat/beatmaps/{beatmapId}/status")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new
                    {
                        user_id = SelterelNativeOverlay.CurrentUserId,
                        status,
                    }), Encoding.UTF8, "application/json"),
                };
                using var response = await SelterelNativeOverlay.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    Schedule(() => SetStatus($"beatmap {beatmapId} status updated"));
                    return;
                }

                // Non-success responses show the numeric HTTP code, such as "status update failed
                // (403)".
                Schedule(() => SetStatus($"status update failed ({(int)response.StatusCode})"));
            }
            catch (Exception ex)
            {
                Schedule(() => SetStatus("status update failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Chooses by _dashboardTab: the search tab builds a search box with no request, the online
        /// tab reads the presence status endpoint, and any other value loads friends, falling back
        /// to the performance rankings when the friends request yields null.
        /// </summary>
        private async Task LoadFriendsAsync(CancellationToken ct)
        {
            if (_dashboardTab == "search")
            {
                Schedule(() =>
                {
                    _body.Clear();
                    _title.Text = "Home";
                    _subtitle.Text = "user search";
                    // A blank entry does nothing; otherwise the trimmed name is escaped into a
                    // profile path, and LoadProfileAsync then looks it up by username because it
                    // is not numeric.
                    _body.Add(new UserSearchBox(query =>
                    {
                        if (!string.IsNullOrWhiteSpace(query))
                            Navigate("/profile/" + Uri.EscapeDataString(query.Trim()));
                    }));
                    SetStatus("Enter a username and press Enter");
                });
                return;
            }

            if (_dashboardTab == "online")
            {
                // Asks for detailed status including recent users, so ShowOnlineUsers can fall
                // back to recent users marked online.
                var statusJson = await SelterelNativeOverlay.GetStringAsync(SelterelNativeOverlay.PresenceApiRoot + "/status?detailed=true&includeRecentUsers=true", ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                    return;

                Schedule(() => ShowOnlineUsers(statusJson));
                return;
            }

            // A null result, which leads to the rankings fallback, is the only trigger; an empty
            // friends list still takes the friends branch.
            var json = await SelterelNativeOverlay.GetStringAsync(SelterelNativeOverlay.ApiRoot + "/api/v2/friends", ct).ConfigureAwait(false);
            var usedFallback = false;
            string fallbackJson = null;
            if (json == null)
            {
                fallbackJson = await SelterelNativeOverlay.GetStringAsync(
                    SelterelNativeOverlay.ApiRoot + "/api/v2/rankings/" + _ruleset + "/performance", ct).ConfigureAwait(false);
                // usedFallback is true only when the rankings request returned text, and it drives
                // the subtitle wording.
                usedFallback = fallbackJson != null;
            }
            if (ct.IsCancellationRequested)
                return;

            Schedule(() =>
            {
                _body.Clear();
                _title.Text = "Home";
                _subtitle.Text = usedFallback ? "top players (login for friends)" : "dashboard";

                if (json != null)
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // Accepts a bare array or an object holding "friends"; any other shape becomes
                    // a default element and counts as no friends.
                    var list = root.ValueKind == JsonValueKind.Array
                        ? root
                        : root.TryGetProperty("friends", out var f) ? f : default;
                    var rows = 0;
                    if (list.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in list.EnumerateArray())
                        {
                            rows++;
                            // Each item's user is read from "target", else "user", else the item
                            // itself, so relation wrappers and plain user lists both work.
                            var target = item.TryGetProperty("target", out var t) ? t : item.TryGetProperty("user", out var u) ? u : item;
                            var name = target.TryGetProperty("username", out var n) ? n.GetString() ?? "?" : "?";
                            var id = target.TryGetProperty("id", out var ie) && ie.TryGetInt32(out var tid) ? tid : 0;
                            _body.Add(RowCard(name, "#" + id, id > 0 ? () => Navigate($"/profile/{id}") : null));
                        }
                    }
                    if (rows == 0)
                        _body.Add(InfoRow("No friends yet"));
                    SetStatus($"{rows} friends");
                    return;
                }

                // Lists up to 30 ranked players after a notice row; ranking data without a
                // "ranking" array falls through to the unavailable message below.
                if (fallbackJson != null)
                {
                    _body.Add(InfoRow("Friends API needs auth — showing top rankings instead"));
                    using var doc = JsonDocument.Parse(fallbackJson);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("ranking", out var ranking) && ranking.ValueKind == JsonValueKind.Array)
                    {
                        var rows = 0;
                        foreach (var item in ranking.EnumerateArray())
                        {
                            rows++;
                            if (rows > 30)
                                break;
                            var name = "?";
                            var id = 0;
                            var pp = 0.0;
                            pp = item.TryGetProperty("pp", out var ppEl) ? ppEl.GetDouble() : 0;
                            if (item.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
                            {
                                name = user.TryGetProperty("username", out var un) ? un.GetString() ?? "?" : "?";
                                if (user.TryGetProperty("id", out var ie) && ie.TryGetInt32(out var uid))
                                    id = uid;
                            }
                            _body.Add(RowCard(name, $"{pp:0}pp · #{id}", id > 0 ? () => Navigate($"/profile/{id}") : null));
                        }
                        SetStatus($"{rows} players (fallback)");
                        return;
                    }
                }

                // Reached when neither response could be used; a link card offers the leaderboard
                // instead.
                _body.Add(InfoRow("Friends unavailable"));
                _body.Add(RowCard("Go to Rankings", "leaderboard", () => Navigate("/leaderboard")));
                SetStatus("error");
            });
        }

        /// <summary>
        /// Starts the probe and discards its task; RunRouteProbeAsync catches and logs its own
        /// exceptions.
        /// </summary>
        internal void ScheduleRouteProbe()
        {
            _ = RunRouteProbeAsync();
        }

        /// <summary>
        /// Visits a fixed list of routes one by one without adding history, waits 1.2 seconds after
        /// each and logs the status text seen then, which may still read "Loading..." when a
        /// response is slower than the wait.
        /// </summary>
        private async Task RunRouteProbeAsync()
        {
            var routes = new[] { "/leaderboard", "/profile/1522", "/beatmaps/search", "/beatmaps/129891", "/friends" };
            try
            {
                SelterelNativeOverlay.Dbg("probe start");
                foreach (var route in routes)
                {
                    Navigate(route, pushHistory: false);
                    // ConfigureAwait(true) keeps each Navigate call on the captured context rather
                    // than on a pool thread.
                    await Task.Delay(1200).ConfigureAwait(true);
                    SelterelNativeOverlay.Dbg($"probe visited path={route} status={_status.Text}");
                }
                SelterelNativeOverlay.Dbg("probe done");
            }
            catch (Exception ex)
            {
                SelterelNativeOverlay.Dbg("probe error: " + ex);
            }
        }

        private void SetStatus(string text)
        {
            _status.Text = text;
        }

        /// <summary>
        /// Maps ruleset keys to display names; an unknown key is shown unchanged.
        /// </summary>
        private static string ModeLabel(string mode) => mode switch
        {
            "Standard" => "osu!",
            "RelaxStandard" => "Relax",
            "AutopilotStandard" => "Autopilot",
            "Taiko" => "osu!taiko",
            "CatchTheBeat" => "osu!catch",
            "Mania" => "osu!mania",
            _ => mode,
        };

        /// <summary>
        /// These three getters return 0 when the element is not an object (a default element
        /// included), the property is missing, or its value does not fit the type; for example 3.5
        /// or "12" read through GetInt give 0.
        /// </summary>
        private static int GetInt(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;

        private static long GetLong(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0;

        private static double GetDouble(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.TryGetDouble(out var n) ? n : 0;

        /// <summary>
        /// Normalizes fractions and hundredfold values to a percentage with two decimals. Traces:
        /// 0.9834 becomes 98.34%; 98.34 stays 98.34%; 9834 is divided to 98.34%; exactly 1 becomes
        /// 100.00%.
        /// </summary>
        private static string FormatAcc(double acc)
        {
            if (acc > 100)
                acc /= 100d;
            if (acc <= 1)
                acc *= 100d;
            return acc.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Runs on the update thread through Schedule. Prefers the current_users_online array as
        /// given; otherwise it takes recent_users and keeps only entries whose user_status equals
        /// "online" ignoring case.
        /// </summary>
        private void ShowOnlineUsers(string? json)
        {
            _body.Clear();
            _title.Text = "Home";
            _subtitle.Text = "currently online";
            var rows = 0;
            if (json != null)
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var hasCurrentUsers = root.TryGetProperty("current_users_online", out var current) && current.ValueKind == JsonValueKind.Array;
                // If recent_users is also missing, TryGetProperty leaves current as a default
                // element, so the array check skips the loop and the empty message appears.
                if (!hasCurrentUsers)
                    root.TryGetProperty("recent_users", out current);
                if (current.ValueKind == JsonValueKind.Array)
                {
                    // When the current-users array exists every entry passes the filter; the
                    // status check applies only to recent users.
                    foreach (var user in current.EnumerateArray().Where(item => hasCurrentUsers || item.TryGetProperty("user_status", out var status) && string.Equals(status.GetString(), "online", StringComparison.OrdinalIgnoreCase)))
                    {
                        var id = GetInt(user, "user_id");
                        var name = user.TryGetProperty("username", out var username) ? username.GetString() ?? "?" : "?";
                        var captured = id;
                        _body.Add(RowCard(name, "online", captured > 0 ? () => Navigate($"/profile/{captured}") : null));
                        rows++;
                    }
                }
            }
            if (rows == 0)
                _body.Add(InfoRow("No players are online right now"));
            SetStatus($"{rows} online");
        }

        /// <summary>
        /// One 58-high clickable table row with six fixed-width cells whose widths match
        /// LeaderboardHeader; ranks 1 to 3 get their own background and rank text colours.
        /// </summary>
        private static ClickableContainer LeaderboardRow(int rank, string name, string country, string clan, double pp, double accuracy, int playCount, long rankedScore, Action onClick)
        {
            var rowColour = rank switch
            {
                1 => Colour4.FromHex("#1d2a27"),
                2 => Colour4.FromHex("#1a2523"),
                3 => Colour4.FromHex("#1b2524"),
                _ => SelterelNativeOverlay.Panel,
            };
            // Example: country "DE", name "abc", clan "XY" gives "[DE] abc [XY]"; a blank country
            // or clan leaves its part out.
            var playerName = string.IsNullOrWhiteSpace(country) ? name : "[" + country + "] " + name;
            if (!string.IsNullOrWhiteSpace(clan))
                playerName += " [" + clan + "]";
            var container = new ClickableContainer
            {
                RelativeSizeAxes = Axes.X,
                Height = 58,
                Action = onClick ?? delegate { },
                Child = new Container
                {
                    RelativeSizeAxes = Axes.Both,
                    Masking = true,
                    CornerRadius = 6,
                    Children = new Drawable[]
                    {
                        new Box { RelativeSizeAxes = Axes.Both, Colour = rowColour },
                        new FillFlowContainer
                        {
                            RelativeSizeAxes = Axes.Both,
                            Direction = FillDirection.Horizontal,
                            Padding = new MarginPadding { Horizontal = 14, Vertical = 8 },
                            Spacing = new Vector2(10, 0),
                            Children = new Drawable[]
                            {
                                TableCell(Ordinal(rank), 62, rank == 1 ? SelterelNativeOverlay.Gold : rank == 2 ? Colour4.FromHex("#c8cbd3") : rank == 3 ? Colour4.FromHex("#d59a6a") : SelterelNativeOverlay.Muted),
                                TableCell(playerName, 300, SelterelNativeOverlay.Text),
                                TableCell($"{pp:0}pp", 110, SelterelNativeOverlay.Cyan),
                                TableCell(FormatAcc(accuracy), 100, SelterelNativeOverlay.Text),
                                TableCell(playCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), 100, SelterelNativeOverlay.Muted),
                                TableCell(rankedScore.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), 150, SelterelNativeOverlay.Muted),
                            }
                        }
                    }
                }
            };
            return container;
        }

        /// <summary>
        /// Column widths 62, 300, 110, 100, 100 and 150 with the same padding and spacing as
        /// LeaderboardRow, so headers line up with the cells below.
        /// </summary>
        private static Drawable LeaderboardHeader()
        {
            return new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = 38,
                Child = new FillFlowContainer
                {
                    RelativeSizeAxes = Axes.Both,
                    Direction = FillDirection.Horizontal,
                    Padding = new MarginPadding { Horizontal = 14, Vertical = 8 },
                    Spacing = new Vector2(10, 0),
                    Children = new Drawable[]
                    {
                        TableCell("Rank", 62, SelterelNativeOverlay.Muted), TableCell("Player", 300, SelterelNativeOverlay.Muted), TableCell("Performance", 110, SelterelNativeOverlay.Muted), TableCell("Accuracy", 100, SelterelNativeOverlay.Muted), TableCell("Play count", 100, SelterelNativeOverlay.Muted), TableCell("Ranked score", 150, SelterelNativeOverlay.Muted),
                    }
                }
            };
        }

        /// <summary>
        /// The 11 to 13 check comes first so teens read "th": 1 gives "1st", 12 gives "12th", 21
        /// gives "21st", 111 gives "111th", 102 gives "102nd".
        /// </summary>
        private static string Ordinal(int rank)
        {
            int lastTwo = rank % 100;
            string suffix = lastTwo is >= 11 and <= 13 ? "th" : (rank % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th",
            };
            return $"{rank}{suffix}";
        }

        /// <summary>
        /// Fixed-width truncated cell, vertically centred in its row so cells of one row align.
        /// </summary>
        private static SpriteText TableCell(string text, float width, Colour4 colour)
        {
            return new SpriteText
            {
                Text = text,
                Width = width,
                Colour = colour,
                Font = new FontUsage(size: 14f),
                Truncate = true,
                Anchor = Anchor.CentreLeft,
                Origin = Anchor.CentreLeft,
            };
        }

        /// <summary>
        /// A 210-high banner showing name, a country, status and id line, and three metric tiles;
        /// ranks of 0 or a missing stats object read "Unranked".
        /// </summary>
        private static Container ProfileHero(string name, int userId, string country, string status, double pp, JsonElement stats)
        {
            return new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = 210,
                Masking = true,
                CornerRadius = 8,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.PanelAlt },
                    new Box { RelativeSizeAxes = Axes.X, Height = 90, Colour = SelterelNativeOverlay.Accent, Alpha = 0.12f },
                    new FillFlowContainer
                    {
                        RelativeSizeAxes = Axes.Both,
                        Direction = FillDirection.Vertical,
                        Padding = new MarginPadding { Horizontal = 26, Vertical = 22 },
                        Spacing = new Vector2(0, 8),
                        Children = new Drawable[]
                        {
                            new SpriteText { Text = name, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 30f) },
                            new SpriteText { Text = $"{country} · {status} · #{userId}", Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 14f) },
                            new FillFlowContainer
                            {
                                Direction = FillDirection.Horizontal,
                                Spacing = new Vector2(10, 0),
                                Children = new Drawable[]
                                {
                                    ProfileMetric("Global", GetInt(stats, "rank") > 0 ? $"#{GetInt(stats, "rank")}" : "Unranked"),
                                    ProfileMetric("Country", GetInt(stats, "country_rank") > 0 ? $"#{GetInt(stats, "country_rank")}" : "Unranked"),
                                    ProfileMetric("PP", $"{pp:0}pp"),
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// A 150 by 58 tile with an uppercase caption above the value; the value is cyan only for
        /// the "PP" label.
        /// </summary>
        private static Container ProfileMetric(string label, string value)
        {
            return new Container
            {
                Width = 150,
                Height = 58,
                Masking = true,
                CornerRadius = 6,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Bg, Alpha = 0.75f },
                    new FillFlowContainer
                    {
                        RelativeSizeAxes = Axes.Both,
                        Direction = FillDirection.Vertical,
                        Padding = new MarginPadding { Horizontal = 12, Vertical = 8 },
                        Children = new Drawable[]
                        {
                            new SpriteText { Text = label.ToUpperInvariant(), Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 10f) },
                            new SpriteText { Text = value, Colour = label == "PP" ? SelterelNativeOverlay.Cyan : SelterelNativeOverlay.Text, Font = new FontUsage(size: 18f) },
                        }
                    }
                }
            };
        }

        /// <summary>
        /// A two-column grid: the first column auto-sizes to a 300-wide stack of statistics and
        /// grades, the second takes the remaining width with the performance card (graph included)
        /// and the about card.
        /// </summary>
        private static GridContainer ProfileOverview(string name, int userId, string description, double pp, double accuracy, int playCount, int combo, JsonElement stats, string? gradesJson, string? graphJson)
        {
            return new GridContainer
            {
                RelativeSizeAxes = Axes.X,
                AutoSizeAxes = Axes.Y,
                ColumnDimensions = new[] { new Dimension(GridSizeMode.AutoSize), new Dimension() },
                RowDimensions = new[] { new Dimension(GridSizeMode.AutoSize) },
                Content = new[]
                {
                    new Drawable[]
                    {
                        new FillFlowContainer
                        {
                            Width = 300,
                            AutoSizeAxes = Axes.Y,
                            Direction = FillDirection.Vertical,
                            Spacing = new Vector2(0, 10),
                            Children = new Drawable[]
                            {
                                PlayerStatisticsCard(stats, accuracy, playCount, combo),
                                ProfileGrades(gradesJson),
                            }
                        },
                        new FillFlowContainer
                        {
                            RelativeSizeAxes = Axes.X,
                            AutoSizeAxes = Axes.Y,
                            Direction = FillDirection.Vertical,
                            Spacing = new Vector2(0, 12),
                            Padding = new MarginPadding { Left = 18 },
                            Children = new Drawable[]
                            {
                                ProfileCard("Performance", new Drawable[]
                                {
                                    new SpriteText { Text = $"{pp:0}pp", Colour = SelterelNativeOverlay.Cyan, Font = new FontUsage(size: 30f) },
                                    new SpriteText { Text = $"{FormatAcc(accuracy)} accuracy · {playCount:N0} plays", Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 13f) },
                                    ProfileGraph(graphJson),
                                }, 320),
                                ProfileCard("About", new Drawable[]
                                {
                                    new SpriteText { Text = string.IsNullOrWhiteSpace(description) ? "No description." : description, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 14f), Truncate = true },
                                }, 82),
                            }
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Repeats the ruleset and family chips inside the profile body; each click sets the field
        /// and reloads the current path without history, just like the chip bar.
        /// </summary>
        private Container ProfileModeTabs()
        {
            var tabs = new FillFlowContainer
            {
                RelativeSizeAxes = Axes.X,
                AutoSizeAxes = Axes.Y,
                Direction = FillDirection.Horizontal,
                Padding = new MarginPadding { Horizontal = 16, Vertical = 10 },
                Spacing = new Vector2(6, 0),
            };

            foreach (var mode in new[] { "Standard", "RelaxStandard", "AutopilotStandard", "CatchTheBeat", "Taiko", "Mania" })
            {
                tabs.Add(TabChip(ModeLabel(mode), _ruleset == mode, () =>
                {
                    _ruleset = mode;
                    Navigate(_path, pushHistory: false);
                }));
            }
            foreach (var family in new[] { "", "lazer", "stable" })
            {
                var captured = family;
                tabs.Add(TabChip(string.IsNullOrEmpty(captured) ? "All" : captured, _clientFamily == captured, () =>
                {
                    _clientFamily = captured;
                    Navigate(_path, pushHistory: false);
                }));
            }

            return new Container
            {
                RelativeSizeAxes = Axes.X,
                AutoSizeAxes = Axes.Y,
                Masking = true,
                CornerRadius = 6,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Panel },
                    tabs,
                },
            };
        }

        /// <summary>
        /// Fixed-height card with the title at the top and children flowing from Y 46; children
        /// taller than the height are clipped by masking.
        /// </summary>
        private static Container ProfileCard(string title, Drawable[] children, float height)
        {
            return new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = height,
                Masking = true,
                CornerRadius = 6,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Panel },
                    new SpriteText { Text = title, X = 16, Y = 14, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 16f) },
                    new FillFlowContainer
                    {
                        RelativeSizeAxes = Axes.X,
                        AutoSizeAxes = Axes.Y,
                        Y = 46,
                        Direction = FillDirection.Vertical,
                        Padding = new MarginPadding { Horizontal = 16, Bottom = 12 },
                        Children = children,
                    },
                },
            };
        }

        private static SpriteText StatLine(string label, string value)
        {
            return new SpriteText
            {
                Text = label + ": " + value,
                Colour = SelterelNativeOverlay.Muted,
                Font = new FontUsage(size: 13f),
            };
        }

        /// <summary>
        /// Fixed 390-high card of eight 35-high rows read from stats, with play time formatted by
        /// FormatPlayTime and a level panel drawn at Y 318.
        /// </summary>
        private static Container PlayerStatisticsCard(JsonElement stats, double accuracy, int playCount, int combo)
        {
            var playTime = FormatPlayTime(GetInt(stats, "play_time"));
            return new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = 390,
                Masking = true,
                CornerRadius = 6,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Panel },
                    new SpriteText { Text = "Player statistics", X = 16, Y = 14, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 16f) },
                    new SpriteText { Text = "Trophy", Anchor = Anchor.TopRight, Origin = Anchor.TopRight, X = -16, Y = 16, Colour = SelterelNativeOverlay.Gold, Font = new FontUsage(size: 11f) },
                    new FillFlowContainer
                    {
                        RelativeSizeAxes = Axes.X,
                        AutoSizeAxes = Axes.Y,
                        Y = 48,
                        Direction = FillDirection.Vertical,
                        Children = new Drawable[]
                        {
                            StatTableRow("Peak global rank", GetInt(stats, "best_global_rank") > 0 ? $"#{GetInt(stats, "best_global_rank")}" : "Unranked"),
                            StatTableRow("Ranked score", GetLong(stats, "ranked_score").ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                            StatTableRow("Total score", GetLong(stats, "total_score").ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                            StatTableRow("Playcount", playCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                            StatTableRow("Playtime", playTime),
                            StatTableRow("Total hits", GetLong(stats, "total_hits").ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                            StatTableRow("Accuracy", FormatAcc(accuracy)),
                            StatTableRow("Max combo", $"{combo:N0}x"),
                        }
                    },
                    new Container
                    {
                        RelativeSizeAxes = Axes.X,
                        Height = 64,
                        Y = 318,
                        Padding = new MarginPadding { Horizontal = 16, Vertical = 10 },
                        Children = new Drawable[]
                        {
                            new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Bg, Alpha = 0.8f },
                            new SpriteText { Text = "Level 50", Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 12f) },
                            new SpriteText { Text = "1%", Anchor = Anchor.TopRight, Origin = Anchor.TopRight, Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 12f) },
                            new Box { RelativeSizeAxes = Axes.X, Height = 5, Y = 32, Colour = SelterelNativeOverlay.PanelAlt },
                            new Box { Width = 3, Height = 5, Y = 32, Colour = SelterelNativeOverlay.Accent },
                        }
                    }
                },
            };
        }

        /// <summary>
        /// Label left, value right, with a faint one-pixel divider along the bottom edge.
        /// </summary>
        private static Container StatTableRow(string label, string value)
        {
            return new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = 35,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.X, Height = 1, Anchor = Anchor.BottomLeft, Origin = Anchor.BottomLeft, Colour = SelterelNativeOverlay.Muted, Alpha = 0.22f },
                    new SpriteText { Text = label, X = 16, Anchor = Anchor.CentreLeft, Origin = Anchor.CentreLeft, Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 13f) },
                    new SpriteText { Text = value, X = -16, Anchor = Anchor.CentreRight, Origin = Anchor.CentreRight, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 13f) },
                },
            };
        }

        /// <summary>
        /// Integer division splits seconds into whole units: 90061 gives 1 day and 1 hour, "1d 1h"
        /// (minutes dropped); 3720 gives "1h 2m"; zero or negative input gives "0h 0m".
        /// </summary>
        private static string FormatPlayTime(int seconds)
        {
            if (seconds <= 0)
                return "0h 0m";
            var days = seconds / 86400;
            var hours = seconds / 3600 % 24;
            var minutes = seconds / 60 % 60;
            return days > 0 ? $"{days}d {hours}h" : $"{hours}h {minutes}m";
        }

        /// <summary>
        /// Starts every grade at 0 and replaces each with an integer from the grades object's top
        /// level; the lookup ignores case, and missing values or parse failures leave zeros. Cells
        /// are built in the dictionary's order.
        /// </summary>
        private static Container ProfileGrades(string? gradesJson)
        {
            var grades = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["XH"] = 0, ["X"] = 0, ["SH"] = 0, ["S"] = 0, ["A"] = 0,
            };
            if (!string.IsNullOrEmpty(gradesJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(gradesJson);
                    var root = doc.RootElement;
                    // Keys are copied to an array first so the loop does not enumerate the
                    // dictionary it writes to.
                    foreach (var key in grades.Keys.ToArray())
                        grades[key] = GetInt(root, key);
                }
                catch
                {
                }
            }

            return new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = 220,
                Masking = true,
                CornerRadius = 6,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Panel },
                    new SpriteText { Text = "Grade collection", X = 16, Y = 16, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 16f) },
                    new FillFlowContainer
                    {
                        RelativeSizeAxes = Axes.X,
                        Height = 110,
                        Y = 58,
                        Direction = FillDirection.Horizontal,
                        Children = grades.Select(pair => GradeCell(pair.Key, pair.Value)).ToArray(),
                    },
                },
            };
        }

        /// <summary>
        /// A 60 by 110 cell with the grade coloured by GradeColour above its count.
        /// </summary>
        private static Container GradeCell(string grade, int count)
        {
            return new Container
            {
                Width = 60,
                Height = 110,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Bg, Alpha = 0.55f },
                    new SpriteText { Text = grade, Anchor = Anchor.TopCentre, Origin = Anchor.TopCentre, Y = 16, Colour = GradeColour(grade), Font = new FontUsage(size: 25f) },
                    new SpriteText { Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture), Anchor = Anchor.BottomCentre, Origin = Anchor.BottomCentre, Y = -14, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 14f) },
                },
            };
        }

        /// <summary>
        /// Draws a line chart from the snapshots' pp values, using global_rank when pp is zero or
        /// missing and dropping non-positive values. Points span x 70 to 880, the lowest value sits
        /// at y 140 and the highest at y 15; with no values a flat cyan line stands in.
        /// </summary>
        private static Container ProfileGraph(string? graphJson)
        {
            var values = new List<double>();
            if (!string.IsNullOrEmpty(graphJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(graphJson);
                    if (doc.RootElement.TryGetProperty("snapshots", out var snapshots) && snapshots.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var snapshot in snapshots.EnumerateArray())
                        {
                            var value = GetDouble(snapshot, "pp");
                            if (value == 0)
                                value = GetDouble(snapshot, "global_rank");
                            if (value > 0)
                                values.Add(value);
                        }
                    }
                }
                catch
                {
                }
            }

            // Empty data uses min 0 and max 1 so the axis labels and the division below always
            // have a range.
            var min = values.Count > 0 ? values.Min() : 0;
            var max = values.Count > 0 ? values.Max() : 1;
            // A flat series would divide by zero, so the range is widened: values all 500 give min
            // 499 and max 501, placing points at y 140 - 0.5 * 125 = 77.5.
            if (Math.Abs(max - min) < 0.001)
            {
                min = Math.Max(0, max - 1);
                max++;
            }

            var children = new List<Drawable>
            {
                new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Bg },
                GraphLine(0, 8, 900, 0.35f),
                GraphLine(0, 56, 900, 0.25f),
                GraphLine(0, 104, 900, 0.18f),
                GraphLine(0, 152, 900, 0.12f),
                new SpriteText { Text = $"{max:0}pp", X = 8, Y = 4, Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 11f) },
                new SpriteText { Text = $"{(min + max) / 2:0}pp", X = 8, Y = 62, Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 11f) },
                new SpriteText { Text = $"{min:0}pp", X = 8, Y = 130, Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 11f) },
                new SpriteText { Text = "Latest", Anchor = Anchor.BottomRight, Origin = Anchor.BottomRight, X = -8, Y = -4, Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 11f) },
            };

            if (values.Count > 0)
            {
                for (var i = 1; i < values.Count; i++)
                {
                    // Points are spread evenly over 810 pixels from x 70; with 4 values they sit
                    // at 70, 340, 610 and 880. A single value draws no segment.
                    var x1 = 70 + 810f * (i - 1) / Math.Max(1, values.Count - 1);
                    var x2 = 70 + 810f * i / Math.Max(1, values.Count - 1);
                    // Example with min 1000 and max 1200: 1000 maps to y 140, 1200 to y 15 and
                    // 1100 to y 77.5, so higher values are drawn higher.
                    var y1 = (float)(140 - ((values[i - 1] - min) / (max - min) * 125));
                    var y2 = (float)(140 - ((values[i] - min) / (max - min) * 125));
                    children.Add(GraphSegment(x1, y1, x2, y2));
                }
            }
            else
            {
                children.Add(GraphLine(70, 82, 830, 2, SelterelNativeOverlay.Cyan));
            }

            return new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = 190,
                Children = children.ToArray(),
            };
        }

        /// <summary>
        /// One-pixel horizontal rule; without a colour it uses the muted colour, at the given
        /// alpha.
        /// </summary>
        private static Box GraphLine(float x, float y, float width, float alpha, Colour4? colour = null)
        {
            return new Box
            {
                X = x,
                Y = y,
                Width = width,
                Height = 1,
                Colour = colour ?? SelterelNativeOverlay.Muted,
                Alpha = alpha,
            };
        }

        /// <summary>
        /// Draws a segment as a 3-high box starting at the first point, as long as the distance
        /// between the points and rotated by the atan2 angle in degrees, so it pivots about its
        /// top-left origin at (x1, y1). Example: from (0,0) to (3,4) gives width 5 and about 53.13
        /// degrees.
        /// </summary>
        private static Box GraphSegment(float x1, float y1, float x2, float y2)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            return new Box
            {
                X = x1,
                Y = y1,
                Width = MathF.Sqrt(dx * dx + dy * dy),
                Height = 3,
                Rotation = MathF.Atan2(dy, dx) * 180f / MathF.PI,
                Colour = SelterelNativeOverlay.Cyan,
            };
        }

        /// <summary>
        /// Full-width 48-high strip with the title centred vertically, used above each score list.
        /// </summary>
        private static Container ProfileSectionTitle(string title)
        {
            return new Container
            {
                RelativeSizeAxes = Axes.X,
                Height = 48,
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Panel },
                    new SpriteText { Text = title, X = 18, Anchor = Anchor.CentreLeft, Origin = Anchor.CentreLeft, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 17f) },
                },
            };
        }

        /// <summary>
        /// Splits the combined subtitle back into grade, points, mods and accuracy and lays them
        /// out as a score card with cover art, a large grade letter, title and details in the
        /// middle and points with accuracy at the right.
        /// </summary>
        private static ClickableContainer ScoreCard(string title, string subtitle, string coverUrl, Action action)
        {
            // Grade, points, details and accuracy are all taken from the same subtitle string, so
            // they depend on the order in which AppendScoreSection builds it.
            var grade = ScoreGrade(subtitle);
            return new ClickableContainer
            {
                RelativeSizeAxes = Axes.X,
                Height = 72,
                Action = action ?? delegate { },
                Child = new Container
                {
                    RelativeSizeAxes = Axes.Both,
                    Masking = true,
                    CornerRadius = 4,
                    Children = new Drawable[]
                    {
                        new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.PanelAlt },
                        new Box { Width = 6, RelativeSizeAxes = Axes.Y, Colour = SelterelNativeOverlay.Accent },
                        new RemoteCover(coverUrl)
                        {
                            Width = 96,
                            RelativeSizeAxes = Axes.Y,
                            FillMode = FillMode.Fill,
                        },
                        new SpriteText
                        {
                            Text = grade,
                            X = 48,
                            Anchor = Anchor.CentreLeft,
                            Origin = Anchor.Centre,
                            Colour = GradeColour(grade),
                            Font = new FontUsage(size: 38f),
                        },
                        new FillFlowContainer
                        {
                            RelativeSizeAxes = Axes.Both,
                            Direction = FillDirection.Vertical,
                            Padding = new MarginPadding { Left = 122, Right = 190, Vertical = 12 },
                            Children = new Drawable[]
                            {
                                new SpriteText { Text = title, Colour = SelterelNativeOverlay.Text, Font = new FontUsage(size: 15f), Truncate = true },
                                new SpriteText { Text = ScoreDetails(subtitle), Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 13f), Truncate = true },
                            }
                        },
                        new FillFlowContainer
                        {
                            Anchor = Anchor.CentreRight,
                            Origin = Anchor.CentreRight,
                            Width = 170,
                            Height = 48,
                            Direction = FillDirection.Vertical,
                            Padding = new MarginPadding { Right = 18 },
                            Children = new Drawable[]
                            {
                                new SpriteText { Text = ScorePoints(subtitle), Colour = SelterelNativeOverlay.Cyan, Font = new FontUsage(size: 20f), Anchor = Anchor.CentreRight, Origin = Anchor.CentreRight },
                                new SpriteText { Text = ScoreAccuracy(subtitle), Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 12f), Anchor = Anchor.CentreRight, Origin = Anchor.CentreRight },
                            }
                        },
                        new SpriteText { Text = ">", Anchor = Anchor.CentreRight, Origin = Anchor.Centre, X = -4, Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 20f) },
                    }
                }
            };
        }

        private static string ScoreGrade(string subtitle)
        {
            // Subtitle layout: "{pp}pp · {grade} · {mods} · {acc}"
            var parts = subtitle.Split(" · ");
            // A subtitle with no separator has no grade field and yields "-".
            return parts.Length > 1 ? parts[1] : "-";
        }

        private static string ScorePoints(string subtitle)
        {
            var parts = subtitle.Split(" · ");
            // Split always returns at least one element, so this is the text before the first
            // separator, such as "312pp".
            return parts.Length > 0 ? parts[0] : "-";
        }

        private static string ScoreAccuracy(string subtitle)
        {
            var parts = subtitle.Split(" · ");
            // Accuracy is taken only when at least four fields exist, and then from the last one,
            // so extra fields in the middle do not move it.
            return parts.Length > 3 ? parts[^1] : "";
        }

        /// <summary>
        /// Joins the fields between the grade and the last one: "312pp · S · HD · 98.34%" gives
        /// "HD"; with three fields the range is empty and gives an empty string; with two or fewer
        /// the whole subtitle is returned.
        /// </summary>
        private static string ScoreDetails(string subtitle)
        {
            var parts = subtitle.Split(" · ");
            return parts.Length > 2 ? string.Join(" · ", parts[2..^1]) : subtitle;
        }

        /// <summary>
        /// Matching ignores case; any grade not listed, "-" included, gets the last colour.
        /// </summary>
        private static Colour4 GradeColour(string grade) => grade.ToUpperInvariant() switch
        {
            "XH" or "SS" or "SSH" or "X" => Colour4.FromHex("#d26cff"),
            "SH" or "S" => Colour4.FromHex("#ffbf57"),
            "A" => Colour4.FromHex("#6cff68"),
            "B" => Colour4.FromHex("#55d9ff"),
            "C" => Colour4.FromHex("#d26cff"),
            _ => Colour4.FromHex("#ff6378"),
        };

        /// <summary>
        /// A non-clickable row reusing RowCard with a blank subtitle, so message rows match the
        /// height of data rows.
        /// </summary>
        private static Drawable InfoRow(string text)
        {
            return RowCard(text, " ", null, false);
        }

        /// <summary>
        /// Auto-height card with a title line and a muted subtitle line; an empty subtitle is
        /// replaced by a space so the second line keeps its height, and a null action becomes an
        /// empty delegate.
        /// </summary>
        private static ClickableContainer RowCard(string title, string subtitle, Action? onClick, bool highlight = false)
        {
            var bg = highlight ? SelterelNativeOverlay.AccentDim : SelterelNativeOverlay.Panel;
            var container = new ClickableContainer
            {
                RelativeSizeAxes = Axes.X,
                AutoSizeAxes = Axes.Y,
                Action = onClick ?? delegate { },
                Child = new Container
                {
                    RelativeSizeAxes = Axes.X,
                    AutoSizeAxes = Axes.Y,
                    Masking = true,
                    CornerRadius = 8,
                    Children = new Drawable[]
                    {
                        new Box
                        {
                            RelativeSizeAxes = Axes.Both,
                            Colour = bg,
                        },
                        new FillFlowContainer
                        {
                            RelativeSizeAxes = Axes.X,
                            AutoSizeAxes = Axes.Y,
                            Direction = FillDirection.Vertical,
                            Padding = new MarginPadding { Horizontal = 14, Vertical = 10 },
                            Spacing = new Vector2(0, 2),
                            Children = new Drawable[]
                            {
                                new SpriteText
                                {
                                    Text = title,
                                    Colour = SelterelNativeOverlay.Text,
                                    Font = new FontUsage(size: 16f),
                                    RelativeSizeAxes = Axes.X,
                                    Truncate = true,
                                },
                                new SpriteText
                                {
                                    Text = string.IsNullOrEmpty(subtitle) ? " " : subtitle,
                                    Colour = SelterelNativeOverlay.Muted,
                                    Font = new FontUsage(size: 13f),
                                    RelativeSizeAxes = Axes.X,
                                    Truncate = true,
                                },
                            }
                        }
                    }
                }
            };
            return container;
        }

        /// <summary>
        /// Display data for one beatmap from ResolveBeatmapPreviewsAsync; its default value has
        /// SetId 0, which AppendScoreSection treats as no preview.
        /// </summary>
        private readonly record struct BeatmapPreview(int SetId, string Artist, string Title, string Version);

        /// <summary>
        /// A panel with a text box filling 72% of its width and a hint on the right; the submit
        /// callback receives the box text when it is committed.
        /// </summary>
        private sealed class UserSearchBox : Container
        {
            public UserSearchBox(Action<string> submit)
            {
                RelativeSizeAxes = Axes.X;
                Height = 74;
                Masking = true;
                CornerRadius = 10;
                var input = new SearchInput(submit)
                {
                    RelativeSizeAxes = Axes.X,
                    Height = 46,
                    Width = 0.72f,
                    Anchor = Anchor.CentreLeft,
                    Origin = Anchor.CentreLeft,
                    X = 14,
                    PlaceholderText = "Username",
                };
                Children = new Drawable[]
                {
                    new Box { RelativeSizeAxes = Axes.Both, Colour = SelterelNativeOverlay.Panel },
                    input,
                    new SpriteText { Text = "Press Enter to search", Anchor = Anchor.CentreRight, Origin = Anchor.CentreRight, X = -18, Colour = SelterelNativeOverlay.Muted, Font = new FontUsage(size: 13f) },
                };
            }
        }

        /// <summary>
        /// Text box that passes its whole current text to the callback on each commit, after the
        /// base handling has run.
        /// </summary>
        private sealed class SearchInput : osu.Game.Graphics.UserInterface.OsuTextBox
        {
            private readonly Action<string> _submit;

            public SearchInput(Action<string> submit)
            {
                _submit = submit;
            }

            /// <summary>
            /// Commits can happen without changes, so the callback may receive the same text again;
            /// the caller ignores blank text.
            /// </summary>
            protected override void OnTextCommitted(bool textChanged)
            {
                base.OnTextCommitted(textChanged);
                _submit(Text);
            }
        }

        /// <summary>
        /// Sprite whose texture comes from the large texture store during load; an empty or blank
        /// address leaves it without a texture, so only its colour shows.
        /// </summary>
        private sealed class RemoteCover : Sprite
        {
            private readonly string url;

            public RemoteCover(string url)
            {
                this.url = url;
                Colour = Colour4.White;
            }

            /// <summary>
            /// Runs when the framework loads this drawable, using the injected texture store; the
            /// texture is requested once, not when the address changes.
            /// </summary>
            [BackgroundDependencyLoader]
            private void load(LargeTextureStore textures)
            {
                if (!string.IsNullOrWhiteSpace(url))
                    Texture = textures.Get(url);
            }
        }
    }
}
