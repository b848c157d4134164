/*
 * Fetches log entries for one function and prints them. ResolveName takes the function name from a
 * valid PascalCase --name, or else from the --src directory or the current directory. The request
 * body carries that name, a tail count and an optional --since time converted to Unix seconds, and
 * it is posted to "function-logs". In JSON mode the server's reply is printed unchanged; otherwise
 * each entry is printed as a local time followed by its text formatted by LogFormatter.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Application;
using VelbeTec.FaaS.Cli.Ui;
using VelbeTec.FaaS.Naming;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class LogsCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        bool jsonMode = OutputMode.IsJson(args);
        string pascalName = ResolveName(args);
        // Falls back to 100 when --tail is absent or not an integer, so "--tail abc" gives 100;
        // negative numbers are passed through.
        int tail = int.TryParse(ArgParser.GetValue(args, "--tail"), out var t) ? t : 100;
        string? sinceArg = ArgParser.GetValue(args, "--since");

        var body = new Dictionary<string, object?>
        {
            ["name"] = pascalName,
            ["tail"] = tail,
        };
        if (sinceArg is not null)
        {
            // For example, "2025-01-01T00:00:00+02:00" becomes 1735682400, which is two hours
            // before midnight UTC.
            if (DateTimeOffset.TryParse(sinceArg, CultureInfo.InvariantCulture, out var since))
            {
                // Only whole seconds are sent, so any fraction of a second in --since is dropped.
                body["since"] = since.ToUnixTimeSeconds();
            }
            else
            {
                throw new CliError(
                    "Invalid --since value.",
                    $"Could not parse '{sinceArg}' as an ISO 8601 timestamp.",
                    "Use ISO 8601, e.g. 2025-01-01T00:00:00Z or 2025-01-01T00:00:00+02:00.");
            }
        }

        string json = JsonSerializer.Serialize(body, JsonOptions.Default);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await http.PostAsync("function-logs", content);
        await ErrorRenderer.EnsureSuccessAsync(response, $"fetch logs for '{pascalName}'");

        string serverJson = await response.Content.ReadAsStringAsync();
        if (jsonMode) { Console.WriteLine(serverJson); return 0; }

        using var doc = JsonDocument.Parse(serverJson);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
        {
            Output.Line(Output.DimText($"No logs available for {pascalName}."));
            return 0;
        }

        // The count shown is the number of entries returned, which can differ from the requested
        // tail.
        Output.Heading($"Logs for {Output.Id(pascalName)} (last {root.GetArrayLength()} entries)");
        foreach (var entry in root.EnumerateArray())
        {
            var ts = entry.GetProperty("timestamp");
            // Throws if the timestamp is not a string holding an ISO 8601 date.
            DateTimeOffset when = ts.GetDateTimeOffset();
            // Only the time of day is shown, in the machine's local zone, so entries from
            // different days look alike.
            string localTime = when.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string text = entry.GetProperty("text").GetString() ?? "";
            Console.WriteLine(Output.DimText(localTime) + "  " + LogFormatter.Format(text));
        }
        return 0;
    }

    private static string ResolveName(string[] args)
    {
        string? explicitName = ArgParser.GetValue(args, "--name");
        // A --name that is whitespace-only is ignored and the name is resolved from the source
        // path instead.
        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            if (!FunctionNaming.IsValidFunctionName(explicitName))
            {
                throw new CliError(
                    $"--name must be PascalCase (e.g. PlayerProfile). Got: '{explicitName}'.",
                    hint: "Function names are PascalCase, ASCII letters/digits only, starting with a letter.");
            }
            return explicitName;
        }
        // The path is made absolute before resolving, so a relative --src is taken relative to the
        // current directory.
        string source = Path.GetFullPath(ArgParser.GetValue(args, "--src") ?? Directory.GetCurrentDirectory());
        return NameResolver.Resolve(source).Pascal;
    }
}
