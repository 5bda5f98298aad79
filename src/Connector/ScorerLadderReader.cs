/*
 * Reads a LadderSnapshot over one SQL Server connection with three queries: all ladders, all
 * ladder-event rows, and only those calendar rows that some ladder event references. ReadRowsAsync
 * turns each query into dictionaries of column name to value. Each ladder then collects the
 * membership rows with its LadderID, and each record keeps its row alongside the typed fields. The
 * hash is lowercase hex SHA-256 over the JSON of the ladders and calendars only. The generation
 * time is not hashed, so two reads of unchanged tables give the same hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace CydaTra.Connector;

/// <summary>
/// Reads the scorer's ladders, their event memberships and the calendar rows those memberships
/// name, keeping each source row's columns as raw metadata.
/// </summary>
internal sealed class ScorerLadderReader
{
    private readonly ConnectorState _state;

    public ScorerLadderReader(ConnectorState state) => _state = state;

    public async Task<LadderSnapshot> ReadCompleteSnapshotAsync(CancellationToken ct)
    {
        await using var conn = new SqlConnection(_state.SqlConnectionString);
        await conn.OpenAsync(ct);
        // Taken before the queries, in the round-trip format.
        var generation = DateTimeOffset.UtcNow.ToString("o");
        // The ORDER BY clauses fix the list order, and with it the JSON that is hashed, from one
        // read to the next.
        var ladderRows = await ReadRowsAsync(conn,
            "SELECT LadderID, LadderName, SuppliedYear, SuppliedMonth, LadderType FROM Ladders ORDER BY LadderID", ct);
        var membershipRows = await ReadRowsAsync(conn,
            "SELECT LadderID, CalendarID, Session, Weighting, Compulsory FROM LadderEvents ORDER BY LadderID, CalendarID, Session", ct);
        var calendarRows = await ReadRowsAsync(conn, """
            SELECT CalendarID, EventID, CalDate, EventName, EventNight, Division, ValidEvent, IsDeleted
            FROM Calendar WHERE CalendarID IN (SELECT CalendarID FROM LadderEvents) ORDER BY CalendarID
            """, ct);

        var ladders = ladderRows.Select(row => new ScorerLadder(
            "ladder",
            Convert.ToInt32(row["LadderID"]),
            row["LadderName"] as string,
            NullableInt(row["SuppliedYear"]),
            NullableInt(row["SuppliedMonth"]),
            NullableInt(row["LadderType"]),
            row,
            membershipRows.Where(m => Convert.ToInt32(m["LadderID"]) == Convert.ToInt32(row["LadderID"]))
                .Select(m => new LadderMembership(
                    Convert.ToInt32(m["CalendarID"]),
                    NullableInt(m["Session"]),
                    m["Weighting"] is { } weighting ? Convert.ToDecimal(weighting) : null,
                    NullableBool(m["Compulsory"]),
                    m))
                .ToList())).ToList();
        var calendars = calendarRows.Select(row => new LadderCalendar(
            Convert.ToInt32(row["CalendarID"]),
            NullableInt(row["EventID"]),
            row["CalDate"] is DateTime date ? date.ToString("yyyy-MM-dd") : null,
            row["EventName"] as string,
            NullableInt(row["EventNight"]),
            row["Division"] as string,
            NullableBool(row["ValidEvent"]),
            NullableBool(row["IsDeleted"]),
            row)).ToList();

        // The raw rows are inside the hashed records, so a change to any selected column changes
        // the hash.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { ladders, calendars })))).ToLowerInvariant();
        return new LadderSnapshot(ladders, calendars, hash, generation);
    }

    /// <summary>Each row as its columns by name, with NULL as null.</summary>
    private static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(
        SqlConnection conn, string sql, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>();
        await using var cmd = new SqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Convert.ToInt32 accepts other numeric column types, such as a smallint or tinyint.
    /// </summary>
    private static int? NullableInt(object? value) => value is null ? null : Convert.ToInt32(value);

    private static bool? NullableBool(object? value) => value is null ? null : Convert.ToBoolean(value);
}
