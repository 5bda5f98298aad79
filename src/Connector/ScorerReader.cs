/*
 * Reads a club scoring program's SQL Server database and turns it into a member upload and
 * per-session result packages. Each public method opens its own connection from the connection
 * string in the shared state. ListRecentSessionsAsync passes its work to ListSessionsFromAsync.
 * Session keys built by ExternalKeyFor are turned back into sessions by TryParseExternalKey.
 * BuildPackageAsync runs its queries in order on one connection: standings, section id, board
 * scores, play detail (only when a section id was found), dealing files and hand records. It then
 * hashes the serialized standings, travellers and boards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace CydaTra.Connector;

/// <summary>
/// Reads Bridge Club Scorer's SQL Server database into the package shapes the
/// existing result/member upload pipeline already understands.
/// </summary>
internal sealed class ScorerReader
{
    /// <summary>
    /// Supplies the connection string for every query and the database name that ExternalKeyFor
    /// puts into each session key.
    /// </summary>
    private readonly ConnectorState _state;
    public ScorerReader(ConnectorState state) { _state = state; }

    /// <summary>
    /// Success is reported as true; a failed open throws from OpenAsync rather than returning
    /// false, and the connection is disposed when the method exits.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken ct)
    {
        await using SqlConnection conn = new SqlConnection(_state.SqlConnectionString);
        await conn.OpenAsync(ct);
        return true;
    }

    /// <summary>
    /// Sends one batch that returns two result sets, members first and membership types second, and
    /// reads them in that order on one reader. The display name joins KnownAs and Surname with a
    /// space and trims the result, so a missing part leaves no stray space: "Ann" with a null
    /// surname gives "Ann".
    /// </summary>
    public async Task<MemberUpload> ReadMembersAsync(CancellationToken ct)
    {
        var members = new List<ScorerMember>();
        var types = new List<ScorerMembershipType>();
        await using var conn = new SqlConnection(_state.SqlConnectionString);
        await conn.OpenAsync(ct);
        // The timestamp is taken once, after the connection opens and before the query runs, and
        // is passed both as an ISO 8601 "o" string and as a value.
        DateTimeOffset observed = DateTimeOffset.UtcNow;
        await using var cmd = new SqlCommand(
            "SELECT Compno,\r\n" +
            "  LTRIM(RTRIM(ISNULL(KnownAs,'') + ' ' + ISNULL(Surname,''))) AS DisplayName,\r\n" +
            "  ISNULL(Grade,'') AS Grade,\r\n  Class, RecordStatus\r\n" +
            "FROM Bridmem WHERE Compno > 0\r\nORDER BY Compno, Surname, KnownAs;\r\n\r\n" +
            "SELECT Code, Description FROM MemType ORDER BY Code, Description;",
            conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // GetInt32 and GetString need Compno to be an int column and the other columns to be
            // strings. A null name or grade becomes "", while a null class or record status stays
            // null.
            members.Add(new ScorerMember(
                reader.GetInt32(0),
                reader.IsDBNull(1) ? "" : reader.GetString(1).Trim(),
                reader.IsDBNull(2) ? "" : reader.GetString(2).Trim(),
                reader.IsDBNull(3) ? null : reader.GetString(3).Trim(),
                reader.IsDBNull(4) ? null : reader.GetString(4).Trim()));
        }
        // NextResultAsync moves the reader past the member rows to the second SELECT; if the batch
        // gave no second result set, the member list is discarded with an exception.
        if (!await reader.NextResultAsync(ct)) throw new InvalidOperationException("Scorer membership type lookup was not returned.");
        while (await reader.ReadAsync(ct))
        {
            types.Add(new ScorerMembershipType(
                reader.IsDBNull(0) ? null : reader.GetString(0).Trim(),
                reader.IsDBNull(1) ? null : reader.GetString(1).Trim()));
        }
        return new MemberUpload(observed.ToString("o"), observed, members, types);
    }

    /// Sessions held in the last N days, newest first.
    public async Task<List<SessionRef>> ListRecentSessionsAsync(int days, CancellationToken ct)
    {
        // Math.Abs makes -7 behave like 7. With days = 7 the cut-off is seven days before the
        // local date at midnight, and ascending is false so the newest sessions come first.
        DateTime from = DateTime.Today.AddDays(-Math.Abs(days));
        return await ListSessionsFromAsync(from, ascending: false, ct);
    }

    /// <summary>
    /// The inner join to PairData with DISTINCT yields one row per section that has pair data, so
    /// calendar entries with no pairs are left out. A null ValidEvent counts as valid and a null
    /// IsDeleted counts as not deleted. The sort direction is interpolated only from the two fixed
    /// literals, and the date is passed as a parameter.
    /// </summary>
    public async Task<List<SessionRef>> ListSessionsFromAsync(DateTime fromDate, bool ascending, CancellationToken ct)
    {
        var list = new List<SessionRef>();
        await using var conn = new SqlConnection(_state.SqlConnectionString);
        await conn.OpenAsync(ct);
        string dir = ascending ? "ASC" : "DESC";
        string sql = $@"SELECT DISTINCT c.EventID, c.CalendarID, pd.Section, c.CalDate, c.EventName
FROM Calendar c
INNER JOIN PairData pd ON pd.EventID = c.EventID AND pd.CalendarID = c.CalendarID
WHERE c.CalDate >= @from
  AND (c.ValidEvent = 1 OR c.ValidEvent IS NULL)
  AND (c.IsDeleted = 0 OR c.IsDeleted IS NULL)
ORDER BY c.CalDate {dir}, c.EventID {dir}, c.CalendarID {dir}, pd.Section {dir}";
        await using var cmd = new SqlCommand(sql, conn);
        // Dropping the time part puts the whole first day inside the range.
        cmd.Parameters.AddWithValue("@from", fromDate.Date);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            list.Add(new SessionRef(
                ToInt32(reader.GetValue(0)),
                ToInt32(reader.GetValue(1)),
                reader.IsDBNull(2) ? "" : reader.GetString(2).Trim(),
                reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                reader.IsDBNull(4) ? "" : reader.GetString(4).Trim()));
        }
        return list;
    }

    /// The external key a session is identified by.
    public string ExternalKeyFor(SessionRef session)
        => $"clubscorer~{_state.SqlDatabase}~{session.Date?.ToString("yyyy-MM-dd") ?? ""}~{session.EventId}~{session.CalendarId}~{session.Section}";

    /// <summary>
    /// Reverses the ExternalKeyFor format by position. Parts 0 and 1 are not checked, a date that
    /// will not parse (including an empty one) gives null, and the event and calendar ids must be
    /// integers or the result is null. Everything from part 5 on is joined back with '~', so a
    /// section that itself contains '~' survives. Example: "clubscorer~Club~~12~3~A" gives event
    /// 12, calendar 3, section "A", no date and an empty event name.
    /// </summary>
    public SessionRef? TryParseExternalKey(string key)
    {
        var parts = key.Split('~');
        if (parts.Length < 6) return null;
        if (!int.TryParse(parts[3], out int eventId)) return null;
        if (!int.TryParse(parts[4], out int calendarId)) return null;
        DateTime? date = null;
        if (DateTime.TryParse(parts[2], out DateTime d)) date = d;
        string section = parts.Length > 5 ? string.Join("~", parts.Skip(5)) : "";
        return new SessionRef(eventId, calendarId, section, date, "");
    }

    /// Build one session's result package.
    public async Task<Dictionary<string, object?>> BuildPackageAsync(SessionRef session, CancellationToken ct)
    {
        // All of the queries below share this one connection. Each reader is disposed at the end
        // of its block, before the next command runs, because SqlClient refuses a new command
        // while a reader is still open on the connection.
        await using var conn = new SqlConnection(_state.SqlConnectionString);
        await conn.OpenAsync(ct);

        // Standings =====================================================
        var standingRows = new List<StandingRow>();
        // NSPair equal to 1 marks a North-South pair and anything else, including null, counts as
        // East-West. A null percentage becomes 0, while a null placing stays null.
        await using (var cmd = new SqlCommand(@"SELECT PairNo, NSPair, Player1Name, Player2Name, Player1No, Player2No,
       PairSessionPercent, PairSectionPlacing
FROM PairData WHERE EventID=@e AND CalendarID=@c AND Section=@s
ORDER BY PairNo", conn))
        {
            cmd.Parameters.AddWithValue("@e", session.EventId);
            cmd.Parameters.AddWithValue("@c", session.CalendarId);
            cmd.Parameters.AddWithValue("@s", session.Section);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                int pair = ToInt32(r.GetValue(0));
                bool isNs = !r.IsDBNull(1) && ToInt32(r.GetValue(1)) == 1;
                string p1 = r.IsDBNull(2) ? "" : r.GetString(2).Trim();
                string p2 = r.IsDBNull(3) ? "" : r.GetString(3).Trim();
                // The player numbers are read as text and parsed, and the parse results are
                // ignored, so a null or non-numeric player number becomes 0.
                int.TryParse(r.IsDBNull(4) ? "" : Convert.ToString(r.GetValue(4)), out int no1);
                int.TryParse(r.IsDBNull(5) ? "" : Convert.ToString(r.GetValue(5)), out int no2);
                double pct = r.IsDBNull(6) ? 0 : Convert.ToDouble(r.GetValue(6));
                int? rank = r.IsDBNull(7) ? null : ToInt32(r.GetValue(7));
                standingRows.Add(new StandingRow
                {
                    PairNumber = pair, IsNs = isNs,
                    NamesRaw = $"{p1} / {p2}",
                    Player1Name = p1,
                    Player2Name = p2,
                    Player1No = no1, Player2No = no2,
                    Percentage = pct, Rank = rank,
                });
            }
        }

        // Section id ====================================================
        int sectionId = 0;
        // Matches the section letter against the first character of the section text or the whole
        // text; an empty section matches any row for the event. If no row is found, sectionId
        // stays 0 and the play-detail merge below is skipped.
        await using (var cmd = new SqlCommand(@"SELECT TOP 1 ID FROM Section WHERE EventID=@e AND CalendarID=@c
  AND (Letter=LEFT(@s,1) OR Letter=@s OR @s='')", conn))
        {
            cmd.Parameters.AddWithValue("@e", session.EventId);
            cmd.Parameters.AddWithValue("@c", session.CalendarId);
            cmd.Parameters.AddWithValue("@s", session.Section);
            object? id = await cmd.ExecuteScalarAsync(ct);
            if (id != null && id != DBNull.Value) sectionId = ToInt32(id);
        }

        // Keying on (Board, NS, EW) rather than just Board keeps every row
        // played on a board instead of last-write-wins.
        var travByKey = new Dictionary<(int Board, int Ns, int Ew), TravellerRow>();

        // BoardScores is filtered by section text, but PairXMLResult further down is filtered by
        // the numeric section id found above.
        await using (var cmd = new SqlCommand(@"SELECT BoardNo, NSNo, EWNo, NSScore, EWScore, NSMP, EWMP
FROM BoardScores WHERE EventID=@e AND CalendarID=@c AND Section=@s", conn))
        {
            cmd.Parameters.AddWithValue("@e", session.EventId);
            cmd.Parameters.AddWithValue("@c", session.CalendarId);
            cmd.Parameters.AddWithValue("@s", session.Section);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var tr = new TravellerRow
                {
                    BoardNumber = ToInt32(r.GetValue(0)),
                    NsPair = ToInt32(r.GetValue(1)),
                    EwPair = ToInt32(r.GetValue(2)),
                    NsScore = r.IsDBNull(3) ? null : ToInt32(r.GetValue(3)),
                    EwScore = r.IsDBNull(4) ? null : ToInt32(r.GetValue(4)),
                    NsMp = r.IsDBNull(5) ? null : Convert.ToDouble(r.GetValue(5)),
                    EwMp = r.IsDBNull(6) ? null : Convert.ToDouble(r.GetValue(6)),
                };
                // If two score rows share the same board, NS and EW numbers, the later row
                // replaces the earlier one.
                travByKey[(tr.BoardNumber, tr.NsPair, tr.EwPair)] = tr;
            }
        }

        // Richer play data lives in PairXMLResult (declarer, contract, lead,
        // result) when available — merge it into the traveller rows.
        if (sectionId > 0)
        {
            // A row whose board and pairs are missing from BoardScores becomes a new traveller
            // with null scores. A null pair number becomes 0, and HasVariablePairDirections
            // ignores pair 0.
            await using var cmd = new SqlCommand(@"SELECT Board, PairNS, PairEW, Declarer, Contract, LeadCard, Result
FROM PairXMLResult WHERE EventID=@e AND CalendarID=@c AND Section=@sid", conn);
            cmd.Parameters.AddWithValue("@e", session.EventId);
            cmd.Parameters.AddWithValue("@c", session.CalendarId);
            cmd.Parameters.AddWithValue("@sid", sectionId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                int b = ToInt32(r.GetValue(0));
                int nsP = r.IsDBNull(1) ? 0 : ToInt32(r.GetValue(1));
                int ewP = r.IsDBNull(2) ? 0 : ToInt32(r.GetValue(2));
                var key = (b, nsP, ewP);
                if (!travByKey.TryGetValue(key, out var tr))
                {
                    tr = new TravellerRow { BoardNumber = b, NsPair = nsP, EwPair = ewP };
                    travByKey[key] = tr;
                }
                tr.Declarer = r.IsDBNull(3) ? "" : Convert.ToString(r.GetValue(3))?.Trim() ?? "";
                string contract = r.IsDBNull(4) ? "" : Convert.ToString(r.GetValue(4))?.Trim() ?? "";
                string leadRaw = r.IsDBNull(5) ? "" : Convert.ToString(r.GetValue(5))?.Trim() ?? "";
                string resultRaw = r.IsDBNull(6) ? "" : Convert.ToString(r.GetValue(6))?.Trim() ?? "";
                // Spaces go from real contracts only, so a "Not Played" contract is still recognised.
                tr.ContractRaw = IsNotPlayedText(contract) ? contract : contract.Replace(" ", "", StringComparison.Ordinal);
                tr.LeadRaw = leadRaw;
                tr.ResultRaw = resultRaw;
            }
        }

        // Howell movement is inferred from whether a pair ever sits both
        // N-S and E-W across the travellers.
        bool duplicatePairNumbers = standingRows
            .GroupBy(row => row.PairNumber)
            .Any(group => group.Count() > 1);
        // If any pair number appears twice in the standings, as with NS 1 and EW 1 in a Mitchell,
        // a number alone cannot tell which pair sat where, so the check is skipped and Mitchell is
        // assumed. Otherwise, pair 3 sitting NS on board 1 and EW on board 5 makes the movement
        // Howell.
        bool variableDirections = !duplicatePairNumbers && HasVariablePairDirections(travByKey.Values);
        string movement = variableDirections ? "Howell" : "Mitchell";
        // The property names of these anonymous objects become the JSON keys of each standing, and
        // their order feeds the content hash.
        var standings = standingRows.Select(row => new
        {
            pair = row.PairNumber,
            // Direction is only given when pairs keep a fixed direction.
            direction = variableDirections ? "" : (row.IsNs ? "NS" : "EW"),
            names_raw = row.NamesRaw,
            player1_name = row.Player1Name,
            player2_name = row.Player2Name,
            player1_no = row.Player1No,
            player2_no = row.Player2No,
            percentage = row.Percentage,
            rank = row.Rank,
        }).ToList();

        // Travellers are sorted by board, then NS pair, then EW pair, so the same data always
        // serializes in the same order and gives the same hash.
        var boardNumbersSeen = new HashSet<int>();
        var travellers = new List<object>(travByKey.Count);
        foreach (var t in travByKey.Values.OrderBy(t => t.BoardNumber).ThenBy(t => t.NsPair).ThenBy(t => t.EwPair))
        {
            // This changes the traveller row itself before it is copied into the output object.
            NormaliseNotPlayed(t);
            boardNumbersSeen.Add(t.BoardNumber);
            travellers.Add(new
            {
                board = t.BoardNumber,
                ns = t.NsPair,
                ew = t.EwPair,
                declarer = t.Declarer,
                contract_raw = t.ContractRaw,
                result_raw = t.ResultRaw,
                lead_raw = t.LeadRaw,
                ns_score = t.NsScore,
                ew_score = t.EwScore,
                ns_mp = t.NsMp,
                ew_mp = t.EwMp,
            });
        }
        // Every board that has a traveller first gets a placeholder with an empty dealer and
        // vulnerability. A hand record for that board replaces the placeholder, and a hand record
        // for a board with no traveller adds a new entry.
        var boardsByNo = new Dictionary<int, object>();
        foreach (int bn in boardNumbersSeen.OrderBy(x => x))
        {
            boardsByNo[bn] = new { number = bn, dealer = "", vul = "" };
        }

        // Hand layout per board ==========================================
        // PairXMLResult gives what happened at the table; HandRecords gives
        // what was actually dealt. The session's hand records are found
        // through its DealingFiles rows, and each hand is tied to its board
        // by BoardNoReal.
        var handRecIds = new List<Guid>();
        // Dealing files are looked up by event and calendar only, so hand records for every
        // section of the event are included. Null ids are skipped.
        await using (var cmd = new SqlCommand(
            "SELECT HandRecID FROM DealingFiles WHERE EventID=@e AND CalendarID=@c", conn))
        {
            cmd.Parameters.AddWithValue("@e", session.EventId);
            cmd.Parameters.AddWithValue("@c", session.CalendarId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                if (!r.IsDBNull(0)) handRecIds.Add(r.GetGuid(0));
            }
        }
        if (handRecIds.Count > 0)
        {
            // Each id gets its own parameter, @h0, @h1 and so on, so no id is written into the SQL
            // text. Two ids give "IN (@h0,@h1)".
            string idList = string.Join(",", handRecIds.Select((id, index) => $"@h{index}"));
            string handsSql =
                "SELECT BoardNoReal, Dealer, Vul,\r\n" +
                "  NorthSpade, NorthHeart, NorthDiamond, NorthClub,\r\n" +
                "  EastSpade, EastHeart, EastDiamond, EastClub,\r\n" +
                "  SouthSpade, SouthHeart, SouthDiamond, SouthClub,\r\n" +
                "  WestSpade, WestHeart, WestDiamond, WestClub,\r\n" +
                "  MakeNTNorth, MakeNTEast, MakeNTSouth, MakeNTWest,\r\n" +
                "  MakeNorthSpade, MakeEastSpade, MakeSouthSpade, MakeWestSpade,\r\n" +
                "  MakeNorthHeart, MakeEastHeart, MakeSouthHeart, MakeWestHeart,\r\n" +
                "  MakeNorthDiamond, MakeEastDiamond, MakeSouthDiamond, MakeWestDiamond,\r\n" +
                "  MakeNorthClub, MakeEastClub, MakeSouthClub, MakeWestClub\r\n" +
                "FROM HandRecords WHERE HandRecID IN (" + idList + ")";
            await using var cmd = new SqlCommand(handsSql, conn);
            for (int index = 0; index < handRecIds.Count; index++)
            {
                cmd.Parameters.AddWithValue($"@h{index}", handRecIds[index]);
            }
            await using var r = await cmd.ExecuteReaderAsync(ct);

            // Deals stay as HandRecords recorded them.
            while (await r.ReadAsync(ct))
            {
                // Hand records with no real board number (0 or below, or null through ToInt32) are
                // dropped. A later hand record for the same board replaces an earlier one.
                int boardNo = ToInt32(r.GetValue(0));
                if (boardNo <= 0) continue;
                var makes = new List<object>();
                // ord is a column index in the SELECT above, and a null column adds no entry.
                // Example: 3 becomes 9 tricks, 10 stays 10, and 0 becomes 6.
                void addMake(string seat, string strain, int ord)
                {
                    if (r.IsDBNull(ord)) return;
                    int tricks = ToInt32(r.GetValue(ord));
                    // Values up to 7 are taken as a level over book and shifted
                    // by six; larger values are taken as trick counts already.
                    int level = tricks > 7 ? tricks : tricks + 6;
                    makes.Add(new { seat, strain, level });
                }
                // Columns 19 to 38 follow the SELECT order: no-trumps first, then spades, hearts,
                // diamonds and clubs, each for North, East, South and West.
                addMake("N", "NT", 19); addMake("E", "NT", 20); addMake("S", "NT", 21); addMake("W", "NT", 22);
                addMake("N", "S", 23); addMake("E", "S", 24); addMake("S", "S", 25); addMake("W", "S", 26);
                addMake("N", "H", 27); addMake("E", "H", 28); addMake("S", "H", 29); addMake("W", "H", 30);
                addMake("N", "D", 31); addMake("E", "D", 32); addMake("S", "D", 33); addMake("W", "D", 34);
                addMake("N", "C", 35); addMake("E", "C", 36); addMake("S", "C", 37); addMake("W", "C", 38);
                boardsByNo[boardNo] = new
                {
                    number = boardNo,
                    dealer = r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1)),
                    vul = r.IsDBNull(2) ? "" : Convert.ToString(r.GetValue(2)),
                    north_spade = Str(r, 3), north_heart = Str(r, 4), north_diamond = Str(r, 5), north_club = Str(r, 6),
                    east_spade = Str(r, 7), east_heart = Str(r, 8), east_diamond = Str(r, 9), east_club = Str(r, 10),
                    south_spade = Str(r, 11), south_heart = Str(r, 12), south_diamond = Str(r, 13), south_club = Str(r, 14),
                    west_spade = Str(r, 15), west_heart = Str(r, 16), west_diamond = Str(r, 17), west_club = Str(r, 18),
                    makes,
                };
            }
        }
        // Boards are ordered by number, which keeps the serialized payload, and so the hash, the
        // same from run to run.
        var boards = boardsByNo.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
        string eventDateText = session.Date?.ToString("yyyy-MM-dd") ?? "";
        var externalKey = ExternalKeyFor(session);
        var payload = new
        {
            standings, travellers, boards,
        };
        // Only standings, travellers and boards are hashed, so changing the event name, date, key
        // or movement leaves the hash unchanged. The JSON follows the property order of the
        // anonymous types, and the result is 64 lowercase hex characters.
        var canonicalPayload = JsonSerializer.Serialize(payload);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalPayload))).ToLowerInvariant();

        // The club number is always sent as an empty string.
        return new Dictionary<string, object?>
        {
            ["external_event_key"] = externalKey,
            ["event_name"] = session.EventName,
            ["event_date"] = eventDateText,
            ["club_number"] = "",
            ["section"] = session.Section,
            ["movement"] = movement,
            ["content_hash"] = hash,
            ["standings"] = standings,
            ["boards"] = boards,
            ["travellers"] = travellers,
        };
    }


    /// <summary>
    /// Holds one PairData row until the movement is known, because the direction written into the
    /// output depends on it.
    /// </summary>
    private sealed class StandingRow
    {
        public int PairNumber { get; set; }
        public bool IsNs { get; set; }
        public string NamesRaw { get; set; } = "";
        public string Player1Name { get; set; } = "";
        public string Player2Name { get; set; } = "";
        public int Player1No { get; set; }
        public int Player2No { get; set; }
        public double Percentage { get; set; }
        public int? Rank { get; set; }
    }

    /// <summary>
    /// A reference type, so the play-detail merge updates the entry already stored in the
    /// dictionary rather than a copy.
    /// </summary>
    private sealed class TravellerRow
    {
        public int BoardNumber { get; set; }
        public int NsPair { get; set; }
        public int EwPair { get; set; }
        public int? NsScore { get; set; }
        public int? EwScore { get; set; }
        public double? NsMp { get; set; }
        public double? EwMp { get; set; }
        public string Declarer { get; set; } = "";
        public string ContractRaw { get; set; } = "";
        public string LeadRaw { get; set; } = "";
        public string ResultRaw { get; set; } = "";
    }

    /// Scorer's not-played score sentinels: -9999/-9998/9998/9999.
    private static bool IsSentinelScore(int? n)
        => n is (-9999) or (-9998) or 9998 or 9999;

    /// <summary>
    /// Null or blank text is not a not-played mark. Text is trimmed and compared without regard to
    /// case, so "np " is one, and "-9999" is caught through the sentinel check.
    /// </summary>
    private static bool IsNotPlayedText(string? s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return false;
        if (int.TryParse(s, out int n) && IsSentinelScore(n)) return true;
        return s.Equals("Not Played", StringComparison.OrdinalIgnoreCase)
            || s.Equals("NP", StringComparison.OrdinalIgnoreCase)
            || s.Equals("No Play", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any one signal is enough: a sentinel score on either side, or not-played text in the result
    /// or contract. Only the sentinel scores are cleared, and the contract is emptied only when it
    /// is itself a not-played mark. Example: scores 9999 and -9999 with contract "3NT" give null
    /// scores, contract "3NT" and result "Not Played".
    /// </summary>
    private static void NormaliseNotPlayed(TravellerRow row)
    {
        // A scorecard that's flagged not-played either numerically (sentinel
        // score) or textually (ResultRaw / ContractRaw). Wipe the sentinel
        // scores and set the result text to the canonical "not played" string.
        if (!IsSentinelScore(row.NsScore) && !IsSentinelScore(row.EwScore)
            && !IsNotPlayedText(row.ResultRaw) && !IsNotPlayedText(row.ContractRaw)) return;
        if (IsSentinelScore(row.NsScore)) row.NsScore = null;
        if (IsSentinelScore(row.EwScore)) row.EwScore = null;
        if (IsNotPlayedText(row.ContractRaw)) row.ContractRaw = "";
        row.ResultRaw = "Not Played";
    }

    /// <summary>
    /// Turns a null column into "" and trims any other value after converting it to text.
    /// </summary>
    private static string Str(SqlDataReader r, int i)
        => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i))?.Trim() ?? "";

    /// <summary>
    /// Bit 1 records that a pair sat NS and bit 2 that it sat EW, so a value of 0b11 means the pair
    /// sat both ways. Pair numbers of 0 or below are not counted.
    /// </summary>
    private static bool HasVariablePairDirections(IEnumerable<TravellerRow> travellers)
    {
        var sides = new Dictionary<int, byte>();
        foreach (var traveller in travellers)
        {
            if (traveller.NsPair > 0)
            {
                sides.TryGetValue(traveller.NsPair, out byte flags);
                sides[traveller.NsPair] = (byte)(flags | 1);
            }
            if (traveller.EwPair > 0)
            {
                sides.TryGetValue(traveller.EwPair, out byte flags);
                sides[traveller.EwPair] = (byte)(flags | 2);
            }
        }
        return sides.Values.Any(flags => flags == 0b11);
    }

    /// <summary>
    /// Null and DBNull give 0. A long outside the int range throws OverflowException through the
    /// checked cast, and decimal, double and float are truncated toward zero, so 2.9 gives 2. Text
    /// that will not parse gives 0, and any other type is converted to text first and then parsed.
    /// </summary>
    private static int ToInt32(object o)
        => o == null || o == DBNull.Value ? 0 : o switch
        {
            int i => i,
            short s => s,
            byte b => b,
            long l => checked((int)l),
            bool b => b ? 1 : 0,
            decimal d => (int)d,
            double d => (int)d,
            float f => (int)f,
            string text => int.TryParse(text, out int n) ? n : 0,
            _ => int.TryParse(Convert.ToString(o), out int n) ? n : 0,
        };
}
