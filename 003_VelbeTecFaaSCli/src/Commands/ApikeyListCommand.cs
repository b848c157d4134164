/*
 * Lists a game's API keys. RunAsync first obtains a debug-grant access token from CliAuthService,
 * then posts to apikey-list with the game id and bearer headers, stopping through ErrorRenderer on
 * a non-success status. In JSON mode the parsed body is written back out using
 * JsonOptions.Default. Otherwise the items array becomes a three-column table.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Application;
using VelbeTec.FaaS.Cli.Services;
using VelbeTec.FaaS.Cli.Ui;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class ApikeyListCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        bool jsonMode = OutputMode.IsJson(args);
        string gameId = ArgParser.RequireValue(args, "--game-id");

        string accessToken = await CliAuthService.AuthenticateAsync(http, gameId);

        using HttpRequestMessage request = new(HttpMethod.Post, "apikey-list");
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);

        using HttpResponseMessage response = await http.SendAsync(request);
        await ErrorRenderer.EnsureSuccessAsync(response, $"list API keys for game '{gameId}'");

        string json = await response.Content.ReadAsStringAsync();

        if (jsonMode)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            Console.WriteLine(JsonSerializer.Serialize(doc.RootElement, JsonOptions.Default));
            return 0;
        }

        using JsonDocument parsed = JsonDocument.Parse(json);
        JsonElement root = parsed.RootElement;
        // A missing items property, a non-array value and an empty array all print the same dim
        // notice and exit with 0.
        if (!root.TryGetProperty("items", out JsonElement list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
        {
            Output.Line(Output.DimText($"No API keys for game {gameId}."));
            return 0;
        }

        Output.Heading($"API keys for {Output.Id(gameId)} ({list.GetArrayLength()})");
        // Rows show the name when the upstream returned one, with a dim “—” placeholder otherwise.
        Table table = new Table()
            .AddColumn("Key ID")
            .AddColumn("Name")
            .AddColumn("Created");
        foreach (JsonElement item in list.EnumerateArray())
        {
            // Each item must carry keyId, because GetProperty throws when it is absent. A missing
            // name or createdAt only falls back to the dash.
            string keyId = item.GetProperty("keyId").GetString() ?? string.Empty;
            string name = item.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String
                ? (n.GetString() ?? string.Empty)
                : Output.DimText("—");
            // The timestamp is parsed with the invariant culture and printed in its own offset as
            // year-month-day hour:minute. Text that fails to parse shows the dash rather than
            // raising an error.
            string createdAt = item.TryGetProperty("createdAt", out JsonElement c) && c.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(c.GetString(), CultureInfo.InvariantCulture, out DateTimeOffset parsedCreated)
                ? parsedCreated.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                : Output.DimText("—");
            table.AddRow(Output.Id(keyId), name, Output.DimText(createdAt));
        }
        table.Render();
        return 0;
    }
}
