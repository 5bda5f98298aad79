namespace CydaTra.Connector;

/// <summary>Sessions captured from cal_events.
/// EventId is the unique session id (PK) — required, real value.
/// Section/Date/EventName may be null where the connector
/// can't supply meaningful values across import types.</summary>
internal sealed record SessionRef(
    int EventId,
    int CalendarId,
    string? Section,
    DateTime? Date,
    string? EventName);
