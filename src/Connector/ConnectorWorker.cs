/*
 * Runs a hosted background loop that, once enrolled, tests the local scorer database, checks in
 * with the cloud service and then takes at most one pending command per pass. Each command is
 * dispatched by its type string to readers that build member, ladder-metadata, session or
 * Teams-event data, and the result is uploaded through the cloud client. Session and Teams syncs
 * compare each built package's content_hash with the cloud's stored index, skip unchanged items
 * and cap uploads per command. The history floor returned by check-in is kept in one field that
 * every sync path reads. Each command's outcome is saved to the persisted state and reported back
 * to the cloud.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CydaTra.Connector;

internal sealed class ConnectorWorker : BackgroundService
{
    private readonly ConnectorState _state;
    private readonly CloudClient _cloud;
    private readonly ScorerReader _scorer;
    private readonly ScorerTeamsReader _teams;
    private readonly ScorerLadderReader _ladders;
    private readonly LocalIpcServer _ipc;
    private readonly ILogger<ConnectorWorker> _log;
    /// <summary>
    /// Holds the latest non-blank HistoryFromDate from a check-in. It stays empty until one
    /// arrives, so ResolveHistoryFrom falls back to one year back.
    /// </summary>
    private string _historyFromDate = "";

    public ConnectorWorker(
        ConnectorState state,
        CloudClient cloud,
        ScorerReader scorer,
        ScorerTeamsReader teams,
        ScorerLadderReader ladders,
        LocalIpcServer ipc,
        ILogger<ConnectorWorker> log)
    {
        _state = state;
        _cloud = cloud;
        _scorer = scorer;
        _teams = teams;
        _ladders = ladders;
        _ipc = ipc;
        _log = log;
    }

    /// <summary>
    /// Each pass does one check-in, one update check and at most one command. The IPC server is
    /// started once, before the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("Connector worker started (enrolled={Enrolled}, version={Version})", _state.IsEnrolled, _state.Version);
        _ipc.StartAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (!_state.IsEnrolled)
                {
                    // An unenrolled connector only re-polls every 15 seconds. The delay throws on
                    // shutdown, and the filtered catch below swallows that.
                    await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
                    continue;
                }

                // Scorer health is reported as true or false. Any exception from the test counts
                // as unreachable instead of aborting the check-in.
                bool? scorerOk = null;
                try { scorerOk = await _scorer.TestConnectionAsync(stoppingToken); }
                catch { scorerOk = false; }
                // Passes false as the second argument, whereas RequestServerSyncAsync passes true.
                var check = await _cloud.CheckInAsync(scorerOk, false, stoppingToken);
                if (!string.IsNullOrWhiteSpace(check.HistoryFromDate))
                    _historyFromDate = check.HistoryFromDate!;
                await _cloud.CheckUpdatesAsync(stoppingToken);

                // A null result means no command is waiting, and the pass ends without touching
                // state.
                var cmd = await _cloud.WaitCommandAsync(stoppingToken);
                if (cmd is not null)
                {
                    // A missing id or command_type property makes GetProperty throw. That
                    // exception lands in the outer catch, which logs it and waits 30 seconds.
                    string id = cmd.Value.GetProperty("id").GetString()!;
                    string type = cmd.Value.GetProperty("command_type").GetString() ?? "";
                    // payload stays default (ValueKind Undefined) when absent. Handlers check for
                    // an Object before reading it, so their defaults apply.
                    JsonElement payload = default;
                    if (cmd.Value.TryGetProperty("payload", out var p)) payload = p;
                    // The command is marked as in progress before its handler runs.
                    await _cloud.ProgressAsync(id, stoppingToken);
                    try
                    {
                        var result = await HandleCommandAsync(type, payload, stoppingToken);
                        await _cloud.CompleteCommandAsync(id, true, null, result, stoppingToken);
                        // LastSync advances only on success, and LastError is cleared so state
                        // reflects the latest command.
                        _state.LastSync = DateTimeOffset.UtcNow;
                        _state.LastError = null;
                        _state.Save();
                    }
                    catch (Exception ex)
                    {
                        // A failed command is saved to state and reported as failed. The loop then
                        // carries on without the 30-second backoff.
                        _state.LastError = ex.Message;
                        _state.Save();
                        await _cloud.CompleteCommandAsync(id, false, ex.Message, null, stoppingToken);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Any other error, such as a failed check-in, is logged and saved, then backed off
                // for 30 seconds. If shutdown cancels that delay, the exception leaves
                // ExecuteAsync.
                _log.LogError(ex, "connector loop");
                _state.LastError = ex.Message;
                _state.Save();
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }
    }

    /// <summary>
    /// Maps a command_type string to its handler and returns an anonymous result object, which
    /// callers pass to CompleteCommandAsync. Unknown types throw, and callers turn that into a
    /// failed completion. SyncLatestSessions and SyncSessions share one handler, which takes its
    /// mode from the payload.
    /// </summary>
    public async Task<object?> HandleCommandAsync(string type, JsonElement payload, CancellationToken ct)
    {
        switch (type)
        {
            case "TestSourceConnection":
                // A false result becomes an exception so the command completes as failed.
                if (!await _scorer.TestConnectionAsync(ct)) throw new InvalidOperationException("SQL unreachable");
                return new { ok = true };
            case "SyncMembers":
                var members = await _scorer.ReadMembersAsync(ct);
                await _cloud.UploadMembersAsync(members, ct);
                return new { members.MemberCount, members.SchemaVersion };
            case "SyncLadderMetadata":
                var metadata = await _ladders.ReadCompleteSnapshotAsync(ct);
                await _cloud.UploadLadderMetadataAsync(metadata, ct);
                return new { ladders = metadata.Ladders.Count, calendars = metadata.Calendars.Count, metadata.ContentHash, metadata.Generation };
            case "SyncLatestSessions":
            case "SyncSessions":
                return await SyncSessionsAsync(payload, ct);
            case "ResyncSession":
                return await ResyncSessionAsync(payload, ct);
            case "SyncTeamsEvents":
                return await SyncTeamsEventsAsync(payload, ct);
            case "ResyncTeamsEvent":
                return await ResyncTeamsEventAsync(payload, ct);
            case "UploadDiagnostics":
                return new { ok = true };
            default:
                throw new InvalidOperationException("unknown command " + type);
        }
    }

    /// <summary>
    /// On-demand variant of one loop pass. It checks in with true, then runs up to five queued
    /// commands in a row and stops early when none is waiting. Unlike the loop, it reports a
    /// failing command and then rethrows to the caller. It returns the last command's result, or a
    /// requested/idle marker when no command ran.
    /// </summary>
    public async Task<object?> RequestServerSyncAsync(CancellationToken ct)
    {
        bool? scorerOk = null;
        try { scorerOk = await _scorer.TestConnectionAsync(ct); }
        catch { scorerOk = false; }
        var check = await _cloud.CheckInAsync(scorerOk, true, ct);
        if (!string.IsNullOrWhiteSpace(check.HistoryFromDate))
            _historyFromDate = check.HistoryFromDate!;
        object? last = null;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            var cmd = await _cloud.WaitCommandAsync(ct);
            if (cmd is null) break;
            string id = cmd.Value.GetProperty("id").GetString()!;
            string type = cmd.Value.GetProperty("command_type").GetString() ?? "";
            JsonElement payload = default;
            if (cmd.Value.TryGetProperty("payload", out var p)) payload = p;
            await _cloud.ProgressAsync(id, ct);
            try
            {
                last = await HandleCommandAsync(type, payload, ct);
                await _cloud.CompleteCommandAsync(id, true, null, last, ct);
                _state.LastSync = DateTimeOffset.UtcNow;
                _state.LastError = null;
                _state.Save();
            }
            catch (Exception ex)
            {
                _state.LastError = ex.Message;
                _state.Save();
                await _cloud.CompleteCommandAsync(id, false, ex.Message, null, ct);
                throw;
            }
        }
        return last ?? new { requested = true, idle = true };
    }

    /// <summary>
    /// Reads mode, limit and lookback_days from an object payload. The defaults (incremental, 50,
    /// 14) stay when a property is missing, when mode is null or empty, or when a number doesn't
    /// fit an Int32. A mode of "backfill" in any letter case selects backfill, and anything else
    /// selects incremental.
    /// </summary>
    private async Task<object> SyncSessionsAsync(JsonElement payload, CancellationToken ct)
    {
        string mode = "incremental";
        int limit = 50;
        int lookbackDays = 14;
        if (payload.ValueKind == JsonValueKind.Object)
        {
            if (payload.TryGetProperty("mode", out var m) && m.GetString() is { Length: > 0 } ms) mode = ms;
            if (payload.TryGetProperty("limit", out var l) && l.TryGetInt32(out var li)) limit = li;
            if (payload.TryGetProperty("lookback_days", out var ld) && ld.TryGetInt32(out var ldv)) lookbackDays = ldv;
        }

        if (string.Equals(mode, "backfill", StringComparison.OrdinalIgnoreCase))
            return await RunBackfillAsync(limit, lookbackDays, ct);

        return await RunIncrementalAsync(lookbackDays, limit, ct);
    }

    /// <summary>
    /// Walks every session from the history floor and uploads at most limit changed sessions per
    /// command. Once the limit is hit, changed sessions on or after the waterline are passed over,
    /// and older ones are only counted. complete is therefore true only when no changed session
    /// older than the waterline is left. Example: limit 50, 60 changed sessions, 4 of them older
    /// than the waterline and after the fiftieth upload, gives pendingOlderThanWaterline 4 and
    /// complete false.
    /// </summary>
    private async Task<object> RunBackfillAsync(int limit, int lookbackDays, CancellationToken ct)
    {
        // Backfill's start ignores lookbackDays; lookbackDays only sets the waterline.
        var from = ResolveHistoryFrom();
        // One call returns the stored hashes for every session at/after the floor.
        var index = await _cloud.GetSessionIndexAsync(from.ToString("yyyy-MM-dd"), ct);
        // Listed oldest first, so the oldest changed sessions take the upload slots.
        var all = await _scorer.ListSessionsFromAsync(from, ascending: true, ct);

        int uploaded = 0, skipped = 0, remainingBeforeWaterline = 0;
        // Math.Abs makes lookback_days 14 and -14 both mean 14 days before today's UTC date.
        var waterline = DateTime.UtcNow.Date.AddDays(-Math.Abs(lookbackDays));

        foreach (var s in all)
        {
            string key = _scorer.ExternalKeyFor(s);
            // Every listed session is built even after the limit, because its hash decides whether
            // it counts as skipped or pending.
            var pkg = await _scorer.BuildPackageAsync(s, ct);
            string hash = Convert.ToString(pkg["content_hash"]) ?? "";
            // A matching stored hash means this session is already loaded.
            if (index.TryGetValue(key, out var existingHash) && existingHash == hash) { skipped++; continue; }

            var sessionDate = s.Date?.Date;
            if (uploaded >= limit)
            {
                // A session without a date counts as older than the waterline and adds to the
                // pending count.
                if (sessionDate.HasValue && sessionDate.Value >= waterline) continue;
                remainingBeforeWaterline++;
                continue;
            }

            var resp = await _cloud.UploadSessionAsync(pkg, ct, allowChangedRetry: false);
            // The hash is remembered locally and written into index, so a repeated key later in
            // the same listing is skipped.
            _state.RememberHash(key, hash);
            index[key] = hash;
            uploaded++;
            _log.LogInformation("Backfill uploaded {Key}: {Resp}", key, resp);
        }

        return new { mode = "backfill", uploaded, skipped, pendingOlderThanWaterline = remainingBeforeWaterline, complete = remainingBeforeWaterline == 0 };
    }

    /// <summary>
    /// Scans from the later of the history floor and the lookback start, newest first, and stops
    /// after limit uploads. Example: with a floor a year back and lookbackDays 14, only the last 14
    /// days are read. complete is always false because this mode never scans the whole history.
    /// </summary>
    private async Task<object> RunIncrementalAsync(int lookbackDays, int limit, CancellationToken ct)
    {
        var historyFrom = ResolveHistoryFrom();
        var lookbackFrom = DateTime.UtcNow.Date.AddDays(-Math.Abs(lookbackDays));
        var from = lookbackFrom > historyFrom ? lookbackFrom : historyFrom;

        var index = await _cloud.GetSessionIndexAsync(from.ToString("yyyy-MM-dd"), ct);
        var all = await _scorer.ListSessionsFromAsync(from, ascending: false, ct);
        int uploaded = 0, skipped = 0;
        foreach (var s in all)
        {
            if (uploaded >= limit) break;
            string key = _scorer.ExternalKeyFor(s);
            var pkg = await _scorer.BuildPackageAsync(s, ct);
            string hash = Convert.ToString(pkg["content_hash"]) ?? "";
            if (index.TryGetValue(key, out var existing) && existing == hash) { skipped++; continue; }

            var resp = await _cloud.UploadSessionAsync(pkg, ct, allowChangedRetry: false);
            _state.RememberHash(key, hash);
            uploaded++;
            _log.LogInformation("Incremental uploaded {Key}: {Resp}", key, resp);
        }

        return new { mode = "incremental", uploaded, skipped, complete = false };
    }

    /// <summary>
    /// Rebuilds and uploads one session named by external_event_key without checking any stored
    /// hash. A missing, blank or unparseable key throws and fails the command. allowChangedRetry is
    /// true here and false in the batch paths.
    /// </summary>
    private async Task<object> ResyncSessionAsync(JsonElement payload, CancellationToken ct)
    {
        string key = "";
        if (payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("external_event_key", out var kv)) key = kv.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("external_event_key required");

        var s = _scorer.TryParseExternalKey(key) ?? throw new InvalidOperationException("invalid external_event_key");
        var pkg = await _scorer.BuildPackageAsync(s, ct);
        string hash = Convert.ToString(pkg["content_hash"]) ?? "";
        var resp = await _cloud.UploadSessionAsync(pkg, ct, allowChangedRetry: true);
        _state.RememberHash(key, hash);
        return new { mode = "resync", external_event_key = key, uploaded = 1, response = resp };
    }

    /// <summary>
    /// Uses the same payload rules and defaults as SyncSessionsAsync, dispatching to the Teams
    /// backfill or incremental runner.
    /// </summary>
    private async Task<object> SyncTeamsEventsAsync(JsonElement payload, CancellationToken ct)
    {
        string mode = "incremental";
        int limit = 50;
        int lookbackDays = 14;
        if (payload.ValueKind == JsonValueKind.Object)
        {
            if (payload.TryGetProperty("mode", out var m) && m.GetString() is { Length: > 0 } ms) mode = ms;
            if (payload.TryGetProperty("limit", out var l) && l.TryGetInt32(out var li)) limit = li;
            if (payload.TryGetProperty("lookback_days", out var ld) && ld.TryGetInt32(out var ldv)) lookbackDays = ldv;
        }

        return string.Equals(mode, "backfill", StringComparison.OrdinalIgnoreCase)
            ? await RunTeamsBackfillAsync(limit, lookbackDays, ct)
            : await RunTeamsIncrementalAsync(lookbackDays, limit, ct);
    }

    /// <summary>
    /// Teams counterpart of RunBackfillAsync. An InvalidOperationException while building a package
    /// is collected in failures and the event is skipped. Failed events count toward neither limit
    /// nor pending. Any other exception type still fails the whole command.
    /// </summary>
    private async Task<object> RunTeamsBackfillAsync(int limit, int lookbackDays, CancellationToken ct)
    {
        var from = ResolveHistoryFrom();
        // One call returns the stored hashes for every Teams event at/after the floor.
        var index = await _cloud.GetTeamsIndexAsync(from.ToString("yyyy-MM-dd"), ct);
        var all = await _teams.ListEventsFromAsync(from, ascending: true, ct);
        var waterline = DateTime.UtcNow.Date.AddDays(-Math.Abs(lookbackDays));
        int uploaded = 0, skipped = 0, remainingBeforeWaterline = 0;
        var failures = new List<object>();

        foreach (var source in all)
        {
            string key = _teams.ExternalKeyFor(source);
            Dictionary<string, object?> pkg;
            try { pkg = await _teams.BuildPackageAsync(source, ct); }
            catch (InvalidOperationException ex)
            {
                // An event that fails to build is recorded and skipped instead of failing the batch.
                failures.Add(new { event_id = source.EventId, external_event_key = key, error = ex.Message });
                _log.LogWarning(ex, "Teams backfill skipped EventID {EventID} ({Key})", source.EventId, key);
                continue;
            }
            string hash = Convert.ToString(pkg["content_hash"]) ?? "";
            if (index.TryGetValue(key, out var existingHash) && existingHash == hash) { skipped++; continue; }

            // The limit counts only uploads; skipped and failed events never end the scan.
            if (uploaded >= limit)
            {
                var eventDate = source.Date?.Date;
                if (eventDate.HasValue && eventDate.Value >= waterline) continue;
                remainingBeforeWaterline++;
                continue;
            }

            var resp = await _cloud.UploadTeamsEventAsync(pkg, ct, allowChangedRetry: false);
            _state.RememberHash(key, hash);
            index[key] = hash;
            uploaded++;
            _log.LogInformation("Teams backfill uploaded {Key}: {Response}", key, resp);
        }

        return new {
            mode = "backfill", uploaded, skipped, failed = failures.Count, failures,
            pendingOlderThanWaterline = remainingBeforeWaterline, complete = remainingBeforeWaterline == 0
        };
    }

    /// <summary>
    /// Teams counterpart of RunIncrementalAsync, with the same per-event build-failure handling as
    /// the Teams backfill.
    /// </summary>
    private async Task<object> RunTeamsIncrementalAsync(int lookbackDays, int limit, CancellationToken ct)
    {
        var historyFrom = ResolveHistoryFrom();
        var lookbackFrom = DateTime.UtcNow.Date.AddDays(-Math.Abs(lookbackDays));
        var from = lookbackFrom > historyFrom ? lookbackFrom : historyFrom;

        var index = await _cloud.GetTeamsIndexAsync(from.ToString("yyyy-MM-dd"), ct);
        var all = await _teams.ListEventsFromAsync(from, ascending: false, ct);
        int uploaded = 0, skipped = 0;
        var failures = new List<object>();
        foreach (var source in all)
        {
            if (uploaded >= limit) break;
            string key = _teams.ExternalKeyFor(source);
            Dictionary<string, object?> pkg;
            try { pkg = await _teams.BuildPackageAsync(source, ct); }
            catch (InvalidOperationException ex)
            {
                // An event that fails to build is recorded and skipped instead of failing the batch.
                failures.Add(new { event_id = source.EventId, external_event_key = key, error = ex.Message });
                _log.LogWarning(ex, "Teams incremental sync skipped EventID {EventID} ({Key})", source.EventId, key);
                continue;
            }
            string hash = Convert.ToString(pkg["content_hash"]) ?? "";
            // Writing the hash into index below lets a repeated key in this listing be skipped.
            if (index.TryGetValue(key, out var existing) && existing == hash) { skipped++; continue; }

            var resp = await _cloud.UploadTeamsEventAsync(pkg, ct, allowChangedRetry: false);
            _state.RememberHash(key, hash);
            index[key] = hash;
            uploaded++;
            _log.LogInformation("Teams incremental uploaded {Key}: {Response}", key, resp);
        }

        return new {
            mode = "incremental", uploaded, skipped, failed = failures.Count,
            failures, complete = false
        };
    }

    /// <summary>
    /// Same flow as ResyncSessionAsync for one Teams event. Build failures are not caught here, so
    /// they fail the command.
    /// </summary>
    private async Task<object> ResyncTeamsEventAsync(JsonElement payload, CancellationToken ct)
    {
        string key = "";
        if (payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("external_event_key", out var keyValue)) key = keyValue.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("external_event_key required");

        var source = _teams.TryParseExternalKey(key) ?? throw new InvalidOperationException("invalid teams external_event_key");
        var pkg = await _teams.BuildPackageAsync(source, ct);
        string hash = Convert.ToString(pkg["content_hash"]) ?? "";
        var resp = await _cloud.UploadTeamsEventAsync(pkg, ct, allowChangedRetry: true);
        _state.RememberHash(key, hash);
        return new { mode = "resync", external_event_key = key, uploaded = 1, response = resp };
    }

    /// <summary>
    /// Returns the date part of the last check-in floor when it parses under the current culture's
    /// rules.
    /// </summary>
    private DateTime ResolveHistoryFrom()
    {
        if (DateTime.TryParse(_historyFromDate, out var d))
            return d.Date;
        // Fallback before the first check-in returns a floor: 12 months back.
        return DateTime.UtcNow.Date.AddYears(-1);
    }
}
