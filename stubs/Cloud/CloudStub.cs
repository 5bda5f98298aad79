// A stand-in for the club's online service, used because that service can't be had here.
// It serves the online-service half of shared/cloud-api.md on a loopback port and keeps
// everything it receives in memory, answering from that. /stub/* is for people and tests.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cloud;

public static class CloudStub
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration;
        if (string.IsNullOrEmpty(cfg["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var setupCode = cfg["setup-code"] ?? "CLUB-1234";
        var s = new StubState
        {
            ClubName = cfg["club"] ?? "Demo Bridge Club",
            Namespace = "club-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
        };
        var historyFrom = cfg["history-from"] ?? DateTime.Today.AddYears(-1).ToString("yyyy-MM-dd");
        var wait = TimeSpan.FromSeconds(double.Parse(cfg["wait-seconds"] ?? "20"));
        var latest = cfg["latest-version"] ?? "1.0.0";

        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"Online service stand-in on {string.Join(", ", app.Urls)}, setup code {setupCode}"));

        app.MapPost("/api/connector/enroll", (EnrollRequest r) =>
        {
            if (r.SetupCode != setupCode) return Results.BadRequest(new { error = "invalid setup code" });
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (s) { s.Tokens.Add(token); s.Device = new { device_token = token, version = r.Version, enrolled_at = DateTimeOffset.UtcNow }; }
            return Results.Json(new { device_token = token, club_name = s.ClubName, club_source_namespace = s.Namespace });
        });

        var api = app.MapGroup("/api/connector").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            bool known;
            lock (s) known = auth.StartsWith("Bearer ") && s.Tokens.Contains(auth[7..]);
            return known ? await next(ctx) : Results.Json(new { error = "unknown device token" }, statusCode: 401);
        });

        api.MapPost("/checkin", (JsonElement body) =>
        {
            lock (s) s.LastCheckin = new { at = DateTimeOffset.UtcNow, body };
            return Results.Json(new { history_from_date = historyFrom, club_source_namespace = s.Namespace });
        });

        api.MapGet("/updates", (string? version) =>
        {
            lock (s) s.Updates = new { asked_version = version, latest_version = latest, at = DateTimeOffset.UtcNow };
            return Results.Json(new { latest_version = latest });
        });

        api.MapGet("/commands/next", async (CancellationToken ct) =>
        {
            var deadline = DateTime.UtcNow + wait;
            while (true)
            {
                lock (s)
                {
                    var c = s.Commands.FirstOrDefault(x => x.Status == "queued");
                    if (c is not null)
                    {
                        c.Status = "handed_out";
                        return Results.Json(new { id = c.Id, command_type = c.CommandType, payload = c.Payload });
                    }
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return Results.NoContent();
                // A release may be stale (its command already taken); the loop simply looks again.
                try { await s.Signal.WaitAsync(left, ct); }
                catch (OperationCanceledException) { return Results.NoContent(); }
            }
        });

        api.MapPost("/commands/{id}/progress", (string id) => Update(s, id, c => c.Status = "in_progress"));
        api.MapPost("/commands/{id}/complete", (string id, CompleteRequest r) => Update(s, id, c =>
        {
            c.Status = "completed";
            c.Ok = r.Ok;
            c.Error = r.Error;
            c.Result = r.Result;
        }));

        api.MapPost("/members", (JsonElement body) => Store(s, body, "members", (st, b) => st.Members = b));
        api.MapPost("/ladders", (JsonElement body) => Store(s, body, "ladders", (st, b) => st.Ladders = b));

        MapPackages(api, "sessions", s, s.Sessions, p => p.TryGetProperty("event_date", out var d) ? d.GetString() : null);
        MapPackages(api, "teams", s, s.Teams, p =>
            p.TryGetProperty("event", out var e) && e.ValueKind == JsonValueKind.Object &&
            e.TryGetProperty("event_date", out var d) ? d.GetString() : null);

        app.MapPost("/stub/commands", (QueueRequest r) =>
        {
            var c = new StubCommand { CommandType = r.CommandType ?? "", Payload = r.Payload };
            lock (s) { c.Id = (s.Commands.Count + 1).ToString(); s.Commands.Add(c); }
            s.Signal.Release();
            return Results.Json(new { id = c.Id });
        });

        app.MapGet("/stub/state", () =>
        {
            lock (s)
            {
                return Results.Text(JsonSerializer.Serialize(new
                {
                    club_name = s.ClubName,
                    club_source_namespace = s.Namespace,
                    device = s.Device,
                    commands = s.Commands,
                    last_checkin = s.LastCheckin,
                    updates = s.Updates,
                    members_upload = s.Members,
                    ladders_upload = s.Ladders,
                    sessions = s.Sessions,
                    teams = s.Teams,
                }), "application/json");
            }
        });

        return app;
    }

    private static IResult Update(StubState s, string id, Action<StubCommand> change)
    {
        lock (s)
        {
            var c = s.Commands.FirstOrDefault(x => x.Id == id);
            if (c is null) return Results.NotFound(new { error = "unknown command" });
            change(c);
        }
        return Results.Json(new { ok = true });
    }

    private static IResult Store(StubState s, JsonElement body, string arrayName, Action<StubState, JsonElement> keep)
    {
        int count = body.ValueKind == JsonValueKind.Object && body.TryGetProperty(arrayName, out var a) &&
            a.ValueKind == JsonValueKind.Array ? a.GetArrayLength() : 0;
        lock (s) keep(s, body);
        return Results.Json(new { stored = count });
    }

    private static void MapPackages(RouteGroupBuilder api, string name, StubState s,
        Dictionary<string, StoredPackage> store, Func<JsonElement, string?> dateOf)
    {
        api.MapGet($"/{name}/index", (string? from) =>
        {
            lock (s)
                return Results.Json(store.Where(kv => from is null || string.CompareOrdinal(kv.Value.Date, from) >= 0)
                    .ToDictionary(kv => kv.Key, kv => kv.Value.Hash));
        });

        api.MapPost($"/{name}", (JsonElement pkg, bool? allow_changed) =>
        {
            var key = pkg.TryGetProperty("external_event_key", out var k) ? k.GetString() : null;
            var hash = pkg.TryGetProperty("content_hash", out var h) ? h.GetString() : null;
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(hash))
                return Results.BadRequest(new { error = "external_event_key and content_hash are required" });
            lock (s)
            {
                if (!store.TryGetValue(key, out var old))
                {
                    store[key] = new StoredPackage { Hash = hash, Date = dateOf(pkg) ?? "", Status = "created", Package = pkg };
                    return Results.Json(new { status = "created" });
                }
                if (old.Hash == hash) return Results.Json(new { status = "unchanged" });
                if (allow_changed != true) return Results.Json(new { error = "content changed" }, statusCode: 409);
                old.Hash = hash;
                old.Date = dateOf(pkg) ?? "";
                old.Status = "replaced";
                old.Replaced++;
                old.Package = pkg;
                return Results.Json(new { status = "replaced" });
            }
        });
    }
}

internal sealed class StubState
{
    public required string ClubName { get; init; }
    public required string Namespace { get; init; }
    public HashSet<string> Tokens { get; } = new();
    public object? Device { get; set; }
    public List<StubCommand> Commands { get; } = new();
    public SemaphoreSlim Signal { get; } = new(0);
    public object? LastCheckin { get; set; }
    public object? Updates { get; set; }
    public JsonElement? Members { get; set; }
    public JsonElement? Ladders { get; set; }
    public Dictionary<string, StoredPackage> Sessions { get; } = new();
    public Dictionary<string, StoredPackage> Teams { get; } = new();
}

internal sealed class StubCommand
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("command_type")] public string CommandType { get; set; } = "";
    [JsonPropertyName("payload")] public JsonElement? Payload { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "queued";
    [JsonPropertyName("ok")] public bool? Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("result")] public JsonElement? Result { get; set; }
}

internal sealed class StoredPackage
{
    [JsonPropertyName("hash")] public string Hash { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("replaced")] public int Replaced { get; set; }
    [JsonIgnore] public JsonElement Package { get; set; }
}

internal sealed record EnrollRequest(
    [property: JsonPropertyName("setup_code")] string? SetupCode,
    [property: JsonPropertyName("version")] string? Version);

internal sealed record CompleteRequest(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("result")] JsonElement? Result);

internal sealed record QueueRequest(
    [property: JsonPropertyName("command_type")] string? CommandType,
    [property: JsonPropertyName("payload")] JsonElement? Payload);
