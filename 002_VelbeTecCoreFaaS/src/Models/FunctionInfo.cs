/*
 * One element of the gateway's function list, read by ListAsync and re-serialized by
 * ListFunctionsHandler. Every element must include name and image or deserialization throws.
 * Missing counters default to zero.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Core.FaaS.Models;

public sealed class FunctionInfo
{
  [JsonPropertyName("name")]                 public required string Name { get; init; }
  [JsonPropertyName("image")]                public required string Image { get; init; }
  [JsonPropertyName("namespace")]            public string? Namespace { get; init; }
  [JsonPropertyName("replicas")]             public int Replicas { get; init; }
  [JsonPropertyName("availableReplicas")]    public int AvailableReplicas { get; init; }
  [JsonPropertyName("invocationCount")]      public long InvocationCount { get; init; }
  [JsonPropertyName("labels")]               public Dictionary<string, string>? Labels { get; init; }
  [JsonPropertyName("annotations")]          public Dictionary<string, string>? Annotations { get; init; }
}
