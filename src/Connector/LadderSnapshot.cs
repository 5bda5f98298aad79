/*
 * Records that give ladder data a JSON form with snake_case property names. A ScorerLadder carries
 * its memberships inline, and each membership points to a calendar only by CalendarId. The
 * LadderSnapshot keeps ladders and calendars as two flat lists, so a reader joins them through
 * that id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CydaTra.Connector;

/// <summary>
/// Only CalendarId is required; every other field may be null or absent. RawMetadata holds any
/// further values as an untyped dictionary.
/// </summary>
internal sealed record LadderCalendar(
    [property: JsonPropertyName("calendar_id")] int CalendarId,
    [property: JsonPropertyName("played_event_id")] int? PlayedEventId,
    [property: JsonPropertyName("played_date")] string? PlayedDate,
    [property: JsonPropertyName("event_name")] string? EventName,
    [property: JsonPropertyName("event_night")] int? EventNight,
    [property: JsonPropertyName("division")] string? Division,
    [property: JsonPropertyName("valid_event")] bool? ValidEvent,
    [property: JsonPropertyName("is_deleted")] bool? IsDeleted,
    [property: JsonPropertyName("raw_metadata")] IReadOnlyDictionary<string, object?>? RawMetadata);

/// <summary>
/// CalendarId is the join key to LadderCalendar.CalendarId in the snapshot's Calendars list. The
/// calendar row itself is not repeated here.
/// </summary>
internal sealed record LadderMembership(
    [property: JsonPropertyName("calendar_id")] int CalendarId,
    [property: JsonPropertyName("session")] int? Session,
    [property: JsonPropertyName("weighting")] decimal? Weighting,
    [property: JsonPropertyName("compulsory")] bool? Compulsory,
    [property: JsonPropertyName("raw_metadata")] IReadOnlyDictionary<string, object?>? RawMetadata);

/// <summary>
/// Kind and ExternalId are the only non-nullable scalar fields. Memberships lists the calendars
/// this ladder uses.
/// </summary>
internal sealed record ScorerLadder(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("external_id")] int ExternalId,
    [property: JsonPropertyName("display_name")] string? DisplayName,
    [property: JsonPropertyName("supplied_year")] int? SuppliedYear,
    [property: JsonPropertyName("supplied_month")] int? SuppliedMonth,
    [property: JsonPropertyName("ladder_type")] int? LadderType,
    [property: JsonPropertyName("raw_metadata")] IReadOnlyDictionary<string, object?>? RawMetadata,
    [property: JsonPropertyName("memberships")] IReadOnlyList<LadderMembership> Memberships);

/// <summary>
/// Every ladder with the calendar rows its memberships name, read in one pass. Generation is the
/// time of the read; the hash covers ladders and calendars only.
/// </summary>
internal sealed record LadderSnapshot(
    [property: JsonPropertyName("ladders")] IReadOnlyList<ScorerLadder> Ladders,
    [property: JsonPropertyName("calendars")] IReadOnlyList<LadderCalendar> Calendars,
    [property: JsonPropertyName("content_hash")] string ContentHash,
    [property: JsonPropertyName("generation")] string Generation);
