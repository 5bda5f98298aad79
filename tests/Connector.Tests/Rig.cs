/*
 * Builds a private set for each test: a SQLite-backed TDS server and an online-service stub on
 * ports picked at start, and a connector host pointed at them through a ConnectorState in a fresh
 * temp folder. StartAsync starts the two servers first, since their bound addresses go into the
 * state before the host is built, then optionally enrols and starts the IPC server. Tests drive
 * the connector through RunAsync, queue commands and read state through the stub's /stub
 * endpoints, and edit scorer rows directly with Sql. DisposeAsync stops the connector host before
 * the stubs it talks to.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Cloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ScorerSql;

// The IPC server has one fixed port, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydaTra.Connector.Tests;

/// <summary>
/// One connector joined as Program joins it, with its own data folder, scorer database (from
/// scorer.sql) and online service stand-in, each on a free loopback port.
/// </summary>
internal sealed class Rig : IAsyncDisposable
{
    public const string SetupCode = "TEST-CODE";
    private readonly TdsServer _sql;
    private readonly WebApplication _cloud;
    private readonly CancellationTokenSource _stop = new();

    private Rig(string dir, TdsServer sql, WebApplication cloud, ConnectorState state)
    {
        Dir = dir;
        _sql = sql;
        _cloud = cloud;
        State = state;
        // The state already holds the stubs' addresses here, so the host is built against them.
        Host = Program.Build([], state);
        Cloud = new HttpClient { BaseAddress = new Uri(cloud.Urls.First()) };
    }

    public string Dir { get; }
    public string DbPath => Path.Combine(Dir, "scorer.db");
    public ConnectorState State { get; }
    public IHost Host { get; }
    public HttpClient Cloud { get; }
    public static HttpClient Ipc { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:8787") };

    public static async Task<Rig> StartAsync(bool enrol = true, bool ipc = false)
    {
        var dir = Directory.CreateTempSubdirectory("cydatra-").FullName;
        // The temp folder is new, so no scorer.db exists yet and StartAsync seeds it from
        // scorer.sql; port 0 lets the system pick a free port.
        var sql = new TdsServer(Path.Combine(dir, "scorer.db"));
        var port = await sql.StartAsync(0);
        var cloud = CloudStub.Build(["--urls", "http://127.0.0.1:0", "--setup-code", SetupCode, "--wait-seconds", "1"]);
        await cloud.StartAsync();
        var state = new ConnectorState(Path.Combine(dir, "data"))
        {
            SqlServer = $"127.0.0.1,{port}",
            SqlDatabase = "Scorer",
            SqlUsername = "sa",
            SqlPassword = "secret",
            CloudBaseUrl = cloud.Urls.First()
        };
        var rig = new Rig(dir, sql, cloud, state);
        if (enrol) await rig.Get<CloudClient>().EnrollAsync(SetupCode, default);
        // Not awaited: the IPC server keeps running until _stop is cancelled in DisposeAsync.
        if (ipc) _ = rig.Get<LocalIpcServer>().StartAsync(rig._stop.Token);
        return rig;
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>Runs one command as the worker does and gives its result as JSON.</summary>
    public async Task<JsonElement> RunAsync(string type, object? payload = null) =>
        JsonSerializer.SerializeToElement(
            await Get<ConnectorWorker>().HandleCommandAsync(type, JsonSerializer.SerializeToElement(payload), default));

    public async Task<JsonElement> CloudStateAsync() => await Cloud.GetFromJsonAsync<JsonElement>("/stub/state");

    public async Task<string> QueueAsync(string type, object? payload = null)
    {
        var reply = await Cloud.PostAsJsonAsync("/stub/commands", new { command_type = type, payload });
        return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>Changes the scorer's rows, as the club would between two syncs.</summary>
    public void Sql(string sql)
    {
        // Pooling is off so that this connection leaves the database file free once it is
        // disposed.
        using var conn = new SqliteConnection($"Data Source={DbPath};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> IpcAsync(string path, object? body = null, string? token = null)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body is not null) req.Content = JsonContent.Create(body);
        req.Headers.Add("X-IPC-Token", token ?? new ConnectorState(State.DataDir).IpcToken);
        using var resp = await Ipc.SendAsync(req);
        return (resp.StatusCode, await resp.Content.ReadFromJsonAsync<JsonElement>());
    }

    public static async Task<JsonElement> WaitForAsync(Func<Task<JsonElement?>> probe)
    {
        // At most 100 probes 200 ms apart, so about 20 seconds plus the probes' own time before
        // giving up.
        for (var i = 0; i < 100; i++)
        {
            if (await probe() is { } found) return found;
            await Task.Delay(200);
        }
        throw new TimeoutException("condition not reached");
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        Host.Dispose();
        await _cloud.DisposeAsync();
        await _sql.DisposeAsync();
        Cloud.Dispose();
        // Drops any pooled SQLite connections so that nothing keeps the scorer.db file open after
        // teardown.
        SqliteConnection.ClearAllPools();
    }
}
