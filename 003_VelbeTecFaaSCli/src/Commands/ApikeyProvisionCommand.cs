/*
 * Provisions an API key for the game named by --game-id, with an optional --name, through
 * ApiKeyProvisioner. It then prints either the provisioner's raw JSON response or a readable
 * summary. In text mode the secret key is printed last, in bold, under a warning that it will not
 * be shown again.
 */
using System.Net.Http;
using System.Text.Json;
using Cli = VelbeTec.FaaS.Cli;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class ApikeyProvisionCommand
{
    /// <summary>
    /// Label column width shared by every WriteField call, so the values after "key id", "name" and
    /// "created" start in one column.
    /// </summary>
    private const int FieldWidth = 11;

    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = Application.OutputMode.IsJson(args);
        var gameId = Application.ArgParser.RequireValue(args, "--game-id");
        var name = Application.ArgParser.GetValue(args, "--name");

        var result = await Services.ApiKeyProvisioner.ProvisionAsync(http, gameId, name, null);

        if (jsonMode)
        {
            // Parses the raw response and re-serializes its root so the echoed JSON follows
            // JsonOptions.Default rather than the server's formatting; a body that is not valid
            // JSON makes Parse throw.
            Console.WriteLine(JsonSerializer.Serialize(
                JsonDocument.Parse(result.RawResponse).RootElement,
                JsonOptions.Default)
            );
            return 0;
        }

        RenderSummary(result, gameId);
        return 0;
    }

    private static void RenderSummary(Services.ApiKeyProvisioner.ProvisionedApiKey result, string gameId)
    {
        Console.WriteLine();
        Ui.Output.Success($"Provisioned API key for {Ui.Output.Id(gameId)}");
        Console.WriteLine();

        WriteField("key id", Ui.Output.Id(result.KeyId), FieldWidth);
        // Name and creation time are optional in the result; blank or whitespace values are left
        // out instead of printing an empty row.
        if (!string.IsNullOrWhiteSpace(result.Name))
            WriteField("name", result.Name, FieldWidth);
        if (!string.IsNullOrWhiteSpace(result.CreatedAt))
            WriteField("created", Ui.Output.DimText(result.CreatedAt), FieldWidth);

        Console.WriteLine();
        Ui.Output.Warn("Save this API key now — it will not be shown again:");
        Console.WriteLine();
        Console.WriteLine($"  {Ui.Output.Bold(result.ApiKey)}");
        Console.WriteLine();
    }

    private static void WriteField(string key, string value, int width)
    {
        Console.WriteLine($"  {Ui.Ansi.PadVisibleRight(Ui.Output.DimText(key), width)}  {value}");
    }
}
