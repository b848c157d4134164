/*
 * Deletes a deployed function by name. The name comes from a validated --name flag or, failing
 * that, from the project in --src or the current directory. The name is posted to function-delete,
 * and after EnsureSuccessAsync the command prints the server's body or a status object in JSON
 * mode, or a success line otherwise.
 */
using System.Text;
using System.Text.Json;
using VelbeTec.FaaS.Naming;
using Cli = VelbeTec.FaaS.Cli;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class DeleteCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = Application.OutputMode.IsJson(args);
        var pascalName = ResolveName(args);

        // Progress text is suppressed in JSON mode so standard output carries only the JSON
        // result.
        if (!jsonMode) Ui.Output.Info($"Deleting function {Ui.Output.Id(pascalName)}…");

        var body = JsonSerializer.Serialize(
            new { name = pascalName },
            JsonOptions.Default
        );
        using var content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await http.PostAsync("function-delete", content);
        await Application.ErrorRenderer.EnsureSuccessAsync(response, $"delete function '{pascalName}'");

        if (jsonMode)
        {
            var raw = await response.Content.ReadAsStringAsync();
            // An empty or whitespace reply is replaced by a local {status, name} object; any other
            // body is passed through unchanged.
            if (string.IsNullOrWhiteSpace(raw))
            {
                Console.WriteLine(JsonSerializer.Serialize(
                    new { status = "deleted", name = pascalName },
                    JsonOptions.Default)
                );
            }
            else
            {
                Console.WriteLine(raw);
            }
            return 0;
        }

        Ui.Output.Success($"Deleted {Ui.Output.Id(pascalName)}");
        return 0;
    }

    private static string ResolveName(string[] args)
    {
        var nameFlag = Application.ArgParser.GetValue(args, "--name");

        // A blank or whitespace --name counts as absent and falls through to resolving the name
        // from the source directory.
        if (!string.IsNullOrWhiteSpace(nameFlag))
        {
            // A supplied name must pass FunctionNaming.IsValidFunctionName; otherwise a CliError
            // quoting the value and the naming rules is thrown before any request is sent.
            if (!FunctionNaming.IsValidFunctionName(nameFlag))
                throw new Application.CliError(
                    $"--name must be PascalCase (e.g. PlayerProfile). Got: '{nameFlag}'.",
                    null,
                    "Function names are PascalCase, ASCII letters/digits only, starting with a letter.");
            return nameFlag;
        }

        // A relative --src path is made absolute against the current directory before NameResolver
        // derives the PascalCase name.
        var srcDir = Path.GetFullPath(Application.ArgParser.GetValue(args, "--src") ?? Directory.GetCurrentDirectory());
        return Application.NameResolver.Resolve(srcDir).Pascal;
    }
}
