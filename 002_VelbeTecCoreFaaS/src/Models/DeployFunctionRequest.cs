/*
 * Body sent to the gateway for both deploy (POST) and update (PUT), and the same shape the deploy
 * and update handlers accept from clients. Service and Image are required when deserializing. Null
 * optional members are omitted when FaasGateway serializes.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Core.FaaS.Models;

public sealed class DeployFunctionRequest
{
  [JsonPropertyName("service")]     public required string Service { get; init; }
  [JsonPropertyName("image")]       public required string Image { get; init; }
  [JsonPropertyName("namespace")]   public string? Namespace { get; init; }
  [JsonPropertyName("environment")] public Dictionary<string, string>? Environment { get; init; }
  [JsonPropertyName("labels")]      public Dictionary<string, string>? Labels { get; init; }
  [JsonPropertyName("annotations")] public Dictionary<string, string>? Annotations { get; init; }
  [JsonPropertyName("secrets")]     public List<string>? Secrets { get; init; }
  /// <summary>
  /// Limits and Requests share FunctionResources, whose memory and cpu values are passed through as
  /// unparsed strings.
  /// </summary>
  [JsonPropertyName("limits")]      public FunctionResources? Limits { get; init; }
  [JsonPropertyName("requests")]    public FunctionResources? Requests { get; init; }
  /// <summary>
  /// A bool is never null, so this field is always written, as false when unset.
  /// </summary>
  [JsonPropertyName("readOnlyRootFilesystem")]  public bool ReadOnlyRootFilesystem { get; init; }
}

public sealed class FunctionResources
{
  [JsonPropertyName("memory")]   public string? Memory { get; init; }
  [JsonPropertyName("cpu")]      public string? Cpu { get; init; }
}
