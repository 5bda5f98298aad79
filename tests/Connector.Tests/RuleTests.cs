/*
 * Tests the rules behind session and teams uploads by building packages straight from the Scorer
 * database in a Rig, or by running sync commands through it, and then reading the serialized JSON.
 * Each test starts its own Rig and disposes it at the end. Some tests change seed rows with SQL
 * before building, so every expectation depends on the seed plus those edits. The two helpers at
 * the top turn a reader's package into a JsonElement, so the assertions check the same property
 * names that an upload carries.
 */
using System.Net;
using System.Text.Json;

namespace CydaTra.Connector.Tests;

/// <summary>The rules that the sync jobs rest on, each group of cases in one test.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Teams event 21 from the seed, with its other fields left zero, null or empty; the teams
    /// tests build this event directly.
    /// </summary>
    private static readonly TeamsEventRef WinterTeams = new(21, 0, null, "", "");

    /// <summary>
    /// Looks back one year with the flag set to true, then keeps the single session for the event
    /// id; Single throws if the event has no session or more than one in that range.
    /// </summary>
    private static async Task<JsonElement> SessionPackageAsync(Rig rig, int eventId)
    {
        var reader = rig.Get<ScorerReader>();
        var session = (await reader.ListSessionsFromAsync(DateTime.Today.AddYears(-1), true, default))
            .Single(s => s.EventId == eventId);
        return JsonSerializer.SerializeToElement(await reader.BuildPackageAsync(session, default));
    }

    /// <summary>
    /// Builds the teams package for one event reference without going through a sync command, so a
    /// refusal comes back as the reader's own exception.
    /// </summary>
    private static async Task<JsonElement> TeamsPackageAsync(Rig rig, TeamsEventRef source) =>
        JsonSerializer.SerializeToElement(await rig.Get<ScorerTeamsReader>().BuildPackageAsync(source, default));

    [Fact]
    public async Task Movement_is_Howell_when_a_pair_sits_both_ways_and_only_Mitchell_pairs_get_directions()
    {
        await using var rig = await Rig.StartAsync(enrol: false);

        // In the seed, event 11 is the Mitchell and event 12 is the Howell.
        var mitchell = await SessionPackageAsync(rig, 11);
        var howell = await SessionPackageAsync(rig, 12);

        Assert.Equal("Mitchell", mitchell.GetProperty("movement").GetString());
        // Sorting descending puts "NS" before "EW", so this asserts exactly two standings of each
        // direction, whatever order the package lists them in.
        Assert.Equal(["NS", "NS", "EW", "EW"],
            mitchell.GetProperty("standings").EnumerateArray().Select(s => s.GetProperty("direction").GetString()).OrderByDescending(d => d));
        Assert.Equal("Howell", howell.GetProperty("movement").GetString());
        // In a Howell every pair has an empty direction, not a missing one.
        Assert.All(howell.GetProperty("standings").EnumerateArray(), s => Assert.Equal("", s.GetProperty("direction").GetString()));
    }

    [Fact]
    public async Task Not_played_sentinels_and_text_clear_scores_and_set_the_result_text()
    {
        await using var rig = await Rig.StartAsync(enrol: false);
        // A sentinel score beside a real contract, and the not-played text in the contract itself.
        rig.Sql("UPDATE BoardScores SET NSScore = 9998 WHERE EventID = 11 AND BoardNo = 1 AND NSNo = 1");
        // In board 1 the contract is still 4S while the score is the sentinel; in board 2 the
        // contract text itself says not played and the score is left alone.
        rig.Sql("UPDATE PairXMLResult SET Contract = 'Not Played', Result = '' WHERE EventID = 11 AND Board = 2 AND PairNS = 1");

        var travellers = (await SessionPackageAsync(rig, 11)).GetProperty("travellers").EnumerateArray().ToList();
        var howell = (await SessionPackageAsync(rig, 12)).GetProperty("travellers").EnumerateArray().ToList();

        var sentinel = travellers.Single(t => t.GetProperty("board").GetInt32() == 1 && t.GetProperty("ns").GetInt32() == 1);
        // A sentinel score becomes a JSON null while the real contract is kept, and the result
        // text is set to "Not Played".
        Assert.Equal((JsonValueKind.Null, "4S", "Not Played"),
            (sentinel.GetProperty("ns_score").ValueKind, sentinel.GetProperty("contract_raw").GetString(), sentinel.GetProperty("result_raw").GetString()));
        var text = travellers.Single(t => t.GetProperty("board").GetInt32() == 2 && t.GetProperty("ns").GetInt32() == 1);
        // When the text is in the contract, contract_raw is emptied but the stored score of 110
        // survives; only the score sentinel clears a score.
        Assert.Equal(("", "Not Played", 110), (text.GetProperty("contract_raw").GetString(), text.GetProperty("result_raw").GetString(), text.GetProperty("ns_score").GetInt32()));
        // Board 2 for NS pair 4 in the Howell is not played in the seed itself, so no edit is
        // needed there.
        var np = howell.Single(t => t.GetProperty("board").GetInt32() == 2 && t.GetProperty("ns").GetInt32() == 4);
        Assert.Equal((JsonValueKind.Null, "Not Played"), (np.GetProperty("ns_score").ValueKind, np.GetProperty("result_raw").GetString()));
        // An untouched board keeps its contract, which shows that the edits above affect only
        // their own rows.
        Assert.Contains(travellers, t => t.GetProperty("contract_raw").GetString() == "3NT" && t.GetProperty("board").GetInt32() == 3);
    }

    [Fact]
    public async Task Backfill_counts_only_sessions_older_than_the_waterline_past_its_limit_and_skips_stored_hashes()
    {
        await using var rig = await Rig.StartAsync();

        // All three runs share one Rig, so each run sees what the runs before it stored.
        var none = await rig.RunAsync("SyncSessions", new { mode = "backfill", limit = 0 });
        var one = await rig.RunAsync("SyncSessions", new { mode = "backfill", limit = 1 });
        var rest = await rig.RunAsync("SyncSessions", new { mode = "backfill", lookback_days = -14 });

        // The Howell is 40 days old and counts as pending; the Mitchell is inside the window.
        Assert.Equal((0, 1, false), (none.GetProperty("uploaded").GetInt32(), none.GetProperty("pendingOlderThanWaterline").GetInt32(), none.GetProperty("complete").GetBoolean()));
        // With limit 1 the pending Howell is uploaded, nothing older is left, and backfill reports
        // complete.
        Assert.Equal((1, 0, true), (one.GetProperty("uploaded").GetInt32(), one.GetProperty("pendingOlderThanWaterline").GetInt32(), one.GetProperty("complete").GetBoolean()));
        // With lookback_days at -14 the Mitchell is also taken. The Howell stored by the run with
        // limit 1 has a matching hash and is skipped, which gives one upload and one skip.
        Assert.Equal((1, 1), (rest.GetProperty("uploaded").GetInt32(), rest.GetProperty("skipped").GetInt32()));
    }

    [Fact]
    public async Task Changed_content_is_refused_by_a_sync_and_replaced_only_by_a_resync()
    {
        await using var rig = await Rig.StartAsync();
        await rig.RunAsync("SyncLatestSessions");
        // Changing the matchpoints on board 1 changes the content hash while the session key stays
        // the same.
        rig.Sql("UPDATE BoardScores SET NSMP = 1, EWMP = 1 WHERE EventID = 11 AND BoardNo = 1");

        // The cloud answers 409 and this reaches the caller as an HttpRequestException, so a plain
        // sync never overwrites a stored session.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => rig.RunAsync("SyncLatestSessions"));
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Contains("content changed", refused.Message);
        // Only one session is stored (the Mitchell from the first sync), so its key can be taken
        // from the cloud state.
        var key = (await rig.CloudStateAsync()).GetProperty("sessions").EnumerateObject().Single().Name;
        var resync = await rig.RunAsync("ResyncSession", new { external_event_key = key });
        Assert.Equal("replaced", resync.GetProperty("response").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Teams_event_is_refused_for_unreciprocal_VPs_or_IMPs_and_for_adjustments()
    {
        await using var rig = await Rig.StartAsync();
        (string Change, string Undo, string Error)[] cases =
        [
            ("UPDATE TeamRoundData SET VPV = 100 WHERE RoundDataID = 1001", "UPDATE TeamRoundData SET VPV = 0 WHERE RoundDataID = 1001", "inconsistent reciprocal VPs"),
            ("UPDATE TeamRoundData SET ImpV = 3 WHERE RoundDataID = 1001", "UPDATE TeamRoundData SET ImpV = 0 WHERE RoundDataID = 1001", "inconsistent reciprocal IMPs"),
            ("UPDATE TeamRoundData SET adjustment_VP = 1 WHERE RoundDataID = 1003", "UPDATE TeamRoundData SET adjustment_VP = 0", "Unsupported Scorer adjustments: round rows=1"),
            ("UPDATE TeamMatchSheet SET UseAssignedIMP = 1 WHERE RoundNo = 1 AND Board = 1", "UPDATE TeamMatchSheet SET UseAssignedIMP = 0", "assigned board IMP rows=4"),
        ];
        // The undo must run before the next case, or the next build would fail on the earlier
        // error rather than the one it checks.
        foreach (var (change, undo, error) in cases)
        {
            rig.Sql(change);
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => TeamsPackageAsync(rig, WinterTeams));
            Assert.Contains(error, ex.Message);
            rig.Sql(undo);
        }
        // A VP difference within half a raw unit still counts as reciprocal.
        rig.Sql("UPDATE TeamRoundData SET VPV = 0.4 WHERE RoundDataID = 1001");
        // Event 21 builds to six matches once every case has been undone.
        Assert.Equal(6, (await TeamsPackageAsync(rig, WinterTeams)).GetProperty("matches").GetArrayLength());
    }

    [Fact]
    public async Task Teams_totals_come_from_the_source_in_hundredths_or_are_derived_and_ranks_share_ties()
    {
        await using var rig = await Rig.StartAsync();

        var source = (await TeamsPackageAsync(rig, WinterTeams)).GetProperty("teams");
        // Team 1 gets a NULL total and the others get -9999; the second package is expected to
        // derive all totals rather than read any from the source.
        rig.Sql("UPDATE TeamData SET TotalVP = CASE TeamNo WHEN 1 THEN NULL ELSE -9999 END WHERE EventID = 21");
        var derived = (await TeamsPackageAsync(rig, WinterTeams)).GetProperty("teams");

        // The same expectations apply to both packages, so a derived total must equal the source
        // total.
        foreach (var (teams, origin) in new[] { (source, "Source"), (derived, "Derived") })
        {
            Assert.Equal([40.0, 20.0, 30.0, 30.0], teams.EnumerateArray().Select(t => t.GetProperty("final_vp").GetDouble()));
            // Two teams on 30 VPs share rank 2, and the team on 20 takes rank 4, not 3, because
            // the tie uses up two places.
            Assert.Equal([1, 4, 2, 2], teams.EnumerateArray().Select(t => t.GetProperty("final_rank").GetInt32()));
            Assert.All(teams.EnumerateArray(), t => Assert.Equal(origin, t.GetProperty("total_source").GetString()));
        }
    }

    [Fact]
    public async Task Three_teams_playing_a_cycle_and_its_reverse_make_one_match_per_pair_from_the_completed_copy()
    {
        await using var rig = await Rig.StartAsync();
        // Adds a two-round teams event 23 with three teams and six round rows, in which each pair
        // of teams meets once in each round.
        rig.Sql("""
            INSERT INTO Calendar VALUES (204, 23, strftime('%Y-%m-%d 00:00:00','now','-5 days'), 'Triangle', 2, 'Teams', 1, 0);
            INSERT INTO TeamData (EventID, TeamNo, TeamName) VALUES (23, 1, 'Aces'), (23, 2, 'Kings'), (23, 3, 'Queens');
            INSERT INTO TeamRoundData VALUES
            (3001,23,1,1,1,1,2,0,0,-9999,-9999,0,1,0,0,0,0,0), (3002,23,1,1,2,2,3,0,0,-9999,-9999,0,1,0,0,0,0,0),
            (3003,23,1,2,1,3,1,0,0,-9999,-9999,0,1,0,0,0,0,0), (3004,23,2,1,1,2,1,0,5,600,1400,0,1,0,0,0,0,0),
            (3005,23,2,1,2,3,2,0,5,600,1400,0,1,0,0,0,0,0), (3006,23,2,2,1,1,3,0,5,600,1400,0,1,0,0,0,0,0);
            """);

        var package = await TeamsPackageAsync(rig, new TeamsEventRef(23, 0, null, "", ""));

        var matches = package.GetProperty("matches").EnumerateArray().ToList();
        Assert.Equal(3, matches.Count);
        // Three matches, one per pair of teams, each covering source rounds 1 to 2 as one match.
        Assert.All(matches, m => Assert.Equal(("PairedThreeTeamCycle", 1, 2), (m.GetProperty("format").GetString(),
            m.GetProperty("source_round_start").GetInt32(), m.GetProperty("source_round_end").GetInt32())));
        // The key names the round span and the two teams.
        var oneTwo = matches.Single(m => m.GetProperty("source_match_key").GetString() == "r1-2:t1-2");
        Assert.Equal((14.0, 6.0, 5), (oneTwo.GetProperty("vp_for_a").GetDouble(), oneTwo.GetProperty("vp_for_b").GetDouble(), oneTwo.GetProperty("imp_diff").GetInt32()));
        // All three teams finish level, so all of them share rank 1.
        Assert.Equal([1, 1, 1], package.GetProperty("teams").EnumerateArray().Select(t => t.GetProperty("final_rank").GetInt32()));
        Assert.Contains(package.GetProperty("validation_evidence").GetProperty("warnings").EnumerateArray(),
            w => w.GetString() == "Rounds 1-2 recognized as a paired three-team cycle (2-board VP scale)");

        // Deleting one round-2 row leaves the cycle incomplete, and the build must then be refused
        // rather than produce partial matches.
        rig.Sql("DELETE FROM TeamRoundData WHERE RoundDataID = 3006");
        var broken = await Assert.ThrowsAsync<InvalidOperationException>(() => TeamsPackageAsync(rig, new TeamsEventRef(23, 0, null, "", "")));
        Assert.Contains("do not form a paired reverse three-team cycle", broken.Message);
    }
}
