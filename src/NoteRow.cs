/*
 * NoteRow and DeviceRow give snake_case JSON keys to their C# properties through JsonPropertyName,
 * so System.Text.Json reads and writes rows with exactly these names. A note is identified by
 * ComputerId plus NoteKey, the same pair MonkPaths.Origin builds from a file path.
 */
using System.Text.Json.Serialization;

namespace basictranscription_csharp;

/// <summary>One row of basictranscription_notes: a note of one computer of the account.</summary>
public sealed class NoteRow
{
    [JsonPropertyName("user_id")] public string? UserId { get; set; }
    /// <summary>
    /// ComputerId and NoteKey start as empty strings, so a row read from JSON without these keys
    /// still holds non-null values.
    /// </summary>
    [JsonPropertyName("computer_id")] public string ComputerId { get; set; } = "";
    [JsonPropertyName("computer_name")] public string? ComputerName { get; set; }
    [JsonPropertyName("note_key")] public string NoteKey { get; set; } = "";
    /// <summary>
    /// When the JSON has no kind key, Kind stays "recording".
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "recording";
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("is_rtf")] public bool IsRtf { get; set; }
    /// <summary>
    /// These timestamps are nullable, so a missing or null value reads as null instead of
    /// DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt { get; set; }
    [JsonPropertyName("deleted_at")] public DateTimeOffset? DeletedAt { get; set; }
    [JsonPropertyName("duration_seconds")] public double? DurationSeconds { get; set; }
    [JsonPropertyName("pinned")] public bool Pinned { get; set; }
    [JsonPropertyName("hyper_pinned")] public bool HyperPinned { get; set; }
    [JsonPropertyName("heat")] public DateTimeOffset? Heat { get; set; }
    [JsonPropertyName("layout")] public string? Layout { get; set; }
    [JsonPropertyName("content_hash")] public string? ContentHash { get; set; }
}

/// <summary>One row of basictranscription_devices: the heartbeat of a computer of the account.</summary>
public sealed class DeviceRow
{
    [JsonPropertyName("user_id")] public string? UserId { get; set; }
    [JsonPropertyName("computer_id")] public string ComputerId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "";
    /// <summary>
    /// LastSeen is not nullable. A missing key leaves default(DateTimeOffset), and an explicit JSON
    /// null makes deserialization throw.
    /// </summary>
    [JsonPropertyName("last_seen")] public DateTimeOffset LastSeen { get; set; }
}
