/*
 * One serializer options instance shared by all callers: camelCase names when writing,
 * case-insensitive names when reading, and null properties omitted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Internal.FaaS.Shared;

public static class SharedJsonOptions
{
    /// <summary>
    /// After first use the options become read-only, and changing them then throws.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
