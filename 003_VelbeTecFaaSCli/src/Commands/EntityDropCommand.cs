/*
 * Drops one named entity collection of a game. The API key given on the command line is exchanged
 * for a bearer token, which is sent with the game id on the maintenance-drop-entity request.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Application = VelbeTec.FaaS.Cli.Application;
using Cli = VelbeTec.FaaS.Cli;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class EntityDropCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = Application.OutputMode.IsJson(args);
        var gameId = Application.ArgParser.RequireValue(args, "--game-id");
        var entity = Application.ArgParser.RequireValue(args, "--entity");
        var apiKey = Services.CliAuthService.RequireApiKey(args);

        var token = await Services.CliAuthService.AuthenticateWithApiKeyAsync(http, gameId, apiKey);

        // The body is {"entity": name}, taken verbatim from --entity with no local check on the
        // name.
        var payload = JsonSerializer.Serialize(new { entity });
        using var request = new HttpRequestMessage(HttpMethod.Post, "maintenance-drop-entity")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");

        using var response = await http.SendAsync(request);
        await Application.ErrorRenderer.EnsureSuccessAsync(response, $"drop entity collection '{entity}' for game '{gameId}'");

        // The JSON result is assembled locally from the arguments once the request has succeeded;
        // the response body is never read.
        if (jsonMode)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { status = "dropped", gameId, entity }, JsonOptions.Default));
            return 0;
        }

        Ui.Output.Success($"Dropped entity {Ui.Output.Id(entity)} for {Ui.Output.Id(gameId)}");
        return 0;
    }
}
