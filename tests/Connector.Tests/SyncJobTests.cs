/*
 * Runs each command of the online service through the Rig against the seeded Scorer database, then
 * checks both the command's result and what the fake cloud stored. Several tests run two commands
 * in a row on one Rig, so the second sees what the first uploaded. Keys of stored sessions and
 * teams events come from the cloud state, and resyncs use those keys.
 */
namespace CydaTra.Connector.Tests;

/// <summary>
/// The online service's commands (jobs 8 to 13) against the seed in stubs/ScorerSql/scorer.sql:
/// a Mitchell 3 days back, a Howell 40 days back, teams event 21 that builds and 22 with a bye.
/// </summary>
public sealed class SyncJobTests
{
    [Fact]
    public async Task SyncMembers_uploads_members_and_membership_types()
    {
        await using var rig = await Rig.StartAsync();

        var result = await rig.RunAsync("SyncMembers");

        // The seed has eight members, and the first uploaded member is Ann Baker.
        Assert.Equal(8, result.GetProperty("MemberCount").GetInt32());
        var upload = (await rig.CloudStateAsync()).GetProperty("members_upload");
        Assert.Equal("Ann Baker", upload.GetProperty("members")[0].GetProperty("display_name").GetString());
        Assert.Equal(3, upload.GetProperty("membership_types").GetArrayLength());
    }

    [Fact]
    public async Task SyncLadderMetadata_uploads_ladders_memberships_and_the_calendars_they_name()
    {
        await using var rig = await Rig.StartAsync();
        // A third ladder with no memberships must still be uploaded, with an empty membership
        // list.
        rig.Sql("INSERT INTO Ladders VALUES (3, 'Empty Ladder', 2026, 1, 1)");

        var result = await rig.RunAsync("SyncLadderMetadata");

        Assert.Equal((3, 5), (result.GetProperty("ladders").GetInt32(), result.GetProperty("calendars").GetInt32()));
        // The content hash is given as 64 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{64}$", result.GetProperty("ContentHash").GetString());
        var snapshot = (await rig.CloudStateAsync()).GetProperty("ladders_upload");
        var ladders = snapshot.GetProperty("ladders");
        Assert.Equal(3, ladders[0].GetProperty("memberships").GetArrayLength());
        Assert.Equal(0.5m, ladders[0].GetProperty("memberships")[2].GetProperty("weighting").GetDecimal());
        Assert.Equal(0, ladders[2].GetProperty("memberships").GetArrayLength());
        // The third calendar is the cancelled one. It is still sent with its date, is_deleted set
        // and its raw metadata kept.
        var cancelled = snapshot.GetProperty("calendars")[2];
        Assert.Equal(DateTime.Today.AddDays(-60).ToString("yyyy-MM-dd"), cancelled.GetProperty("played_date").GetString());
        Assert.True(cancelled.GetProperty("is_deleted").GetBoolean());
        Assert.Equal("Charity Pairs", cancelled.GetProperty("raw_metadata").GetProperty("EventName").GetString());
    }

    [Fact]
    public async Task SyncSessions_incremental_takes_the_lookback_window_and_backfill_the_rest()
    {
        await using var rig = await Rig.StartAsync();

        var incremental = await rig.RunAsync("SyncLatestSessions");
        var backfill = await rig.RunAsync("SyncSessions", new { mode = "backfill" });

        // Incremental takes only the Mitchell inside the lookback window.
        Assert.Equal((1, 0), (incremental.GetProperty("uploaded").GetInt32(), incremental.GetProperty("skipped").GetInt32()));
        // Backfill then uploads the Howell and skips the Mitchell already stored, which leaves two
        // sessions in the cloud.
        Assert.Equal((1, 1), (backfill.GetProperty("uploaded").GetInt32(), backfill.GetProperty("skipped").GetInt32()));
        Assert.True(backfill.GetProperty("complete").GetBoolean());
        var sessions = (await rig.CloudStateAsync()).GetProperty("sessions");
        Assert.Equal(2, sessions.EnumerateObject().Count());
        Assert.Contains(sessions.EnumerateObject(), s => s.Name.EndsWith("~11~101~A"));
    }

    [Fact]
    public async Task ResyncSession_replaces_a_session_whose_rows_changed()
    {
        await using var rig = await Rig.StartAsync();
        await rig.RunAsync("SyncLatestSessions");
        // Changing one pair's percentage changes the Mitchell's content without changing its key.
        rig.Sql("UPDATE PairData SET PairSessionPercent = 70 WHERE EventID = 11 AND PairNo = 2 AND NSPair = 1");
        var key = (await rig.CloudStateAsync()).GetProperty("sessions").EnumerateObject().Single().Name;

        var result = await rig.RunAsync("ResyncSession", new { external_event_key = key });

        Assert.Equal("replaced", result.GetProperty("response").GetProperty("status").GetString());
        // A key that matches no session fails in the connector with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.RunAsync("ResyncSession", new { external_event_key = "x~y" }));
    }

    [Fact]
    public async Task SyncTeamsEvents_lists_the_refused_event_under_failures_and_uploads_the_rest()
    {
        await using var rig = await Rig.StartAsync();

        var result = await rig.RunAsync("SyncTeamsEvents", new { mode = "backfill" });

        // Event 22 is refused for its bye, but the refusal is recorded under failures and event 21
        // is still uploaded.
        Assert.Equal((1, 1), (result.GetProperty("uploaded").GetInt32(), result.GetProperty("failed").GetInt32()));
        var failure = result.GetProperty("failures")[0];
        Assert.Equal(22, failure.GetProperty("event_id").GetInt32());
        Assert.Contains("bye", failure.GetProperty("error").GetString());
        var teams = (await rig.CloudStateAsync()).GetProperty("teams").EnumerateObject().Single();
        Assert.Equal($"clubscorer~teams~{rig.State.ClubSourceNamespace}~Scorer~21", teams.Name);
        // A second run finds event 21 already stored with the same content and skips it.
        var incremental = await rig.RunAsync("SyncTeamsEvents");
        Assert.Equal((0, 1), (incremental.GetProperty("uploaded").GetInt32(), incremental.GetProperty("skipped").GetInt32()));
        // An event reference in the service's snake_case payload keeps its ids and name.
        var payloadRef = System.Text.Json.JsonSerializer.Deserialize<TeamsEventRef>("""{"event_id":21,"calendar_id":7,"event_name":"Winter Teams"}""")!;
        Assert.Equal((21, 7, "Winter Teams"), (payloadRef.EventId, payloadRef.CalendarId, payloadRef.EventName));
    }

    [Fact]
    public async Task ResyncTeamsEvent_uploads_one_event_by_key_replacing_changed_content()
    {
        await using var rig = await Rig.StartAsync();
        await rig.RunAsync("SyncTeamsEvents");
        // Renaming a team changes the stored event's content, so the resync must replace it rather
        // than skip it.
        rig.Sql("UPDATE TeamData SET TeamName = 'Aces High' WHERE EventID = 21 AND TeamNo = 1");
        var key = $"clubscorer~teams~{rig.State.ClubSourceNamespace}~Scorer~21";

        var result = await rig.RunAsync("ResyncTeamsEvent", new { external_event_key = key });

        Assert.Equal("replaced", result.GetProperty("response").GetProperty("status").GetString());
        var stored = await rig.CloudStateAsync();
        // The fake cloud counts replacements per key, and this is the first one.
        Assert.Equal(1, stored.GetProperty("teams").GetProperty(key).GetProperty("replaced").GetInt32());
    }
}
