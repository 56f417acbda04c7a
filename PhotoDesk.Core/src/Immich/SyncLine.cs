/*
 * Maps a JSON object's type, ack and data fields onto a record, keeping data as an unparsed
 * JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoDesk.Core.Immich;

public sealed record SyncLine(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("ack")] string Ack);
