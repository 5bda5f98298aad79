/*
 * Wraps every request the connector makes to the club's online service. Each public method picks a
 * path and a body and hands them to SendAsync, which serializes the body as JSON, adds the device
 * token as a bearer header when the state reports enrolment, and either returns the reply text or
 * throws an HttpRequestException carrying the status code. Enrolment and check-in write what the
 * service returns into the shared ConnectorState and save it, so later requests pick up the new
 * token and namespace. Package uploads turn the reply into a detached JsonElement and may post a
 * second time on a 409.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace CydaTra.Connector;

/// <summary>
/// Built from the enroll reply by JSON name. System.Text.Json leaves a missing field null by
/// default, even though the type is not nullable.
/// </summary>
internal sealed record EnrollResult(
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("club_name")] string ClubName,
    [property: JsonPropertyName("club_source_namespace")] string ClubSourceNamespace);

/// <summary>
/// Either field may be absent. CheckInAsync acts on the namespace only when it is present and not
/// blank.
/// </summary>
internal sealed record CheckInResult(
    [property: JsonPropertyName("history_from_date")] string? HistoryFromDate,
    [property: JsonPropertyName("club_source_namespace")] string? ClubSourceNamespace);

/// <summary>
/// The club's online service. Every call after enrolment carries the device token, and any
/// non-success reply throws with the reply body as the message.
/// </summary>
internal sealed class CloudClient
{
    /// <summary>
    /// Shared with the rest of the service. It is read on every request for the base URL, token and
    /// version, and written by enrolment and check-in.
    /// </summary>
    private readonly ConnectorState _state;
    private readonly ILogger<CloudClient> _log;
    // Longer than the service holds commands/next open while it waits for a command.
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public CloudClient(ConnectorState state, ILogger<CloudClient> log)
    {
        _state = state;
        _log = log;
    }

    public async Task<EnrollResult> EnrollAsync(string setupCode, CancellationToken ct)
    {
        var result = JsonSerializer.Deserialize<EnrollResult>(
            await SendAsync(HttpMethod.Post, "/api/connector/enroll", new { setup_code = setupCode, version = _state.Version }, ct))!;
        // Storing the token first means that every SendAsync after this one sends it as the bearer
        // header.
        _state.DeviceToken = result.DeviceToken;
        _state.ClubName = result.ClubName;
        _state.ClubSourceNamespace = result.ClubSourceNamespace;
        // Saved before returning, so the token is written out before the caller sees success.
        _state.Save();
        return result;
    }

    /// <summary>
    /// scorerOk is sent as JSON null when it is null.
    /// </summary>
    public async Task<CheckInResult> CheckInAsync(bool? scorerOk, bool syncRequested, CancellationToken ct)
    {
        var result = JsonSerializer.Deserialize<CheckInResult>(await SendAsync(HttpMethod.Post, "/api/connector/checkin",
            new { scorer_ok = scorerOk, sync_requested = syncRequested, version = _state.Version }, ct))!;
        // Teams event keys are built from the namespace, so it is kept as soon as it is known.
        if (!string.IsNullOrWhiteSpace(result.ClubSourceNamespace) && result.ClubSourceNamespace != _state.ClubSourceNamespace)
        {
            _state.ClubSourceNamespace = result.ClubSourceNamespace!;
            _state.Save();
        }
        return result;
    }

    public async Task CheckUpdatesAsync(CancellationToken ct)
    {
        // Sends no request at all when auto update is off.
        if (!_state.AutoUpdateEnabled) return;
        using var doc = JsonDocument.Parse(await SendAsync(HttpMethod.Get,
            "/api/connector/updates?version=" + Uri.EscapeDataString(_state.Version), null, ct));
        var latest = doc.RootElement.TryGetProperty("latest_version", out var v) ? v.GetString() : null;
        // Any difference counts, not only a higher number. For example, a service that answers
        // 1.1.0 to a connector running 1.2.0 still logs "Update available". Nothing is downloaded
        // or installed here.
        if (!string.IsNullOrWhiteSpace(latest) && latest != _state.Version)
            _log.LogInformation("Update available: {Latest} (running {Version})", latest, _state.Version);
    }

    /// <summary>Null when the service's wait ended with no command queued.</summary>
    public async Task<JsonElement?> WaitCommandAsync(CancellationToken ct)
    {
        var text = await SendAsync(HttpMethod.Get, "/api/connector/commands/next", null, ct);
        // An empty or whitespace reply, such as a 204 when the service's wait ended, gives null,
        // because SendAsync treats every 2xx as success.
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var doc = JsonDocument.Parse(text);
        // Clone detaches the element from the JsonDocument, which is disposed when this method
        // returns. Without it the caller would hold an element of a disposed document.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// An empty object is sent as the body, so the request has JSON content even though it carries
    /// no fields.
    /// </summary>
    public Task ProgressAsync(string id, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"/api/connector/commands/{Uri.EscapeDataString(id)}/progress", new { }, ct);

    /// <summary>
    /// The anonymous type gives the JSON names ok, error and result. Because result is declared as
    /// object, it is serialized by its runtime type.
    /// </summary>
    public Task CompleteCommandAsync(string id, bool ok, string? error, object? result, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"/api/connector/commands/{Uri.EscapeDataString(id)}/complete", new { ok, error, result }, ct);

    public Task UploadMembersAsync(MemberUpload upload, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/api/connector/members", upload, ct);

    public Task UploadLadderMetadataAsync(LadderSnapshot snapshot, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/api/connector/ladders", snapshot, ct);

    public Task<Dictionary<string, string>> GetSessionIndexAsync(string from, CancellationToken ct) =>
        GetIndexAsync("/api/connector/sessions/index", from, ct);

    public Task<Dictionary<string, string>> GetTeamsIndexAsync(string from, CancellationToken ct) =>
        GetIndexAsync("/api/connector/teams/index", from, ct);

    public Task<JsonElement> UploadSessionAsync(Dictionary<string, object?> pkg, CancellationToken ct, bool allowChangedRetry) =>
        UploadPackageAsync("/api/connector/sessions", pkg, ct, allowChangedRetry);

    public Task<JsonElement> UploadTeamsEventAsync(Dictionary<string, object?> pkg, CancellationToken ct, bool allowChangedRetry) =>
        UploadPackageAsync("/api/connector/teams", pkg, ct, allowChangedRetry);

    /// <summary>
    /// The from value is escaped into the query string. A reply of JSON null gives an empty
    /// dictionary instead of null.
    /// </summary>
    private async Task<Dictionary<string, string>> GetIndexAsync(string path, string from, CancellationToken ct) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(
            await SendAsync(HttpMethod.Get, path + "?from=" + Uri.EscapeDataString(from), null, ct)) ?? new();

    /// <summary>
    /// The service refuses a stored key with changed content (409); only a caller that allows it
    /// posts once more with allow_changed, so the stored package is replaced.
    /// </summary>
    private async Task<JsonElement> UploadPackageAsync(
        string path, Dictionary<string, object?> pkg, CancellationToken ct, bool allowChangedRetry)
    {
        string text;
        // Only a 409 is caught, and only when the caller allows a retry. Any other failure, or a
        // 409 without that permission, propagates.
        try { text = await SendAsync(HttpMethod.Post, path, pkg, ct); }
        catch (HttpRequestException ex) when (allowChangedRetry && ex.StatusCode == HttpStatusCode.Conflict)
        {
            // The retry's own failure, a second 409 included, propagates unchanged.
            text = await SendAsync(HttpMethod.Post, path + "?allow_changed=true", pkg, ct);
        }
        // Cloned for the same reason as in WaitCommandAsync.
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    private async Task<string> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // TrimEnd keeps a single slash at the join. A base URL ending in "/" followed by
        // "/api/connector/enroll" gives one slash, not two.
        using var req = new HttpRequestMessage(method, _state.CloudBaseUrl.TrimEnd('/') + path);
        // GET calls pass null, so they send no content.
        if (body is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (_state.IsEnrolled)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _state.DeviceToken);
        using var resp = await _http.SendAsync(req, ct);
        // The body is read before the status check, so an error reply's text becomes the exception
        // message.
        var text = await resp.Content.ReadAsStringAsync(ct);
        // The status code travels on the exception, which is how UploadPackageAsync recognises a
        // 409.
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException(text, null, resp.StatusCode);
        return text;
    }
}
