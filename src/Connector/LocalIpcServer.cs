/*
 * Serves the tray's requests on a fixed loopback port. StartAsync accepts requests in a loop and
 * passes each one to HandleAsync without awaiting it, so requests can overlap. HandleAsync
 * compares the X-IPC-Token header with the state and routes on method and path, then writes a JSON
 * reply with status 200, 401, 404 or 500. Enrolment goes through CloudClient, settings are written
 * into ConnectorState and saved, and /sync is passed on to ConnectorWorker.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CydaTra.Connector;

/// <summary>
/// The tray's way in: JSON over HTTP on the loopback address only. Each request must carry the
/// token that this start of the service wrote into the state file.
/// </summary>
internal sealed class LocalIpcServer
{
    /// <summary>
    /// A fixed port. If another program already holds it, Start throws and the handler below logs
    /// the error.
    /// </summary>
    private const string Prefix = "http://127.0.0.1:8787/";
    private readonly ConnectorState _state;
    private readonly CloudClient _cloud;
    private readonly ScorerReader _scorer;
    // The worker takes this server in its constructor, so it is looked up when /sync is asked for.
    private readonly IServiceProvider _services;
    private readonly ILogger<LocalIpcServer> _log;

    public LocalIpcServer(
        ConnectorState state, CloudClient cloud, ScorerReader scorer, IServiceProvider services, ILogger<LocalIpcServer> log)
    {
        _state = state;
        _cloud = cloud;
        _scorer = scorer;
        _services = services;
        _log = log;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(Prefix);
        try { listener.Start(); }
        catch (HttpListenerException ex)
        {
            _log.LogError(ex, "IPC server could not listen on {Prefix}", Prefix);
            // Returns normally instead of throwing, so the listener is simply absent and nothing
            // is raised to the caller.
            return;
        }
        _log.LogInformation("IPC server listening on {Prefix}", Prefix);
        // Stopping the listener on cancellation makes the pending GetContextAsync throw, and the
        // filter below turns that into a loop exit.
        using var stop = ct.Register(listener.Stop);
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch when (ct.IsCancellationRequested) { break; }
            // Left unawaited so that a slow request such as /sync does not hold up the next
            // accept. Failures during routing are caught inside HandleAsync.
            _ = HandleAsync(context, ct);
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        int status = 200;
        object? body;
        try
        {
            var request = context.Request;
            // An empty state token rejects every request. A missing header compares as null and is
            // rejected as well.
            if (string.IsNullOrEmpty(_state.IpcToken) || request.Headers["X-IPC-Token"] != _state.IpcToken)
            {
                status = 401;
                body = new { error = "invalid IPC token" };
            }
            else
            {
                // A request without a body is parsed as an empty object, so the handlers can call
                // TryGetProperty either way.
                using var doc = request.HasEntityBody
                    ? await JsonDocument.ParseAsync(request.InputStream, cancellationToken: ct)
                    : JsonDocument.Parse("{}");
                // The key includes the method, so a GET to /sync reaches the default arm, which
                // gives null and becomes the 404 below.
                body = (request.HttpMethod, request.Url!.AbsolutePath) switch
                {
                    ("GET", "/status") => new
                    {
                        enrolled = _state.IsEnrolled,
                        club = _state.ClubName,
                        version = _state.Version,
                        last_sync = _state.LastSync,
                        last_error = _state.LastError
                    },
                    ("POST", "/enroll") => await EnrollAsync(doc.RootElement, ct),
                    ("POST", "/config") => Configure(doc.RootElement),
                    ("POST", "/test-sql") => new { ok = await _scorer.TestConnectionAsync(ct) },
                    ("POST", "/sync") => await _services.GetRequiredService<ConnectorWorker>().RequestServerSyncAsync(ct),
                    _ => null
                };
                if (body is null)
                {
                    status = 404;
                    body = new { error = "not found" };
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 whose error field is the exception message. This
            // includes a blank setup_code, a SQL failure and a cloud reply other than 2xx.
            _log.LogWarning(ex, "IPC request failed");
            status = 500;
            body = new { error = ex.Message };
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, ct);
        context.Response.Close();
    }

    private async Task<object> EnrollAsync(JsonElement json, CancellationToken ct)
    {
        var code = json.TryGetProperty("setup_code", out var c) ? c.GetString() : null;
        // A missing, non-string or blank setup_code fails here, before the service is called.
        if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("setup_code required");
        var result = await _cloud.EnrollAsync(code, ct);
        return new { enrolled = true, club = result.ClubName, club_source_namespace = result.ClubSourceNamespace };
    }

    /// <summary>
    /// Only the fields present change. An empty password keeps the saved one, since the dialog never
    /// shows it.
    /// </summary>
    private object Configure(JsonElement json)
    {
        // Gives null both for a missing field and for a non-string one. For example, "sql_server":
        // null or "sql_server": 5 leaves the server unchanged, while "sql_server": "" sets it
        // empty.
        string? Text(string name) =>
            json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        if (Text("sql_server") is { } server) _state.SqlServer = server;
        if (Text("sql_database") is { } database) _state.SqlDatabase = database;
        if (Text("sql_username") is { } username) _state.SqlUsername = username;
        if (Text("sql_password") is { Length: > 0 } password) _state.SqlPassword = password;
        if (Text("cloud_base_url") is { } url) _state.CloudBaseUrl = url;
        // Only a JSON true or false is applied. The string "true" is ignored.
        if (json.TryGetProperty("auto_update_enabled", out var auto) && auto.ValueKind is JsonValueKind.True or JsonValueKind.False)
            _state.AutoUpdateEnabled = auto.GetBoolean();
        // Saved even when no field was present.
        _state.Save();
        return new { ok = true };
    }
}
