/*
 * Tests the connector service through its local IPC endpoints and its worker loop, with the online
 * service played by the Rig. Some tests start the real host and poll until it answers; others use
 * an IPC-enabled Rig and call endpoints directly. Many assertions read a new ConnectorState from
 * the data directory, which checks what was saved to disk and not only what is held in memory.
 */
using System.Net;
using System.Text.Json;

namespace CydaTra.Connector.Tests;

/// <summary>The service's jobs as the tray and the online service reach them (jobs 1 to 7).</summary>
public sealed class ServiceJobTests
{
    [Fact]
    public async Task Start_runs_worker_and_ipc_writes_log_and_saves_version_and_fresh_token()
    {
        await using var rig = await Rig.StartAsync(enrol: false);
        await rig.Host.StartAsync();
        // Connection errors count as not ready, so the poll keeps retrying until the IPC listener
        // is up.
        var status = await Rig.WaitForAsync(async () =>
        {
            try { return (await rig.IpcAsync("/status")).Body; }
            catch (HttpRequestException) { return null; }
        });

        Assert.Equal("1.0.0", status.GetProperty("version").GetString());
        Assert.Single(Directory.GetFiles(rig.State.DataDir, "connector-*.log"));
        // A new state object reads the saved files, which proves that version and token were
        // written to disk at start.
        var saved = new ConnectorState(rig.State.DataDir);
        Assert.Equal("1.0.0", saved.Version);
        Assert.Equal(64, saved.IpcToken.Length);
        // The same endpoint returns 401 when given a wrong token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await rig.IpcAsync("/status", token: "wrong")).Status);
        await rig.Host.StopAsync();
    }

    [Fact]
    public async Task Status_answers_enrolment_club_version_last_sync_and_last_error()
    {
        await using var rig = await Rig.StartAsync(ipc: true);
        // The values are set straight on the in-memory state, and /status must report them as they
        // are.
        rig.State.LastSync = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
        rig.State.LastError = "SQL unreachable";

        var (code, status) = await rig.IpcAsync("/status");

        Assert.Equal(HttpStatusCode.OK, code);
        Assert.True(status.GetProperty("enrolled").GetBoolean());
        Assert.Equal("Demo Bridge Club", status.GetProperty("club").GetString());
        Assert.Equal(rig.State.LastSync, status.GetProperty("last_sync").GetDateTimeOffset());
        Assert.Equal("SQL unreachable", status.GetProperty("last_error").GetString());
    }

    [Fact]
    public async Task Enroll_saves_token_club_and_namespace_and_refuses_a_wrong_code()
    {
        await using var rig = await Rig.StartAsync(enrol: false, ipc: true);

        var (wrongCode, wrong) = await rig.IpcAsync("/enroll", new { setup_code = "NOPE" });
        // A wrong code gives a non-OK answer with an error message and leaves nothing enrolled on
        // disk.
        Assert.False(wrongCode == HttpStatusCode.OK);
        Assert.Contains("invalid setup code", wrong.GetProperty("error").GetString());
        Assert.False(new ConnectorState(rig.State.DataDir).IsEnrolled);

        var (code, _) = await rig.IpcAsync("/enroll", new { setup_code = Rig.SetupCode });
        Assert.Equal(HttpStatusCode.OK, code);
        var saved = new ConnectorState(rig.State.DataDir);
        Assert.True(saved.IsEnrolled);
        Assert.Equal("Demo Bridge Club", saved.ClubName);
        // After a valid code the token, club name and a namespace beginning with "club-" are
        // saved.
        Assert.StartsWith("club-", saved.ClubSourceNamespace);
    }

    [Fact]
    public async Task Config_changes_only_the_fields_sent_and_an_empty_password_keeps_the_saved_one()
    {
        await using var rig = await Rig.StartAsync(enrol: false, ipc: true);

        await rig.IpcAsync("/config", new
        {
            sql_server = "127.0.0.1,1", sql_database = "Club", sql_username = "scorer", sql_password = "",
            cloud_base_url = "http://127.0.0.1:9", auto_update_enabled = true
        });
        // The second post sends only the auto-update flag, so every other field must keep its
        // value from the first post.
        await rig.IpcAsync("/config", new { auto_update_enabled = false });

        var saved = new ConnectorState(rig.State.DataDir);
        // "secret" is the password that was set before the first post; the empty sql_password sent
        // there did not overwrite it.
        Assert.Equal(("127.0.0.1,1", "Club", "scorer", "secret", "http://127.0.0.1:9", false),
            (saved.SqlServer, saved.SqlDatabase, saved.SqlUsername, saved.SqlPassword, saved.CloudBaseUrl, saved.AutoUpdateEnabled));
    }

    [Fact]
    public async Task Test_sql_opens_the_scorer_database_or_answers_the_error()
    {
        await using var rig = await Rig.StartAsync(ipc: true);

        var (code, ok) = await rig.IpcAsync("/test-sql", new { });
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.True((await rig.RunAsync("TestSourceConnection")).GetProperty("ok").GetBoolean());

        // This port is not expected to have a database behind it, so the same call must fail with
        // 500 and return a non-empty error.
        rig.State.SqlServer = "127.0.0.1,1";
        var (failCode, failure) = await rig.IpcAsync("/test-sql", new { });
        Assert.Equal(HttpStatusCode.InternalServerError, failCode);
        Assert.False(string.IsNullOrEmpty(failure.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task Sync_now_checks_in_and_runs_the_queued_commands()
    {
        await using var rig = await Rig.StartAsync(ipc: true);
        await rig.QueueAsync("SyncMembers");

        // The /sync reply is the result of the queued SyncMembers command, which is why it has
        // SchemaVersion.
        var (code, result) = await rig.IpcAsync("/sync", new { });

        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Equal("members-v1", result.GetProperty("SchemaVersion").GetString());
        var cloud = await rig.CloudStateAsync();
        Assert.True(cloud.GetProperty("last_checkin").GetProperty("body").GetProperty("sync_requested").GetBoolean());
        Assert.Equal("completed", cloud.GetProperty("commands")[0].GetProperty("status").GetString());
        Assert.NotNull(new ConnectorState(rig.State.DataDir).LastSync);
    }

    [Fact]
    public async Task Worker_loop_completes_a_known_command_ok_and_an_unknown_one_as_failed()
    {
        await using var rig = await Rig.StartAsync();
        await rig.QueueAsync("UploadDiagnostics");
        await rig.QueueAsync("Reboot");
        await rig.Host.StartAsync();

        // Polls the cloud until both queued commands are marked completed; a failed command also
        // ends as completed.
        var commands = await Rig.WaitForAsync(async () =>
        {
            var all = (await rig.CloudStateAsync()).GetProperty("commands");
            return all.EnumerateArray().All(c => c.GetProperty("status").GetString() == "completed") ? all : null;
        });
        await rig.Host.StopAsync();

        Assert.True(commands[0].GetProperty("ok").GetBoolean());
        Assert.False(commands[1].GetProperty("ok").GetBoolean());
        Assert.Equal("unknown command Reboot", commands[1].GetProperty("error").GetString());
        // The failure text is also saved as the connector's last error.
        Assert.Equal("unknown command Reboot", new ConnectorState(rig.State.DataDir).LastError);
    }
}
