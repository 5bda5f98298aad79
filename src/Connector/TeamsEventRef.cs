using System.Text.Json.Serialization;

namespace CydaTra.Connector;

/// <summary>
/// The JSON names use snake_case to match the service payload; Date and Division may be absent or
/// null, while EventName is expected.
/// </summary>
internal sealed record TeamsEventRef(
    [property: JsonPropertyName("event_id")] int EventId,
    [property: JsonPropertyName("calendar_id")] int CalendarId,
    [property: JsonPropertyName("date")] DateTime? Date,
    [property: JsonPropertyName("event_name")] string EventName,
    [property: JsonPropertyName("division")] string? Division
)
{
    public int EventId { get; init; } = EventId;
    public int CalendarId { get; init; } = CalendarId;
    public DateTime? Date { get; init; } = Date;
    public string EventName { get; init; } = EventName;
    public string? Division { get; init; } = Division;
}
