/*
 * Revokes one API key of a game. It first gets a bearer token for the game from CliAuthService,
 * then posts the key id to apikey-revoke with the game id and token as headers. It reports success
 * as JSON or as a console line.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Cli = VelbeTec.FaaS.Cli;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class ApikeyRevokeCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = Application.OutputMode.IsJson(args);
        var gameId = Application.ArgParser.RequireValue(args, "--game-id");
        var keyId = Application.ArgParser.RequireValue(args, "--key-id");

        var token = await Services.CliAuthService.AuthenticateAsync(http, gameId);

        // The body is a single-property object built from --key-id, for example {"keyId":"abc"}.
        var payload = JsonSerializer.Serialize(new { keyId });
        using var request = new HttpRequestMessage(HttpMethod.Post, "apikey-revoke")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");

        using var response = await http.SendAsync(request);
        await Application.ErrorRenderer.EnsureSuccessAsync(response, $"revoke API key '{keyId}'");

        // Output is reached only after EnsureSuccessAsync has returned; the JSON echo is built
        // locally from the key id, not from the response body.
        if (jsonMode)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { status = "revoked", keyId }, JsonOptions.Default));
            return 0;
        }

        Ui.Output.Success($"Revoked API key {Ui.Output.Id(keyId)} for {Ui.Output.Id(gameId)}");
        return 0;
    }
}
