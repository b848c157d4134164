/*
 * Asks the gateway's function-list route which functions are deployed, and returns their names as
 * a case-sensitive ordinal set.
 */
using System.Text.Json;

namespace VelbeTec.FaaS.Cli.Application;

internal static class GatewayFunctions
{
    /// <summary>
    /// The names in function-list's reply, a JSON array of objects with a string "name".
    /// </summary>
    internal static async Task<IReadOnlySet<string>> FetchDeployedNamesAsync(HttpClient http, CancellationToken ct)
    {
        using var response = await http.PostAsync("function-list", null, ct);
        await ErrorRenderer.EnsureSuccessAsync(response, "list functions");

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var names = new HashSet<string>(StringComparer.Ordinal);
        // A reply that is not an array gives an empty set, and PublishPlanner then treats every
        // project as a deploy.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return names;
        foreach (var fn in doc.RootElement.EnumerateArray())
        {
            if (fn.TryGetProperty("name", out var name) && name.GetString() is { } value) names.Add(value);
        }
        return names;
    }
}
