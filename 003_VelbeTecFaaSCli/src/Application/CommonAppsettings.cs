using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelbeTec.FaaS.Cli.Application;

/// <summary>
/// appsettings.Common.json at the solution root holds the settings every function of the
/// solution shares.
/// </summary>
internal static class CommonAppsettings
{
    internal const string FileName = "appsettings.Common.json";

    /// <summary>
    /// VelbeTec:GameId, or null when the file, the key or a string value is missing.
    /// </summary>
    internal static string? ReadGameId(string solutionDir)
    {
        var path = Path.Combine(solutionDir, FileName);
        if (!File.Exists(path)) return null;

        try
        {
            var gameId = JsonNode.Parse(File.ReadAllText(path))?["VelbeTec"]?["GameId"] as JsonValue;
            return gameId != null && gameId.TryGetValue<string>(out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
