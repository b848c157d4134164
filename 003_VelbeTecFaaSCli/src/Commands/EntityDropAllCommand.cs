/*
 * Drops every entity collection of a game. It exchanges the required API key for a bearer token,
 * then posts an empty JSON object to maintenance-drop-all-entities with game id and token headers.
 * It reports the dropped count.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Cli = VelbeTec.FaaS.Cli;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class EntityDropAllCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = Application.OutputMode.IsJson(args);
        var gameId = Application.ArgParser.RequireValue(args, "--game-id");
        var apiKey = Services.CliAuthService.RequireApiKey(args);

        var token = await Services.CliAuthService.AuthenticateWithApiKeyAsync(http, gameId, apiKey);

        using var request = new HttpRequestMessage(HttpMethod.Post, "maintenance-drop-all-entities")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");

        using var response = await http.SendAsync(request);
        await Application.ErrorRenderer.EnsureSuccessAsync(response, $"drop all entity collections for game '{gameId}'");

        var responseRaw = await response.Content.ReadAsStringAsync();

        // The response is parsed before the mode check, so a body that is not valid JSON fails in
        // both modes; JSON mode re-emits the parsed root with JsonOptions.Default.
        using var doc = JsonDocument.Parse(responseRaw);

        if (jsonMode)
        {
            Console.WriteLine(JsonSerializer.Serialize(doc.RootElement, JsonOptions.Default));
            return 0;
        }

        // A missing or non-numeric droppedCount is reported as 0 instead of failing.
        var deleted = doc.RootElement.TryGetProperty("droppedCount", out var d) && d.ValueKind == JsonValueKind.Number
            ? d.GetInt32()
            : 0;

        // The count is formatted with the invariant culture so its text does not depend on the
        // user's locale.
        Ui.Output.Success($"Dropped {Ui.Output.Id(deleted.ToString(System.Globalization.CultureInfo.InvariantCulture))} entity collection(s) for {Ui.Output.Id(gameId)}");
        return 0;
    }
}
