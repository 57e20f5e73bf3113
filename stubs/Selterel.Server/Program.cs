// A stand-in of the project's API server (Selterel.Server), which can't be had here. It serves the
// routes that the patch calls, each answer computed from a JSON data file of players, scores and
// beatmaps: data.json beside it, or the path given as the first argument. It listens on
// http://127.0.0.1:5123 unless --urls says otherwise. Status changes are kept in memory only.
using System.Text.Json;

var pathGiven = args.Length > 0 && !args[0].StartsWith('-');
var dataPath = pathGiven ? args[0] : Path.Combine(AppContext.BaseDirectory, "data.json");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataPath), json);

var builder = WebApplication.CreateBuilder(args[(pathGiven ? 1 : 0)..]);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5123");
var app = builder.Build();
var gate = new object();

bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

bool InScope(Play play, string mode, string family) =>
    Same(play.Mode, mode) && (string.IsNullOrEmpty(family) || Same(play.ClientFamily, family));

IEnumerable<Play> PlaysOf(int userId, string mode, string family, DateTime? until = null) =>
    data.Scores.Where(s => s.UserId == userId && InScope(s, mode, family) && (until == null || s.PlayedAt <= until));

// The best play on each beatmap, highest pp first; pp is their sum weighted by 0.95 per place.
List<Play> BestPerBeatmap(IEnumerable<Play> plays) =>
    plays.GroupBy(p => p.BeatmapId).Select(g => g.MaxBy(p => p.PerformancePoints)).OrderByDescending(p => p.PerformancePoints).ToList();

double Pp(IEnumerable<Play> plays) => BestPerBeatmap(plays).Select((p, i) => p.PerformancePoints * Math.Pow(0.95, i)).Sum();

long RankedScore(IEnumerable<Play> plays) => plays.GroupBy(p => p.BeatmapId).Sum(g => g.Max(p => p.Score));

// The players with plays in the mode and family, by pp; as things stood at a time when one is given.
List<(Player Player, List<Play> Plays, double Pp)> Ranking(string mode, string family, DateTime? until = null) =>
    data.Players.Select(p => (Player: p, Plays: PlaysOf(p.UserId, mode, family, until).ToList()))
        .Where(x => x.Plays.Count > 0).Select(x => (x.Player, x.Plays, Pp(x.Plays))).OrderByDescending(x => x.Item3).ToList();

int RankIn(List<(Player Player, List<Play> Plays, double Pp)> ranking, int userId) => ranking.FindIndex(x => x.Player.UserId == userId) + 1;

object Stats(Player player, string mode, string family)
{
    var plays = PlaysOf(player.UserId, mode, family).ToList();
    var best = BestPerBeatmap(plays);
    var ranking = Ranking(mode, family);
    return new
    {
        Pp = Pp(plays),
        Accuracy = best.Count > 0 ? best.Average(p => p.Accuracy) : 0,
        PlayCount = plays.Count,
        MaxCombo = plays.Select(p => p.MaxCombo).DefaultIfEmpty().Max(),
        Rank = RankIn(ranking, player.UserId),
        CountryRank = RankIn(ranking.Where(x => x.Player.CountryCode == player.CountryCode).ToList(), player.UserId),
        BestGlobalRank = plays.Select(p => RankIn(Ranking(mode, family, p.PlayedAt), player.UserId)).DefaultIfEmpty().Min(),
        RankedScore = RankedScore(plays),
        TotalScore = plays.Sum(p => p.Score),
        PlayTime = plays.Sum(p => p.Length),
        TotalHits = plays.Sum(p => p.Hits),
    };
}

Player FindPlayer(string idOrName, string? key) => Same(key, "username")
    ? data.Players.FirstOrDefault(p => Same(p.Username, idOrName))
    : data.Players.FirstOrDefault(p => int.TryParse(idOrName, out var id) && p.UserId == id);

IEnumerable<T> Page<T>(IEnumerable<T> items, int? page, int? limit) => items.Skip((Math.Max(page ?? 1, 1) - 1) * (limit ?? 50)).Take(limit ?? 50);

string StatusName(int status) => status switch
{
    0 => "pending", 1 => "ranked", 2 => "approved", 3 => "qualified", 4 => "loved", -2 => "graveyard", _ => "wip",
};

(BeatmapSet Set, Beatmap Beatmap) FindBeatmap(int id) =>
    data.Beatmapsets.SelectMany(s => s.Beatmaps.Select(b => (s, b))).FirstOrDefault(x => x.b.Id == id);

// A set shows the status of its first difficulty.
object SetJson(BeatmapSet set, int status) => new
{
    set.Id, set.Artist, set.Title, set.Creator, Status = StatusName(status),
    Beatmaps = set.Beatmaps.Select(b => new { b.Id, b.Version, b.DifficultyRating, b.Mode, Status = StatusName(b.Status) }),
};

object BeatmapJson(BeatmapSet set, Beatmap b) => new
{
    b.Id, BeatmapsetId = set.Id, set.Artist, set.Title, b.Version, b.DifficultyRating, b.Mode, Status = StatusName(b.Status),
};

app.MapGet("/user/leaderboard", (string mode, string type, int? page, int? limit, string? client_family) =>
{
    var entries = Ranking(mode, client_family).Select(x => (x.Player, x.Pp, Score: RankedScore(x.Plays), x.Plays)).ToList();
    var sorted = Same(type, "Score") ? entries.OrderByDescending(x => x.Score) : entries.OrderByDescending(x => x.Pp);
    return new
    {
        Users = Page(sorted, page, limit).Select(x => new
        {
            User = new { x.Player.UserId, x.Player.Username, x.Player.CountryCode, x.Player.ClanTag },
            Stats = new
            {
                x.Pp,
                Accuracy = BestPerBeatmap(x.Plays).Average(p => p.Accuracy),
                PlayCount = x.Plays.Count,
                RankedScore = x.Score,
            },
        }),
        TotalCount = entries.Count,
    };
});

app.MapGet("/user/{idOrName}", (string idOrName, string? key) =>
    FindPlayer(idOrName, key) is { } p
        ? Results.Ok(new { p.UserId, p.Username, p.CountryCode, p.Description, p.UserStatus })
        : Results.NotFound());

app.MapGet("/user/{id:int}/grades", (int id, string mode, string? client_family) =>
{
    var plays = PlaysOf(id, mode, client_family).ToList();
    return new[] { "XH", "X", "SH", "S", "A" }.ToDictionary(grade => grade, grade => plays.Count(p => p.Grade == grade));
});

app.MapGet("/user/{id:int}/graph", (int id, string mode) =>
{
    var plays = PlaysOf(id, mode, null).OrderBy(p => p.PlayedAt).ToList();
    return new { Snapshots = plays.Select(p => new { p.PlayedAt, Pp = Pp(plays.Where(q => q.PlayedAt <= p.PlayedAt)) }) };
});

app.MapGet("/user/{id:int}/scores", (int id, string mode, string type, int? page, int? limit, string? client_family) =>
{
    var plays = PlaysOf(id, mode, client_family).ToList();
    var chosen = type switch
    {
        "Recent" => plays.OrderByDescending(p => p.PlayedAt).ToList(),
        // First places: the player's best score on a beatmap is the best anyone has on it.
        "Top" => plays.GroupBy(p => p.BeatmapId).Select(g => g.MaxBy(p => p.Score))
            .Where(best => data.Scores.Where(s => s.BeatmapId == best.BeatmapId && InScope(s, mode, client_family)).All(s => s.Score <= best.Score))
            .OrderByDescending(p => p.PerformancePoints).ToList(),
        _ => BestPerBeatmap(plays),
    };
    return new { Scores = Page(chosen, page, limit) };
});

app.MapGet("/user/{id:int}/{mode}", (int id, string mode, string? client_family) =>
    FindPlayer(id.ToString(), null) is { } p ? Results.Ok(new { Stats = Stats(p, mode, client_family) }) : Results.NotFound());

app.MapGet("/beatmap/{id:int}", (int id) =>
    FindBeatmap(id) is ({ } set, { } b) ? Results.Ok(BeatmapJson(set, b)) : Results.NotFound());

IResult SetById(int id) =>
    data.Beatmapsets.FirstOrDefault(s => s.Id == id) is { } set ? Results.Ok(SetJson(set, set.Beatmaps[0].Status)) : Results.NotFound();

bool MayEditStatus(int userId) => data.Players.Any(p => p.UserId == userId && p.CanEditBeatmaps);

app.MapGet("/beatmapset/{id:int}", SetById);

app.MapGet("/api/v2/beatmapsets/search", () =>
    new { Beatmapsets = data.Beatmapsets.Select(s => new { s.Id, s.Artist, s.Title, s.Creator, Status = StatusName(s.Beatmaps[0].Status) }) });

app.MapGet("/api/v2/beatmapsets/{id:int}", SetById);

app.MapGet("/api/v2/beatmapsets/lookup", (int beatmap_id) =>
    FindBeatmap(beatmap_id) is ({ } set, { } b) ? Results.Ok(SetJson(set, b.Status)) : Results.NotFound());

app.MapGet("/api/v2/beatmaps/lookup", (int id) =>
    FindBeatmap(id) is ({ } set, { } b) ? Results.Ok(BeatmapJson(set, b)) : Results.NotFound());

app.MapGet("/api/bat/beatmaps/{id:int}/permissions", (int id, int user_id) =>
    new { Allowed = MayEditStatus(user_id) });

app.MapPut("/api/bat/beatmaps/{id:int}/status", (int id, StatusChange change) =>
{
    if (!MayEditStatus(change.UserId))
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    if (StatusName(change.Status) == "wip")
        return Results.BadRequest();
    if (FindBeatmap(id) is not (_, { } beatmap))
        return Results.NotFound();
    lock (gate)
        beatmap.Status = change.Status;
    return Results.Ok(new { BeatmapId = id, Status = StatusName(change.Status) });
});

// Without friends in the data, the server refuses as it does a request with no sign-in.
app.MapGet("/api/v2/friends", () => data.Friends == null
    ? Results.Unauthorized()
    : Results.Ok(new { Friends = data.Players.Where(p => data.Friends.Contains(p.UserId)).Select(p => new { Target = new { Id = p.UserId, p.Username } }) }));

app.MapGet("/api/v2/rankings/{mode}/performance", (string mode) =>
    new { Ranking = Ranking(mode, null).Select(x => new { x.Pp, User = new { Id = x.Player.UserId, x.Player.Username } }) });

// Online players, and the players by their latest play, each as asked.
app.MapGet("/api/status", (bool? detailed, bool? includeRecentUsers) => new
{
    CurrentUsersOnline = detailed == true ? data.Players.Where(p => Same(p.UserStatus, "online")).Select(p => new { p.UserId, p.Username }) : null,
    RecentUsers = includeRecentUsers == true
        ? data.Players.OrderByDescending(p => data.Scores.Where(s => s.UserId == p.UserId).Select(s => s.PlayedAt).DefaultIfEmpty().Max())
            .Select(p => new { p.UserId, p.Username, p.UserStatus })
        : null,
});

app.Run();

record Player(int UserId, string Username, string CountryCode, string ClanTag, string Description, string UserStatus, bool CanEditBeatmaps);

record Play(int UserId, int BeatmapId, string Mode, string ClientFamily, long Score, double PerformancePoints, double Accuracy,
    int MaxCombo, string Grade, string Mods, int Hits, int Length, DateTime PlayedAt);

class Beatmap
{
    public int Id { get; set; }
    public string Version { get; set; }
    public double DifficultyRating { get; set; }
    public string Mode { get; set; }
    public int Status { get; set; }
}

record BeatmapSet(int Id, string Artist, string Title, string Creator, List<Beatmap> Beatmaps);

record Data(List<Player> Players, List<Play> Scores, List<BeatmapSet> Beatmapsets, List<int> Friends);

record StatusChange(int UserId, int Status);
