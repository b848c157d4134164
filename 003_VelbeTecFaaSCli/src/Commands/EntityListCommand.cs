/*
 * Lists a game's entity collections. After exchanging the API key for a bearer token, it posts an
 * empty object to maintenance-list-entities. It then either re-emits the response JSON or renders
 * the entities array as a one-column table.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class EntityListCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = Application.OutputMode.IsJson(args);
        var gameId = Application.ArgParser.RequireValue(args, "--game-id");
        var apiKey = Services.CliAuthService.RequireApiKey(args);

        var token = await Services.CliAuthService.AuthenticateWithApiKeyAsync(http, gameId, apiKey);

        using var request = new HttpRequestMessage(HttpMethod.Post, "maintenance-list-entities")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");

        using var response = await http.SendAsync(request);
        await Application.ErrorRenderer.EnsureSuccessAsync(response, $"list entity collections for game '{gameId}'");

        var responseRaw = await response.Content.ReadAsStringAsync();

        // JSON mode passes the whole response through re-serialized, including any fields besides
        // entities.
        if (jsonMode)
        {
            using var rawDoc = JsonDocument.Parse(responseRaw);
            Console.WriteLine(JsonSerializer.Serialize(rawDoc.RootElement, JsonOptions.Default));
            return 0;
        }

        using var doc = JsonDocument.Parse(responseRaw);

        // A missing entities property, a non-array value and an empty array all produce the same
        // dim "no collections" line instead of an empty table.
        if (!doc.RootElement.TryGetProperty("entities", out var arr) ||
            arr.ValueKind != JsonValueKind.Array ||
            arr.GetArrayLength() == 0)
        {
            Ui.Output.Line(Ui.Output.DimText($"No entity collections for game {gameId}."));
            return 0;
        }

        // The heading shows the array length, e.g. "Entities for g1 (3)" when three names come
        // back.
        Ui.Output.Heading($"Entities for {Ui.Output.Id(gameId)} ({arr.GetArrayLength()})");
        var table = new Ui.Table().AddColumn("Entity", Ui.Table.Align.Left);
        foreach (var item in arr.EnumerateArray())
        {
            // Each element is read as a string; a JSON null becomes an empty row rather than being
            // skipped.
            var entity = item.GetString() ?? string.Empty;
            table.AddRow(Ui.Output.Id(entity));
        }
        table.Render();
        return 0;
    }
}
