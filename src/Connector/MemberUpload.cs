using System.Text.Json.Serialization;

namespace CydaTra.Connector;

/// <summary>
/// One read of the scorer's members and membership types, as uploaded. The id is the observed time
/// in the round-trip format, so two reads never share one.
/// </summary>
internal sealed record MemberUpload(
    [property: JsonPropertyName("upload_id")] string UploadId,
    [property: JsonPropertyName("observed_at")] DateTimeOffset ObservedAt,
    [property: JsonPropertyName("members")] IReadOnlyList<ScorerMember> Members,
    [property: JsonPropertyName("membership_types")] IReadOnlyList<ScorerMembershipType> MembershipTypes)
{
    [JsonPropertyName("member_count")] public int MemberCount => Members.Count;
    [JsonPropertyName("schema_version")] public string SchemaVersion => "members-v1";
}

internal sealed record ScorerMember(
    [property: JsonPropertyName("compno")] int Compno,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("grade")] string Grade,
    [property: JsonPropertyName("class")] string? Class,
    [property: JsonPropertyName("record_status")] string? RecordStatus);

internal sealed record ScorerMembershipType(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("description")] string? Description);
