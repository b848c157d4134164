using System.Text.Json;

namespace VelbeTec.FaaS.Cli;

/// <summary>
/// Consolidated JSON serialization options for the CLI: camelCase property
/// names and indented output.
/// </summary>
internal static class JsonOptions
{
    internal static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
}
