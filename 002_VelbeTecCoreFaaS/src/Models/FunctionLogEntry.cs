/*
 * One line of the gateway's newline-delimited log stream. The text fields default to empty
 * strings, so a field absent from the line leaves them non-null.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Core.FaaS.Models;

public sealed class FunctionLogEntry
{
  [JsonPropertyName("timestamp")] public DateTimeOffset Timestamp { get; set; }
  [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
  [JsonPropertyName("instance")] public string Instance { get; set; } = string.Empty;
  [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
}
