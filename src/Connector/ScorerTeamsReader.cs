/*
 * Reads one teams event from a scorer's SQL Server database and turns it into a JSON-ready package
 * with a content hash. ListEventsFromAsync finds candidate events. ExternalKeyFor and
 * TryParseExternalKey convert an event to and from a tilde-separated key. BuildPackageAsync does
 * everything else on one open connection: it reloads the calendar row, rejects adjustments, reads
 * the source tables, pairs round rows into matches, attaches board sheets and hands, and derives
 * totals, ranks and per-round standings. Hard failures throw InvalidOperationException; tolerated
 * oddities become warnings inside the package.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace CydaTra.Connector;

internal sealed class ScorerTeamsReader
{
    /// <summary>
    /// Supplies the connection string, database name and club namespace. These are read from the
    /// state at each call, not copied at construction.
    /// </summary>
    private readonly ConnectorState _state;

    public ScorerTeamsReader(ConnectorState state) => _state = state;

    /// <summary>
    /// Returns one reference per event dated on or after fromDate. The event must have a live
    /// calendar row and at least one TeamData row and one TeamRoundData row. ascending sets the
    /// sort order of both CalDate and EventID.
    /// </summary>
    public async Task<List<TeamsEventRef>> ListEventsFromAsync(
        DateTime fromDate, bool ascending, CancellationToken ct)
    {
        var events = new List<TeamsEventRef>();
        await using var conn = new SqlConnection(_state.SqlConnectionString);
        await conn.OpenAsync(ct);
        // Only these two literals are interpolated into the SQL text; the date itself travels as a
        // parameter.
        var direction = ascending ? "ASC" : "DESC";
        // An event can have several calendar rows. ROW_NUMBER keeps the one with the latest
        // CalDate, breaking ties by the highest CalendarID, so each EventID appears once. NULL
        // ValidEvent counts as valid and NULL IsDeleted counts as not deleted.
        await using var cmd = new SqlCommand($"""
        WITH candidates AS (
            SELECT c.EventID, c.CalendarID, c.CalDate, c.EventName, c.Division,
                   ROW_NUMBER() OVER (
                       PARTITION BY c.EventID
                       ORDER BY c.CalDate DESC, c.CalendarID DESC
                   ) AS choice
            FROM Calendar c
            WHERE c.CalDate >= @from
              AND (c.ValidEvent = 1 OR c.ValidEvent IS NULL)
              AND (c.IsDeleted = 0 OR c.IsDeleted IS NULL)
              AND EXISTS (SELECT 1 FROM TeamData td WHERE td.EventID=c.EventID)
              AND EXISTS (SELECT 1 FROM TeamRoundData trd WHERE trd.EventID=c.EventID)
        )
        SELECT EventID, CalendarID, CalDate, EventName, Division
        FROM candidates
        WHERE choice=1
        ORDER BY CalDate {direction}, EventID {direction}
        """, conn);
        // Truncating to the date makes rows at any time on the start day qualify.
        cmd.Parameters.AddWithValue("@from", fromDate.Date);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A NULL date stays null. NULL ids become 0 and NULL text becomes "" through the Int
            // and Str helpers.
            events.Add(new TeamsEventRef(
                Int(reader, 0),
                Int(reader, 1),
                reader.IsDBNull(2) ? null : reader.GetDateTime(2),
                Str(reader, 3),
                Str(reader, 4)));
        }
        return events;
    }

    /// <summary>
    /// Builds a five-part key from the namespace, the trimmed database name and the EventID. For
    /// example, namespace "north", database " Club " and event 42 give
    /// "clubscorer~teams~north~Club~42".
    /// </summary>
    public string ExternalKeyFor(TeamsEventRef source)
    {
        // Without the namespace, keys from different sources could not be told apart, so this
        // throws instead of building a partial key.
        if (string.IsNullOrWhiteSpace(_state.ClubSourceNamespace))
            throw new InvalidOperationException(
                "Club source namespace has not been received from the server");
        return $"clubscorer~teams~{_state.ClubSourceNamespace}~{_state.SqlDatabase.Trim()}~{source.EventId}";
    }

    /// <summary>
    /// The inverse of ExternalKeyFor. It returns null for any key that belongs to another domain,
    /// namespace or database, or whose event id is not a positive integer.
    /// </summary>
    public TeamsEventRef? TryParseExternalKey(string key)
    {
        var parts = key.Split('~');
        // A namespace or database name containing '~' splits into more than five parts, so such a
        // key returns null here.
        if (parts.Length != 5 || parts[0] != "clubscorer" || parts[1] != "teams") return null;
        if (parts[2] != _state.ClubSourceNamespace ||
            parts[3] != _state.SqlDatabase.Trim()) return null;
        // Only the EventID is recovered; the calendar id, date and names are placeholders.
        // BuildPackageAsync replaces them with real values by rereading the calendar row.
        return int.TryParse(parts[4], out var eventId) && eventId > 0
            ? new TeamsEventRef(eventId, 0, null, "", "")
            : null;
    }

    /// <summary>
    /// Runs every read on one connection, in a fixed order. Validation failures throw before any
    /// package is built. The returned dictionary holds the same sections that were hashed, plus
    /// validation_evidence and content_hash, neither of which feeds the hash.
    /// </summary>
    public async Task<Dictionary<string, object?>> BuildPackageAsync(TeamsEventRef source, CancellationToken ct)
    {
        await using var conn = new SqlConnection(_state.SqlConnectionString);
        await conn.OpenAsync(ct);
        // Reloading here fills in the calendar id, date and names even when the caller only had a
        // reference parsed from a key. It throws if no live calendar row exists.
        source = await ReadEventAsync(conn, source.EventId, ct);
        // Runs before anything else is read, so an event with round or board adjustments fails
        // fast rather than producing totals that leave them out.
        await ValidateUnsupportedFeaturesAsync(conn, source.EventId, ct);
        var teams = await ReadTeamsAsync(conn, source.EventId, ct);
        var roundRows = await ReadRoundRowsAsync(conn, source.EventId, ct);
        var lineups = await ReadLineupsAsync(conn, source.EventId, ct);
        var scales = await ReadVPScalesAsync(conn, ct);
        var warnings = new List<string>();
        // Warnings collected from this point on, including those from room population, all end up
        // in validation_evidence.
        var matches = CanonicalizeMatches(roundRows, scales, warnings);
        // An event whose round rows all fail to pair, or that has none, cannot produce a
        // meaningful package, so it is rejected.
        if (matches.Count == 0)
            throw new InvalidOperationException(
                $"Teams EventID {source.EventId} has no supported completed matches");
        var matchSheet = await ReadMatchSheetAsync(conn, source.EventId, ct);
        // Any TeamMatchSheet row upgrades the package from match totals only to board-level
        // detail.
        var detailLevel = matchSheet.Count > 0 ? "Boards" : "MatchTotalsOnly";
        // ToDictionary throws if TeamRoundPlayers holds two rows for the same round and team.
        var lineupByRoundTeam = lineups.ToDictionary(
            x => (x.RoundNumber, x.TeamNumber));
        // Fills each match's Rooms and SheetBoards in place. It must run before matchPayloads is
        // built, because ToPayload reads those lists.
        PopulateMatchRoomsAndSheets(matches, matchSheet, lineupByRoundTeam, warnings);
        // Hand records are queried only when board rows exist to attach them to.
        var boards = matchSheet.Count == 0
            ? new List<BoardPayload>()
            : BuildBoards(matchSheet, await ReadHandsAsync(conn, source.EventId, ct));
        // Sets FinalVP where the source had none and sets FinalRank for every team. It must run
        // before teamPayloads reads those properties.
        ApplyDerivedTotalsAndRanks(teams, matches);
        var rounds = BuildRounds(roundRows, teams, matches);
        var externalKey = ExternalKeyFor(source);
        // An event with no date gets an empty string instead of a null date.
        var packageEvent = new
        {
            source_event_id = source.EventId,
            source_calendar_id = source.CalendarId,
            event_date = source.Date?.ToString("yyyy-MM-dd") ?? "",
            event_name = source.EventName,
            division = source.Division,
            database_name = _state.SqlDatabase.Trim(),
            detail_level = detailLevel
        };
        // Roster order is kept as read: slots 1 to 6, with empty slots already dropped.
        var teamPayloads = teams.OrderBy(x => x.Number).Select(x => new
        {
            number = x.Number,
            name = x.Name,
            final_rank = x.FinalRank,
            final_vp = x.FinalVP,
            rank_source = x.RankSource,
            total_source = x.TotalSource,
            roster = x.Roster.Select(p => new { number = p.Number, name = p.Name }).ToList()
        }).ToList();
        var roundPayloads = rounds.Select(x =>
            new
            {
                number = x.Number,
                standings = x.Standings.Select(s => new
                {
                    team_number = s.TeamNumber,
                    rank = s.Rank,
                    vp_last = s.VPLast,
                    vp_total = s.VPTotal
                }).ToList()
            }).ToList();
        // Every list is sorted on explicit keys, so the same source data always serializes to the
        // same text and therefore to the same hash.
        var matchPayloads = matches.OrderBy(x => x.SourceRoundEnd).ThenBy(x => x.TeamA)
            .ThenBy(x => x.TeamB).Select(x => x.ToPayload()).ToList();
        var lineupPayloads = lineups.OrderBy(x => x.RoundNumber).ThenBy(x => x.TeamNumber)
            .Select(x => new
            {
                round_number = x.RoundNumber,
                team_number = x.TeamNumber,
                player1_number = x.Player1.Number,
                player1_name = x.Player1.Name,
                player2_number = x.Player2.Number,
                player2_name = x.Player2.Name,
                player3_number = x.Player3.Number,
                player3_name = x.Player3.Name,
                player4_number = x.Player4.Number,
                player4_name = x.Player4.Name
            }).ToList();
        var boardPayloads = boards.OrderBy(x => x.RoundNumber).ThenBy(x => x.BoardNumber)
            .Select(x => x.ToPayload()).ToList();
        var canonical = JsonSerializer.Serialize(new
        {
            schema_version = "teams-v1",
            domain = "teams",
            external_event_key = externalKey,
            @event = packageEvent,
            teams = teamPayloads,
            rounds = roundPayloads,
            matches = matchPayloads,
            lineups = lineupPayloads,
            boards = boardPayloads
        }, new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        // The digest is lowercase hex SHA-256 of the UTF-8 JSON. Changing any field name, order or
        // serializer option changes it for every event.
        var contentHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        // Gives counts and warnings for checking the package. The evidence is built after hashing
        // and is not part of the hash.
        var evidence = new
        {
            source_row_counts = new Dictionary<string, int>
            {
                ["TeamData"] = teams.Count,
                ["TeamRoundData"] = roundRows.Count,
                ["TeamRoundPlayers"] = lineups.Count,
                ["TeamMatchSheet"] = matchSheet.Count,
                ["boards"] = boards.Count
            },
            warnings = warnings,
            validation_errors = Array.Empty<string>(),
            windows_parallel_event_count = 0,
            missing_team_or_player_name_count = teams.Sum(t => t.Roster.Count(p => p.Number > 0 && p.Name == "")),
            missing_or_invalid_team_or_player_number_count = teams.Sum(t => t.Roster.Count(p => p.Number <= 0)),
            match_rooms_without_orientation_count = matchSheet.Count(x => string.IsNullOrWhiteSpace(x.Lead1))
        };
        return new Dictionary<string, object?>
        {
            ["schema_version"] = "teams-v1",
            ["domain"] = "teams",
            ["external_event_key"] = externalKey,
            ["event"] = packageEvent,
            ["teams"] = teamPayloads,
            ["rounds"] = roundPayloads,
            ["matches"] = matchPayloads,
            ["lineups"] = lineupPayloads,
            ["boards"] = boardPayloads,
            ["validation_evidence"] = evidence,
            ["content_hash"] = contentHash
        };
    }

    /// <summary>
    /// Uses the same live-row filters and the same latest-date, highest-CalendarID choice as
    /// ListEventsFromAsync, so both pick the same calendar row for an EventID.
    /// </summary>
    private static async Task<TeamsEventRef> ReadEventAsync(
        SqlConnection conn, int eventId, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("""
        SELECT TOP 1 EventID, CalendarID, CalDate, EventName, Division
        FROM Calendar
        WHERE EventID=@event_id
          AND (ValidEvent=1 OR ValidEvent IS NULL)
          AND (IsDeleted=0 OR IsDeleted IS NULL)
        ORDER BY CalDate DESC, CalendarID DESC
        """, conn);
        cmd.Parameters.AddWithValue("@event_id", eventId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            throw new InvalidOperationException($"Calendar row not found for teams EventID {eventId}");
        return new TeamsEventRef(Int(reader, 0), Int(reader, 1),
            reader.IsDBNull(2) ? null : reader.GetDateTime(2), Str(reader, 3), Str(reader, 4));
    }

    /// <summary>
    /// Number and Name come from TeamData. FinalVP starts out as the source total when one was
    /// usable. The two source flags record whether a value came from the source or was computed by
    /// ApplyDerivedTotalsAndRanks.
    /// </summary>
    private sealed class TeamData
    {
        public int Number { get; set; }
        public string Name { get; set; } = "";
        public int? FinalRank { get; set; }
        public double? FinalVP { get; set; }
        public string RankSource { get; set; } = "Derived";
        public string TotalSource { get; set; } = "Derived";
        public List<PlayerData> Roster { get; } = new();
    }

    /// <summary>
    /// Reads one team per TeamData row, ordered by number. The total becomes FinalVP only when it
    /// passes the checks below. Column 3 is selected but not read.
    /// </summary>
    private static async Task<List<TeamData>> ReadTeamsAsync(
        SqlConnection conn, int eventId, CancellationToken ct)
    {
        var teams = new List<TeamData>();
        await using var cmd = new SqlCommand("""
        SELECT TeamNo, TeamName, TotalVP, LastSeed,
               Player1No, Player1Name, Player2No, Player2Name,
               Player3No, Player3Name, Player4No, Player4Name,
               Player5No, Player5Name, Player6No, Player6Name
        FROM TeamData WHERE EventID=@event_id ORDER BY TeamNo
        """, conn);
        cmd.Parameters.AddWithValue("@event_id", eventId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var team = new TeamData { Number = Int(reader, 0), Name = Str(reader, 1) };
            var total = NullableDouble(reader, 2);
            // A NULL total, or one at or below -9000, leaves FinalVP null so it is derived from
            // matches later.
            if (total is > -9000)
            {
                // Totals above 100 are divided by 100 and smaller ones are kept: 1525 becomes
                // 15.25, while 14.5 stays 14.5.
                team.FinalVP = total > 100 ? total / 100 : total;
                team.TotalSource = "Source";
            }
            // Fills the six player slots, columns 4 to 15, in slot order.
            AddPlayer(team.Roster, reader, 4, 5);
            AddPlayer(team.Roster, reader, 6, 7);
            AddPlayer(team.Roster, reader, 8, 9);
            AddPlayer(team.Roster, reader, 10, 11);
            AddPlayer(team.Roster, reader, 12, 13);
            AddPlayer(team.Roster, reader, 14, 15);
            teams.Add(team);
        }
        return teams;
    }

    /// <summary>
    /// A single SELECT returns two counts. The first is round rows with a nonzero IMP or VP
    /// adjustment column. The second is sheet rows that use or carry an assigned IMP. Any nonzero
    /// count aborts the package, because the derived totals would not include those values.
    /// </summary>
    private static async Task ValidateUnsupportedFeaturesAsync(
        SqlConnection conn, int eventId, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("""
        SELECT
          (SELECT COUNT(*) FROM TeamRoundData
           WHERE EventID=@event_id AND (
             ISNULL(adjustment_imp,0)<>0 OR ISNULL(adjustment_VP,0)<>0 OR
             ISNULL(ImpAdjFor,0)<>0 OR ISNULL(ImpAdjV,0)<>0)),
          (SELECT COUNT(*) FROM TeamMatchSheet
           WHERE EventID=@event_id AND (
             LOWER(LTRIM(RTRIM(ISNULL(UseAssignedIMP,'')))) NOT IN ('','0','false','no') OR
             ISNULL(AssignedIMP,0)<>0))
        """, conn);
        cmd.Parameters.AddWithValue("@event_id", eventId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // An aggregate-only SELECT returns exactly one row, so the result of ReadAsync is not
        // checked.
        await reader.ReadAsync(ct);
        var adjustments = Int(reader, 0);
        var assigned = Int(reader, 1);
        // The message reports both counts so the failing table is visible.
        if (adjustments > 0 || assigned > 0)
            throw new InvalidOperationException(
                $"Unsupported Scorer adjustments: round rows={adjustments}, assigned board IMP rows={assigned}");
    }

    /// <summary>
    /// Adds a player only when the number is positive or the name is non-empty. A slot with number
    /// 0 and an empty name is treated as unused.
    /// </summary>
    private static void AddPlayer(
        List<PlayerData> roster,
        SqlDataReader reader,
        int noOrdinal,
        int nameOrdinal)
    {
        var number = Int(reader, noOrdinal);
        var name = Str(reader, nameOrdinal);
        if (number > 0 || name != "") roster.Add(new PlayerData(number, name));
    }

    /// <summary>
    /// Reads every round row of the event. The ordering puts each table's rows next to each other,
    /// but pairing later groups by key and does not depend on it.
    /// </summary>
    private static async Task<List<RoundRow>> ReadRoundRowsAsync(
        SqlConnection conn, int eventId, CancellationToken ct)
    {
        var rows = new List<RoundRow>();
        await using var cmd = new SqlCommand("""
        SELECT RoundDataID, RoundNo, TableNo, HomeAway, TeamNo, TeamV,
               ImpFor, ImpV, VPFor, VPV,
               ISNULL(isBye,0), ISNULL(isTri,0), ISNULL(Threeway,0)
        FROM TeamRoundData
        WHERE EventID=@event_id
        ORDER BY RoundNo, TableNo, HomeAway, RoundDataID
        """, conn);
        cmd.Parameters.AddWithValue("@event_id", eventId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // NULL VP columns read as 0 through Double, so they pass HasVP. Only values at or
            // below -9000 count as missing.
            rows.Add(new RoundRow(
                Long(reader, 0),
                Int(reader, 1),
                Int(reader, 2),
                Int(reader, 3),
                Int(reader, 4),
                Int(reader, 5),
                Int(reader, 6),
                Int(reader, 7),
                Double(reader, 8),
                Double(reader, 9),
                Bool(reader, 10),
                Bool(reader, 11),
                Int(reader, 12)));
        }
        return rows;
    }

    /// <summary>
    /// Each row holds four numbered slots. PopulateMatchRoomsAndSheets seats slots 1 and 2 at
    /// North-South and slots 3 and 4 at East-West.
    /// </summary>
    private static async Task<List<LineupData>> ReadLineupsAsync(
        SqlConnection conn, int eventId, CancellationToken ct)
    {
        var rows = new List<LineupData>();
        await using var cmd = new SqlCommand("""
        SELECT RoundNo, TeamNo,
               Player1No, Player1Name, Player2No, Player2Name,
               Player3No, Player3Name, Player4No, Player4Name
        FROM TeamRoundPlayers
        WHERE EventID=@event_id
        ORDER BY RoundNo, TeamNo
        """, conn);
        cmd.Parameters.AddWithValue("@event_id", eventId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Empty slots are kept as (0, "") so all four positions always exist.
            rows.Add(new LineupData(Int(reader, 0), Int(reader, 1),
                new PlayerData(Int(reader, 2), Str(reader, 3)),
                new PlayerData(Int(reader, 4), Str(reader, 5)),
                new PlayerData(Int(reader, 6), Str(reader, 7)),
                new PlayerData(Int(reader, 8), Str(reader, 9))));
        }
        return rows;
    }

    /// <summary>
    /// The whole scale table is read without an event filter. ScaleBoardOptions groups it by board
    /// count.
    /// </summary>
    private static async Task<List<VPScale>> ReadVPScalesAsync(
        SqlConnection conn, CancellationToken ct)
    {
        var rows = new List<VPScale>();
        await using var cmd = new SqlCommand(
            "SELECT No_Boards, IMP_Diff, VP_win, VP_loss FROM VP_Scales", conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            rows.Add(new VPScale(Int(reader, 0), Int(reader, 1), Int(reader, 2), Int(reader, 3)));
        return rows;
    }

    /// <summary>
    /// Turns raw round rows into matches in two passes. The first pass pairs rows that mirror each
    /// other within one round. The second pass accepts only a three-team cycle in one round
    /// followed by its reverse in the next round. Every row must be consumed by one of the passes,
    /// otherwise the method throws.
    /// </summary>
    private static List<MatchData> CanonicalizeMatches(
        List<RoundRow> rows, List<VPScale> scales, List<string> warnings)
    {
        // Rows flagged as a bye or with a nonzero Threeway value end the whole conversion. Up to
        // eight of them are listed in the message.
        var unsupported = rows.Where(x => x.IsBye || x.Threeway != 0).ToList();
        if (unsupported.Count > 0)
        {
            var sample = string.Join(", ", unsupported.Take(8).Select(x =>
                $"id={x.ID}/round={x.Round}/team={x.Team}/bye={x.IsBye}/tri={x.IsTri}/threeway={x.Threeway}"));
            throw new InvalidOperationException(
                "Native three-way or bye flags are not supported yet (" + sample + ")");
        }
        // isTri is only reported as a warning. Classification relies on the structure of the rows,
        // not on this flag.
        if (rows.Any(x => x.IsTri)) warnings.Add(
            "Source isTri flags were present; matches were still classified from reciprocal/cycle structure");

        var matches = new List<MatchData>();
        var used = new HashSet<long>();
        // The key uses the unordered team pair, so team 3 vs 7 and team 7 vs 3 in the same round
        // share a group.
        foreach (var group in rows.GroupBy(x => (x.Round, A: Math.Min(x.Team, x.Opponent), B: Math.Max(x.Team, x.Opponent))))
        {
            var pair = group.ToList();
            // Groups that do not hold exactly two mirrored rows are skipped here, not rejected.
            // The cycle pass below gets a chance to consume them.
            if (pair.Count != 2 || pair[0].Team != pair[1].Opponent || pair[0].Opponent != pair[1].Team)
                continue;
            // Raw VPs may differ by up to 0.5 between the two copies, so 1250 against 1250.4
            // passes. Either copy having a VP at or below -9000 fails.
            if (!pair.All(x => x.HasVP) || Math.Abs(pair[0].VPFor - pair[1].VPAgainst) > 0.5 ||
                Math.Abs(pair[0].VPAgainst - pair[1].VPFor) > 0.5)
                throw new InvalidOperationException(
                    $"Round {group.Key.Round} teams {group.Key.A}-{group.Key.B} has inconsistent reciprocal VPs");
            // IMPs must mirror exactly, unlike the VP tolerance above.
            if (pair[0].ImpFor != pair[1].ImpAgainst || pair[0].ImpAgainst != pair[1].ImpFor)
                throw new InvalidOperationException(
                    $"Round {group.Key.Round} teams {group.Key.A}-{group.Key.B} has inconsistent reciprocal IMPs");
            // The row of the lower-numbered team is chosen, so TeamA is always the smaller team
            // number.
            var row = pair.First(x => x.Team == group.Key.A);
            matches.Add(ToMatch(row, group.Key.A, group.Key.B, group.Key.Round, group.Key.Round,
                "HeadToHead", pair.Select(x => x.ID)));
            foreach (var x in pair) used.Add(x.ID);
        }

        // Leftover rows are grouped by round. Each list is filtered again inside the loop, because
        // an earlier iteration can consume the following round.
        var byRound = rows.Where(x => !used.Contains(x.ID))
            .GroupBy(x => x.Round).ToDictionary(x => x.Key, x => x.ToList());
        foreach (var roundNo in byRound.Keys.OrderBy(x => x))
        {
            // For a round used as the reverse half of the previous cycle, this is empty and the
            // round is skipped.
            var remaining = byRound[roundNo].Where(x => !used.Contains(x.ID)).ToList();
            if (remaining.Count == 0) continue;
            // For example, round 5 rows 1→2, 2→3 and 3→1 form a directed cycle. Any other leftover
            // shape in a round throws.
            if (remaining.Count != 3 || !IsDirectedCycle(remaining))
                throw new InvalidOperationException($"Round {roundNo} has unsupported unpaired teams rows");
            // The reverse cycle must be in round roundNo + 1 exactly; a gap in round numbers
            // fails.
            if (!byRound.TryGetValue(roundNo + 1, out var nextRows))
                throw new InvalidOperationException($"Round {roundNo} three-team cycle has no following reverse cycle");
            var next = nextRows.Where(x => !used.Contains(x.ID)).ToList();
            // The next round must cover the same three unordered pairs, such as "1-2|1-3|2-3", in
            // a cycle of its own.
            if (next.Count != 3 || !IsDirectedCycle(next) || PairSet(remaining) != PairSet(next))
                throw new InvalidOperationException(
                    $"Rounds {roundNo}-{roundNo + 1} do not form a paired reverse three-team cycle");
            HashSet<int>? validOptions = null;
            // Rows are marked as used before the per-pair checks, which is harmless because any
            // failure below throws.
            foreach (var cycleRow in remaining.Concat(next)) used.Add(cycleRow.ID);
            // Each unordered pair has exactly one row in each round, so Single cannot find more
            // than one.
            foreach (var pairKey in UnorderedPairs(remaining))
            {
                var left = remaining.Single(x => x.PairKey == pairKey);
                var right = next.Single(x => x.PairKey == pairKey);
                if (left.Team != right.Opponent || left.Opponent != right.Team)
                    throw new InvalidOperationException(
                        $"Rounds {roundNo}-{roundNo + 1} pair {pairKey} is not reversed");
                // Only one copy of each pair is taken as the result, and the match spans both
                // rounds.
                var chosen = SelectCompletedCycleRow(left, right);
                // The lookup uses the absolute IMP difference and the winner's and loser's raw
                // VPs, both before the division by 100.
                var options = ScaleBoardOptions(scales,
                    Math.Abs(chosen.ImpFor - chosen.ImpAgainst),
                    Math.Max(chosen.VPFor, chosen.VPAgainst),
                    Math.Min(chosen.VPFor, chosen.VPAgainst));
                if (options.Count == 0)
                    throw new InvalidOperationException(
                        $"Rounds {roundNo}-{roundNo + 1} pair {pairKey} does not match VP_Scales");
                // The intersection keeps only board counts that fit every pair. For example, {8,
                // 10}, {10} and {10, 12} leave {10}.
                if (validOptions == null) validOptions = options;
                else validOptions.IntersectWith(options);
                var a = Math.Min(chosen.Team, chosen.Opponent);
                var b = Math.Max(chosen.Team, chosen.Opponent);
                matches.Add(ToMatch(chosen, a, b, roundNo, roundNo + 1,
                    "PairedThreeTeamCycle", new[] { left.ID, right.ID }));
            }
            // If the three results fit no common board count, the cycle is rejected as
            // inconsistent.
            if (validOptions == null || validOptions.Count == 0)
                throw new InvalidOperationException(
                    $"Rounds {roundNo}-{roundNo + 1} cycle results do not share one VP scale");
            // When several board counts fit, the warning names the smallest.
            warnings.Add($"Rounds {roundNo}-{roundNo + 1} recognized as a paired three-team cycle ({validOptions.Min()}-board VP scale)");
        }
        // Rows with duplicate IDs would also make this count differ.
        if (used.Count != rows.Count)
            throw new InvalidOperationException("One or more TeamRoundData rows could not be canonicalized");
        return matches;
    }

    /// <summary>
    /// Returns every board count whose scale fits this result. For each count, the chosen row is
    /// the one with the largest ImpDiff not above the actual difference. For example, rows at 0, 3
    /// and 6 with a difference of 5 select the row at 3. The scale VPs must then equal the raw VPs
    /// exactly.
    /// </summary>
    private static HashSet<int> ScaleBoardOptions(
        List<VPScale> scales, int impDiff, double vpWin, double vpLoss)
    {
        var result = new HashSet<int>();
        foreach (var byBoards in scales.GroupBy(x => x.Boards))
        {
            var candidate = byBoards.Where(x => x.ImpDiff <= impDiff)
                .OrderByDescending(x => x.ImpDiff).FirstOrDefault();
            if (candidate != null && candidate.VPWin == vpWin && candidate.VPLoss == vpLoss)
                result.Add(byBoards.Key);
        }
        return result;
    }

    /// <summary>
    /// Orients the stored row towards team a. VPs are divided by 100 here, so 1500 becomes 15.0.
    /// For a row of team 5 vs 2 with ImpFor 10 and ImpAgainst 30, a=2 gives IMPDiff 20.
    /// </summary>
    private static MatchData ToMatch(
        RoundRow row, int a, int b, int start, int end, string format, IEnumerable<long> sourceIDs)
    {
        var firstIsA = row.Team == a;
        return new MatchData
        {
            TeamA = a,
            TeamB = b,
            VPForA = (firstIsA ? row.VPFor : row.VPAgainst) / 100.0,
            VPForB = (firstIsA ? row.VPAgainst : row.VPFor) / 100.0,
            IMPDiff = firstIsA ? row.ImpFor - row.ImpAgainst : row.ImpAgainst - row.ImpFor,
            SourceRoundStart = start,
            SourceRoundEnd = end,
            SourceTableNumber = row.Table,
            Format = format,
            SourceMatchKey = start == end ? $"r{start}:t{a}-{b}" : $"r{start}-{end}:t{a}-{b}",
            SourceRowIDs = sourceIDs.OrderBy(x => x).ToList()
        };
    }

    /// <summary>
    /// Picks the copy that carries the result. A copy with VPs wins over one without, and if
    /// neither has VPs the method throws. If both have VPs they must mirror within 0.5. Then a copy
    /// with any nonzero IMP is preferred, and ties go to the later round's row.
    /// </summary>
    private static RoundRow SelectCompletedCycleRow(RoundRow left, RoundRow right)
    {
        if (!left.HasVP && right.HasVP) return right;
        if (left.HasVP && !right.HasVP) return left;
        if (!left.HasVP || !right.HasVP)
            throw new InvalidOperationException("Three-team cycle has no completed VP copy");
        if (Math.Abs(left.VPFor - right.VPAgainst) > 0.5 ||
            Math.Abs(left.VPAgainst - right.VPFor) > 0.5)
            throw new InvalidOperationException("Three-team cycle copies have conflicting VPs");
        var leftHasIMP = left.ImpFor != 0 || left.ImpAgainst != 0;
        var rightHasIMP = right.ImpFor != 0 || right.ImpAgainst != 0;
        if (leftHasIMP != rightHasIMP) return leftHasIMP ? left : right;
        return right;
    }

    /// <summary>
    /// Checks for three distinct teams, three distinct opponents and no team playing itself.
    /// </summary>
    private static bool IsDirectedCycle(List<RoundRow> rows) =>
        rows.Select(x => x.Team).Distinct().Count() == 3 &&
        rows.Select(x => x.Opponent).Distinct().Count() == 3 &&
        rows.All(x => x.Team != x.Opponent);

    /// <summary>
    /// Turns the sorted distinct pair keys into one string, so two rounds' pair sets compare with a
    /// single string comparison.
    /// </summary>
    private static string PairSet(List<RoundRow> rows) =>
        string.Join("|", UnorderedPairs(rows));

    /// <summary>
    /// Sorting makes the result independent of row order; keys compare as strings, so "10-2" sorts
    /// before "2-3".
    /// </summary>
    private static List<string> UnorderedPairs(List<RoundRow> rows) =>
        rows.Select(x => x.PairKey).Distinct().OrderBy(x => x).ToList();

    /// <summary>
    /// Reads board rows ordered by round, board and seats. Seat columns hold team numbers, which
    /// are compared with match teams.
    /// </summary>
    private static async Task<List<MatchSheetRow>> ReadMatchSheetAsync(
        SqlConnection conn, int eventId, CancellationToken ct)
    {
        var rows = new List<MatchSheetRow>();
        await using var cmd = new SqlCommand("""
        SELECT RoundNo, Board, PairNS, PairEW, Vul,
               Bid1, PlayedBy1, Lead1, Result1, Score1,
               Bid2, Result2, Score2, TeamGain, IMPGain, BoardDatum
        FROM TeamMatchSheet
        WHERE EventID=@event_id
        ORDER BY RoundNo, Board, PairNS, PairEW
        """, conn);
        cmd.Parameters.AddWithValue("@event_id", eventId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            rows.Add(new MatchSheetRow(Int(reader, 0), Int(reader, 1), Int(reader, 2), Int(reader, 3),
                Str(reader, 4), Str(reader, 5), Str(reader, 6), Str(reader, 7), Str(reader, 8),
                NullableInt(reader, 9), Str(reader, 10), Str(reader, 11), NullableInt(reader, 12),
                NullableInt(reader, 13), NullableInt(reader, 14), NullableInt(reader, 15)));
        }
        return rows;
    }

    /// <summary>
    /// For each match, finds its board rows inside its round span, checks that they form a two-room
    /// match, builds the rooms with lineups, and records one sheet entry per board. A match with no
    /// board rows is left without rooms or sheets.
    /// </summary>
    private static void PopulateMatchRoomsAndSheets(
        List<MatchData> matches,
        List<MatchSheetRow> rows,
        Dictionary<(int Round, int Team), LineupData> lineups,
        List<string> warnings)
    {
        foreach (var match in matches)
        {
            // Seat order is ignored here, so rows of both rooms are collected.
            var scoped = rows.Where(x =>
                x.Round >= match.SourceRoundStart && x.Round <= match.SourceRoundEnd &&
                Math.Min(x.PairNS, x.PairEW) == match.TeamA &&
                Math.Max(x.PairNS, x.PairEW) == match.TeamB).ToList();
            if (scoped.Count == 0) continue;
            var orientations = scoped.Select(x => (x.PairNS, x.PairEW)).Distinct()
                .OrderBy(x => x.PairNS).ThenBy(x => x.PairEW).ToList();
            // Exactly two orientations are required: TeamA at North-South in one room and TeamB at
            // North-South in the other.
            if (orientations.Count != 2)
                throw new InvalidOperationException(
                    $"Match {match.SourceMatchKey} has {orientations.Count} physical room orientations");
            var impTotal = 0;
            foreach (var group in scoped.GroupBy(x => x.Board))
            {
                var pair = group.ToList();
                // Each board needs exactly one row from each room. A missing or duplicated row
                // throws.
                if (pair.Count != 2 ||
                    pair.Count(x => x.PairNS == match.TeamA && x.PairEW == match.TeamB) != 1 ||
                    pair.Count(x => x.PairNS == match.TeamB && x.PairEW == match.TeamA) != 1)
                    throw new InvalidOperationException(
                        $"Match {match.SourceMatchKey} board {group.Key} does not have one reciprocal row per orientation");
                var first = pair.Single(x => x.PairNS == match.TeamA && x.PairEW == match.TeamB);
                if (!first.IMPGain.HasValue)
                    throw new InvalidOperationException(
                        $"Match {match.SourceMatchKey} board {group.Key} has no IMPGain");
                // The sum uses the IMPGain of the room where TeamA sits North-South, which puts it
                // on the same sign basis as IMPDiff.
                impTotal += first.IMPGain.Value;
            }
            // A mismatch only produces a warning; IMPDiff from the round rows stays the value that
            // counts.
            if (impTotal != match.IMPDiff)
                warnings.Add(
                    $"Match {match.SourceMatchKey} sheet IMP total {impTotal} does not equal official match IMP difference {match.IMPDiff}; official match total retained");
            // Orientations are sorted by PairNS and TeamA is the smaller number, so room 1 always
            // has TeamA at North-South.
            for (var roomIndex = 0; roomIndex < orientations.Count; roomIndex++)
            {
                var orientation = orientations[roomIndex];
                // Lineups come from the match's last round, so a cycle over rounds 5 and 6 uses
                // round 6 lineups. A missing lineup leaves its seats as (0, "").
                lineups.TryGetValue((match.SourceRoundEnd, orientation.PairNS), out var ns);
                lineups.TryGetValue((match.SourceRoundEnd, orientation.PairEW), out var ew);
                match.Rooms.Add(new RoomData
                {
                    Index = roomIndex + 1,
                    NSTeam = orientation.PairNS,
                    EWTeam = orientation.PairEW,
                    NS1 = ns?.Player1 ?? new PlayerData(0, ""),
                    NS2 = ns?.Player2 ?? new PlayerData(0, ""),
                    EW1 = ew?.Player3 ?? new PlayerData(0, ""),
                    EW2 = ew?.Player4 ?? new PlayerData(0, "")
                });
            }
            foreach (var group in scoped.GroupBy(x => x.Board).OrderBy(x => x.Key))
            {
                // The stored row is the one with TeamA at North-South, so SheetBoardData's NS
                // fields describe TeamA's side.
                var rowForMatch = group.FirstOrDefault(x => x.PairNS == match.TeamA) ?? group.First();
                match.SheetBoards.Add(new SheetBoardData(rowForMatch));
            }
        }
        // Flags an event that has board rows but where none of them matched any match.
        if (rows.Count > 0 && matches.Sum(x => x.Rooms.Count) == 0)
            warnings.Add("TeamMatchSheet rows were present but no room lineups were constructed");
    }

    /// <summary>
    /// Each hand array holds four suit strings in the order spades, hearts, diamonds, clubs. DD
    /// holds one entry for each seat and strain that had a value.
    /// </summary>
    private sealed class HandData
    {
        public int Round { get; set; }
        public int Board { get; set; }
        public string Dealer { get; set; } = "";
        public string Vul { get; set; } = "";
        public string[] North { get; set; } = Array.Empty<string>();
        public string[] East { get; set; } = Array.Empty<string>();
        public string[] South { get; set; } = Array.Empty<string>();
        public string[] West { get; set; } = Array.Empty<string>();
        public List<DDData> DD { get; } = new();
    }

    /// <summary>
    /// Joins dealing files to hand records by HandRecID and keys each hand by round and
    /// BoardNoReal.
    /// </summary>
    private static async Task<Dictionary<(int Round, int Board), HandData>> ReadHandsAsync(
        SqlConnection conn, int eventId, CancellationToken ct)
    {
        var hands = new Dictionary<(int, int), HandData>();
        await using var cmd = new SqlCommand("""
        SELECT df.RoundNo, hr.BoardNoReal, hr.Dealer, hr.Vul,
               hr.NorthSpade, hr.NorthHeart, hr.NorthDiamond, hr.NorthClub,
               hr.EastSpade, hr.EastHeart, hr.EastDiamond, hr.EastClub,
               hr.SouthSpade, hr.SouthHeart, hr.SouthDiamond, hr.SouthClub,
               hr.WestSpade, hr.WestHeart, hr.WestDiamond, hr.WestClub,
               hr.MakeNTEast, hr.MakeNTWest, hr.MakeNTSouth, hr.MakeNTNorth,
               hr.MakeEastClub, hr.MakeWestClub, hr.MakeSouthClub, hr.MakeNorthClub,
               hr.MakeEastDiamond, hr.MakeWestDiamond, hr.MakeSouthDiamond, hr.MakeNorthDiamond,
               hr.MakeEastHeart, hr.MakeWestHeart, hr.MakeSouthHeart, hr.MakeNorthHeart,
               hr.MakeEastSpade, hr.MakeWestSpade, hr.MakeSouthSpade, hr.MakeNorthSpade
        FROM DealingFiles df
        JOIN HandRecords hr ON hr.HandRecID=df.HandRecID
        WHERE df.EventID=@event_id
        ORDER BY df.RoundNo, hr.BoardNoReal
        """, conn);
        cmd.Parameters.AddWithValue("@event_id", eventId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The suit column order in the query must match the index order that
            // BoardPayload.ToPayload reads.
            var hand = new HandData
            {
                Round = Int(reader, 0),
                Board = Int(reader, 1),
                Dealer = Str(reader, 2),
                Vul = Str(reader, 3),
                North = new[] { Str(reader, 4), Str(reader, 5), Str(reader, 6), Str(reader, 7) },
                East = new[] { Str(reader, 8), Str(reader, 9), Str(reader, 10), Str(reader, 11) },
                South = new[] { Str(reader, 12), Str(reader, 13), Str(reader, 14), Str(reader, 15) },
                West = new[] { Str(reader, 16), Str(reader, 17), Str(reader, 18), Str(reader, 19) }
            };
            // Within each strain the seats are read in the order E, W, S, N, following the column
            // order of the query; a NULL column adds no entry.
            AddDD(hand.DD, reader, 20, "E", "NT"); AddDD(hand.DD, reader, 21, "W", "NT");
            AddDD(hand.DD, reader, 22, "S", "NT"); AddDD(hand.DD, reader, 23, "N", "NT");
            AddDD(hand.DD, reader, 24, "E", "C"); AddDD(hand.DD, reader, 25, "W", "C");
            AddDD(hand.DD, reader, 26, "S", "C"); AddDD(hand.DD, reader, 27, "N", "C");
            AddDD(hand.DD, reader, 28, "E", "D"); AddDD(hand.DD, reader, 29, "W", "D");
            AddDD(hand.DD, reader, 30, "S", "D"); AddDD(hand.DD, reader, 31, "N", "D");
            AddDD(hand.DD, reader, 32, "E", "H"); AddDD(hand.DD, reader, 33, "W", "H");
            AddDD(hand.DD, reader, 34, "S", "H"); AddDD(hand.DD, reader, 35, "N", "H");
            AddDD(hand.DD, reader, 36, "E", "S"); AddDD(hand.DD, reader, 37, "W", "S");
            AddDD(hand.DD, reader, 38, "S", "S"); AddDD(hand.DD, reader, 39, "N", "S");
            // If two rows share a round and board, the later one overwrites the earlier.
            hands[(hand.Round, hand.Board)] = hand;
        }
        return hands;
    }

    private sealed record DDData(string Seat, string Strain, int Tricks);

    /// <summary>
    /// Stored values of 7 or less have 6 added and larger values are kept as they are: 3 becomes 9,
    /// and 10 stays 10.
    /// </summary>
    private static void AddDD(
        List<DDData> rows,
        SqlDataReader reader,
        int ordinal,
        string seat,
        string strain)
    {
        var value = NullableInt(reader, ordinal);
        if (value == null) return;
        rows.Add(new DDData(seat, strain, value <= 7 ? value.Value + 6 : value.Value));
    }

    /// <summary>
    /// Joins one board's hand record, where one was found, with its sheet rows from all matches.
    /// </summary>
    private sealed class BoardPayload
    {
        public int RoundNumber { get; set; }
        public int BoardNumber { get; set; }
        public string Dealer { get; set; } = "";
        public string Vulnerability { get; set; } = "";
        public HandData? Hand { get; set; }
        public List<MatchSheetRow> Results { get; set; } = new();

        /// <summary>
        /// A missing hand gives empty suit strings and no double-dummy entries. Sorting by seat and
        /// then strain keeps the output order stable for the hash. score_ns is always null.
        /// </summary>
        public object ToPayload() => new
        {
            round_number = RoundNumber,
            board_number = BoardNumber,
            dealer = Dealer,
            vulnerability = Vulnerability,
            hands = new
            {
                north_spades = Hand?.North.ElementAtOrDefault(0) ?? "",
                north_hearts = Hand?.North.ElementAtOrDefault(1) ?? "",
                north_diamonds = Hand?.North.ElementAtOrDefault(2) ?? "",
                north_clubs = Hand?.North.ElementAtOrDefault(3) ?? "",
                east_spades = Hand?.East.ElementAtOrDefault(0) ?? "",
                east_hearts = Hand?.East.ElementAtOrDefault(1) ?? "",
                east_diamonds = Hand?.East.ElementAtOrDefault(2) ?? "",
                east_clubs = Hand?.East.ElementAtOrDefault(3) ?? "",
                south_spades = Hand?.South.ElementAtOrDefault(0) ?? "",
                south_hearts = Hand?.South.ElementAtOrDefault(1) ?? "",
                south_diamonds = Hand?.South.ElementAtOrDefault(2) ?? "",
                south_clubs = Hand?.South.ElementAtOrDefault(3) ?? "",
                west_spades = Hand?.West.ElementAtOrDefault(0) ?? "",
                west_hearts = Hand?.West.ElementAtOrDefault(1) ?? "",
                west_diamonds = Hand?.West.ElementAtOrDefault(2) ?? "",
                west_clubs = Hand?.West.ElementAtOrDefault(3) ?? ""
            },
            double_dummy = (Hand?.DD ?? new List<DDData>())
                .OrderBy(x => x.Seat).ThenBy(x => x.Strain)
                .Select(x => new
                {
                    seat = x.Seat,
                    strain = x.Strain,
                    tricks = x.Tricks
                }).ToList(),
            results = Results.Select(x => new
            {
                ns_team_number = x.PairNS,
                ew_team_number = x.PairEW,
                contract = x.Bid1,
                declarer = x.PlayedBy1,
                lead = x.Lead1,
                result = x.Result1,
                score_ns = (int?)null,
                score = x.Score1
            }).ToList()
        };
    }

    /// <summary>
    /// Produces one payload per round and board in the sheet. The sheet's vulnerability is
    /// preferred and the hand record's is the fallback. The dealer comes only from the hand record.
    /// </summary>
    private static List<BoardPayload> BuildBoards(
        List<MatchSheetRow> sheet,
        Dictionary<(int Round, int Board), HandData> hands) =>
        sheet.GroupBy(x => (x.Round, x.Board)).Select(group =>
        {
            hands.TryGetValue(group.Key, out var hand);
            var first = group.First();
            return new BoardPayload
            {
                RoundNumber = group.Key.Round,
                BoardNumber = group.Key.Board,
                Dealer = hand?.Dealer ?? "",
                Vulnerability = first.Vulnerability != "" ? first.Vulnerability : hand?.Vul ?? "",
                Hand = hand,
                Results = group.OrderBy(x => x.PairNS).ThenBy(x => x.PairEW).ToList()
            };
        }).ToList();

    /// <summary>
    /// Sums each team's VPs over all matches. This sum fills FinalVP only where the source total
    /// was unusable. It then ranks every team by FinalVP, with higher numbers ahead and ties broken
    /// by team number, so RankSource is always Derived.
    /// </summary>
    private static void ApplyDerivedTotalsAndRanks(List<TeamData> teams, List<MatchData> matches)
    {
        // A match naming a team that has no TeamData row makes the indexer throw
        // KeyNotFoundException.
        var derived = teams.ToDictionary(x => x.Number, _ => 0.0);
        foreach (var match in matches)
        {
            derived[match.TeamA] += match.VPForA;
            derived[match.TeamB] += match.VPForB;
        }
        foreach (var team in teams)
            if (team.FinalVP == null)
            {
                team.FinalVP = Math.Round(derived[team.Number], 2);
                team.TotalSource = "Derived";
            }
        var ranked = teams.OrderByDescending(x => x.FinalVP).ThenBy(x => x.Number).ToList();
        for (var i = 0; i < ranked.Count; i++)
        {
            // Equal FinalVP values share a rank and the next rank skips: 30, 30 and 25 give 1, 1
            // and 3.
            ranked[i].FinalRank = i > 0 && ranked[i].FinalVP == ranked[i - 1].FinalVP
                ? ranked[i - 1].FinalRank
                : i + 1;
            ranked[i].RankSource = "Derived";
        }
    }

    private sealed record RoundData(int Number, List<StandingData> Standings);

    /// <summary>
    /// Builds a standings snapshot for each round number found in the source rows. Each snapshot
    /// covers every team and counts all matches that ended by that round.
    /// </summary>
    private static List<RoundData> BuildRounds(
        List<RoundRow> sourceRows,
        List<TeamData> teams,
        List<MatchData> matches)
    {
        var result = new List<RoundData>();
        foreach (var roundNo in sourceRows.Select(x => x.Round).Distinct().OrderBy(x => x))
        {
            var totals = teams.ToDictionary(x => x.Number, _ => 0.0);
            var last = teams.ToDictionary(x => x.Number, _ => 0.0);
            // A cycle match counts only from its end round, so in rounds 5-6 it adds nothing to
            // round 5 and is part of round 6's last VP.
            foreach (var match in matches.Where(x => x.SourceRoundEnd <= roundNo))
            {
                totals[match.TeamA] += match.VPForA;
                totals[match.TeamB] += match.VPForB;
                if (match.SourceRoundEnd == roundNo)
                {
                    last[match.TeamA] += match.VPForA;
                    last[match.TeamB] += match.VPForB;
                }
            }
            // Totals are rounded to two places before comparison, so tiny float differences do not
            // split teams that are tied.
            var ordered = teams.OrderByDescending(x => Math.Round(totals[x.Number], 2)).ThenBy(x => x.Number).ToList();
            var ranks = new Dictionary<int, int>();
            // Ties share a rank and the next rank is skipped, the same scheme as the final ranks.
            for (var i = 0; i < ordered.Count; i++)
                ranks[ordered[i].Number] = i > 0 && Math.Round(totals[ordered[i].Number], 2) == Math.Round(totals[ordered[i - 1].Number], 2)
                    ? ranks[ordered[i - 1].Number] : i + 1;
            result.Add(new RoundData(roundNo, teams.OrderBy(t => t.Number).Select(team => new StandingData(
                team.Number, ranks[team.Number], Math.Round(last[team.Number], 2),
                Math.Round(totals[team.Number], 2))).ToList()));
        }
        return result;
    }

    /// <summary>
    /// NULL becomes "" and other values are trimmed, so blank padding never reaches names or
    /// comparisons.
    /// </summary>
    private static string Str(SqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? "" : Convert.ToString(reader.GetValue(ordinal))?.Trim() ?? "";

    /// <summary>
    /// NULL becomes 0, which the callers treat as an absent team or player number.
    /// </summary>
    private static int Int(SqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));

    private static long Long(SqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal));

    /// <summary>
    /// NULL becomes 0, so a missing VP reads as 0 rather than below the -9000 threshold.
    /// </summary>
    private static double Double(SqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0 : Convert.ToDouble(reader.GetValue(ordinal));

    /// <summary>
    /// Keeps NULL distinct from 0, which scores, IMPs and double-dummy values need.
    /// </summary>
    private static int? NullableInt(SqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal));

    private static double? NullableDouble(SqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToDouble(reader.GetValue(ordinal));

    /// <summary>
    /// NULL is read as false.
    /// </summary>
    private static bool Bool(SqlDataReader reader, int ordinal) =>
        !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal));

    private sealed record PlayerData(int Number, string Name);
    private sealed record LineupData(
        int RoundNumber, int TeamNumber, PlayerData Player1, PlayerData Player2,
        PlayerData Player3, PlayerData Player4);
    /// <summary>
    /// One side's view of one table in one round: Team played Opponent, with For and Against values
    /// from Team's side.
    /// </summary>
    private sealed record RoundRow(
        long ID, int Round, int Table, int HomeAway, int Team, int Opponent,
        int ImpFor, int ImpAgainst, double VPFor, double VPAgainst,
        bool IsBye, bool IsTri, int Threeway)
    {
        /// <summary>
        /// Values at or below -9000 mark a result as not entered; both sides must exceed it.
        /// </summary>
        public bool HasVP => VPFor > -9000 && VPAgainst > -9000;
        /// <summary>
        /// Orders the two team numbers so both sides share a key: team 7 vs 3 gives "3-7".
        /// </summary>
        public string PairKey => $"{Math.Min(Team, Opponent)}-{Math.Max(Team, Opponent)}";
    }
    /// <summary>
    /// One row of the scale: from ImpDiff upward, for a match of Boards boards, the winner gets
    /// VPWin and the loser VPLoss.
    /// </summary>
    private sealed record VPScale(int Boards, int ImpDiff, int VPWin, int VPLoss);
    private sealed record MatchSheetRow(
        int Round, int Board, int PairNS, int PairEW, string Vulnerability,
        string Bid1, string PlayedBy1, string Lead1, string Result1, int? Score1,
        string Bid2, string Result2, int? Score2, int? TeamGain, int? IMPGain,
        int? BoardDatum);
    /// <summary>
    /// One canonical match with team A the lower number. VPs are already divided by 100 and IMPDiff
    /// is from A's side. Rooms and SheetBoards stay empty unless board rows were found.
    /// </summary>
    private sealed class MatchData
    {
        public int TeamA { get; set; }
        public int TeamB { get; set; }
        public double VPForA { get; set; }
        public double VPForB { get; set; }
        public int IMPDiff { get; set; }
        public int SourceRoundStart { get; set; }
        public int SourceRoundEnd { get; set; }
        public int SourceTableNumber { get; set; }
        /// <summary>
        /// These are the source row IDs that make up the match, in ascending order.
        /// </summary>
        public List<long> SourceRowIDs { get; set; } = new();
        /// <summary>
        /// Either "HeadToHead" or "PairedThreeTeamCycle".
        /// </summary>
        public string Format { get; set; } = "HeadToHead";
        public string SourceMatchKey { get; set; } = "";
        public List<RoomData> Rooms { get; } = new();
        public List<SheetBoardData> SheetBoards { get; } = new();

        public object ToPayload() => new
        {
            team_a_number = TeamA,
            team_b_number = TeamB,
            vp_for_a = VPForA,
            vp_for_b = VPForB,
            imp_diff = IMPDiff,
            source_round_start = SourceRoundStart,
            source_round_end = SourceRoundEnd,
            source_table_number = SourceTableNumber,
            source_row_ids = SourceRowIDs,
            format = Format,
            source_match_key = SourceMatchKey,
            rooms = Rooms.Select(x => x.ToPayload()).ToList(),
            sheet_boards = SheetBoards.Select(x => x.ToPayload()).ToList()
        };
    }
    private sealed class RoomData
    {
        public int Index { get; set; }
        public int NSTeam { get; set; }
        public int EWTeam { get; set; }
        public PlayerData NS1 { get; set; } = new(0, "");
        public PlayerData NS2 { get; set; } = new(0, "");
        public PlayerData EW1 { get; set; } = new(0, "");
        public PlayerData EW2 { get; set; } = new(0, "");

        public object ToPayload() => new
        {
            index = Index,
            ns_team_number = NSTeam,
            ew_team_number = EWTeam,
            ns1_number = NS1.Number,
            ns1_name = NS1.Name,
            ns2_number = NS2.Number,
            ns2_name = NS2.Name,
            ew1_number = EW1.Number,
            ew1_name = EW1.Name,
            ew2_number = EW2.Number,
            ew2_name = EW2.Name
        };
    }
    /// <summary>
    /// Splits each signed North-South value into separate NS and EW fields.
    /// </summary>
    private sealed class SheetBoardData
    {
        private readonly MatchSheetRow _row;
        public SheetBoardData(MatchSheetRow row) => _row = row;

        /// <summary>
        /// A positive value goes to the NS field and a negative one is negated into the EW field,
        /// so Score1 = -420 gives ew_score 420. Zero or NULL leaves both fields null, because
        /// lifted comparisons with null are false.
        /// </summary>
        public object ToPayload() => new
        {
            board_number = _row.Board,
            vulnerability = _row.Vulnerability,
            ns_contract = _row.Bid1,
            ns_result = _row.Result1,
            ns_score = _row.Score1 > 0 ? _row.Score1 : null,
            ew_score = _row.Score1 < 0 ? -_row.Score1 : null,
            ew_contract = _row.Bid2,
            ew_result = _row.Result2,
            ns_imps = _row.Score2 > 0 ? _row.Score2 : null,
            ew_imps = _row.Score2 < 0 ? -_row.Score2 : null,
            ns_match_points = _row.TeamGain,
            ns_imp_diff = _row.IMPGain > 0 ? _row.IMPGain : null,
            ew_imp_diff = _row.IMPGain < 0 ? -_row.IMPGain : null,
            raw_score_ref = _row.BoardDatum
        };
    }
    /// <summary>
    /// BuildRounds always fills every field, although the type allows nulls.
    /// </summary>
    private sealed record StandingData(
        int TeamNumber, int? Rank, double? VPLast, double? VPTotal);
}
