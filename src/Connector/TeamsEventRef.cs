/*
 * Immutable record for an event reference with integer ids, an optional date, a name and an
 * optional division; each property re-declares its parameter to carry a snake_case JSON name.
 */
using System.Text.Json.Serialization;

namespace CydaTra.Connector;

internal sealed record TeamsEventRef(
    int EventId,
    int CalendarId,
    DateTime? Date,
    string EventName,
    string? Division
)
{
    [JsonPropertyName("event_id")] public int EventId { get; init; } = EventId;
    [JsonPropertyName("calendar_id")] public int CalendarId { get; init; } = CalendarId;
    [JsonPropertyName("date")] public DateTime? Date { get; init; } = Date;
    [JsonPropertyName("event_name")] public string EventName { get; init; } = EventName;
    [JsonPropertyName("division")] public string? Division { get; init; } = Division;
}
