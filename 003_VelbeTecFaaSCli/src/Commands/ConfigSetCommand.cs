/*
 * Updates a game's EOS settings by posting only the fields supplied on the command line to
 * config-set, with the game id in the X-Game-Id header. Once the request succeeds it prints a
 * status object in JSON mode. Otherwise it prints a success line and one aligned row per sent
 * field, masking values whose keys look secret.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Cli = VelbeTec.FaaS.Cli;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class ConfigSetCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = Application.OutputMode.IsJson(args);
        var gameId = Application.ArgParser.RequireValue(args, "--game-id");

        var eosClientId = Application.ArgParser.GetValue(args, "--eos-client-id");
        var eosClientSecret = Application.ArgParser.GetValue(args, "--eos-client-secret");
        var eosDeploymentId = Application.ArgParser.GetValue(args, "--eos-deployment-id");

        // Flags that were not given stay out of the dictionary, so the payload carries only
        // supplied keys; with no flags the body is the empty object {}.
        var fields = new Dictionary<string, string>();
        if (eosClientId is not null) fields["eosClientId"] = eosClientId;
        if (eosClientSecret is not null) fields["eosClientSecret"] = eosClientSecret;
        if (eosDeploymentId is not null) fields["eosDeploymentId"] = eosDeploymentId;

        var payload = JsonSerializer.Serialize(fields);

        using var request = new HttpRequestMessage(HttpMethod.Post, "config-set")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);

        using var response = await http.SendAsync(request);
        await Application.ErrorRenderer.EnsureSuccessAsync(response, $"update config for game '{gameId}'");

        if (jsonMode)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { status = "updated" }, JsonOptions.Default));
            return 0;
        }

        Ui.Output.Success($"Config updated for {Ui.Output.Id(gameId)}");
        if (fields.Count > 0)
        {
            Console.WriteLine();
            foreach (var key in fields.Keys)
            {
                // A value is masked by its key name alone, so eosClientSecret prints as dots while
                // eosClientId and eosDeploymentId show their values.
                var value = IsSecret(key)
                    ? Ui.Output.DimText("••••••")
                    : Ui.Output.Id(fields[key]);
                // Width 20 exceeds the longest key, eosDeploymentId (15 characters), so every
                // value starts in the same column.
                Console.WriteLine($"  {Ui.Ansi.PadVisibleRight(Ui.Output.DimText(key), 20)}  {value}");
            }
        }

        return 0;
    }

    /// <summary>
    /// Case-insensitive suffix match: any key ending in Secret, Password or Token counts as secret,
    /// e.g. "apiToken" or "dbPASSWORD".
    /// </summary>
    private static bool IsSecret(string key) =>
        key.EndsWith("Secret", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith("Password", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith("Token", StringComparison.OrdinalIgnoreCase);
}
