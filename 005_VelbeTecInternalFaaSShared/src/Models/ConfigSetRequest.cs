/*
 * Request body carrying a game's EOS credentials. Every field is nullable, so a caller may send
 * any subset of them.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Internal.FaaS.Shared.Models;

public sealed class ConfigSetRequest
{
    [JsonPropertyName("eosClientId")]
    public string? EosClientId { get; init; }

    [JsonPropertyName("eosClientSecret")]
    public string? EosClientSecret { get; init; }

    [JsonPropertyName("eosDeploymentId")]
    public string? EosDeploymentId { get; init; }
}
