/*
 * Parses the command line, builds a .NET generic host only to read configuration and create an
 * HttpClient for the FaaS gateway, then hands that client to the command handler chosen by the
 * first argument. Help is handled before any of this, so it works with no configuration at all.
 * Gateway settings come from the FaaS configuration section; if that section is absent, they come
 * from environment or top-level keys instead. The JSON-mode flag is read before the try block, so
 * any failure in setup or in a command is rendered in the mode the user asked for.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelbeTec.Core.FaaS;
using VelbeTec.FaaS.Cli.Application;
using VelbeTec.FaaS.Cli.Commands;
using VelbeTec.FaaS.Cli.Ui;

namespace VelbeTec.FaaS.Cli;

public class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Compute the JSON-mode flag up front so error rendering still matches the
        // user's requested mode even if Host setup throws (e.g. a missing
        // GatewayUrl). Reading args directly costs O(n) but avoids depending on
        // anything that host setup might fail to produce.
        var jsonMode = OutputMode.IsJson(args);

        // Handle help before building the host, so users can discover commands
        // without needing a gateway URL or credentials configured.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            PrintUsage();
            // Running with no arguments prints usage but exits 1 so scripts can tell it apart from
            // asking for help, which exits 0; PrintUsage's own return value is ignored here.
            return args.Length == 0 ? 1 : 0;
        }

        // The try covers host setup too, so the CliError thrown for a missing gateway URL reaches
        // ErrorRenderer like a command failure.
        try
        {
            var builder = Host.CreateApplicationBuilder(args);

            // Explicitly register FaaS appsettings.json sources (AddJsonFile adds after
            // defaults so it takes priority over FAAS_ and DOTNET_ env vars).
            // Environment-specific files take priority over the base file.
            var assemblyDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            // Location can be empty for single-file apps, and the directory name of that is null,
            // in which case no JSON files are added and only the builder's default sources apply.
            if (assemblyDir != null)
            {
                builder.Configuration.SetBasePath(assemblyDir);
                builder.Configuration.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);
                builder.Configuration.AddJsonFile($"appsettings.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: false);
            }

            var faasSection = builder.Configuration.GetSection(FaasOptions.SectionName);
            // Get returns null when the section has no values, so either this or a missing section
            // leads to the fallback below.
            var faasOptions = faasSection.Get<FaasOptions>();

            if (faasOptions is null || !faasSection.Exists())
            {
                // The fallback order is the FAAS_GATEWAY_URL variable, then a top-level GatewayUrl
                // key, and otherwise a CliError with setup hints.
                var gatewayUrl = Environment.GetEnvironmentVariable("FAAS_GATEWAY_URL")
                    ?? builder.Configuration["GatewayUrl"]
                    ?? throw new CliError(
                        "FaaS gateway URL is not configured.",
                        "Set the FAAS_GATEWAY_URL environment variable, or add FaaS:GatewayUrl to appsettings.json.",
                        "Example: FAAS_GATEWAY_URL=http://127.0.0.1:8080");

                faasOptions = new FaasOptions
                {
                    GatewayUrl = gatewayUrl,
                    DisplayLogs = builder.Configuration.GetValue<bool>("DisplayLogs")
                };
            }

            if (!faasOptions.DisplayLogs)
            {
                // Removing every provider silences host and HttpClient logging, keeping console
                // output limited to what the commands write.
                builder.Logging.ClearProviders();
            }

            var normalizedGatewayUrl = faasOptions.GatewayUrl.EndsWith('/') ? faasOptions.GatewayUrl : faasOptions.GatewayUrl + "/";
            builder.Services.AddHttpClient("gateway", client =>
            {
                client.BaseAddress = new Uri(normalizedGatewayUrl);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            });

            // The host is disposed when Main returns, which is after the awaited command has
            // finished, so the client stays usable for the whole command.
            using var host = builder.Build();
            // The name must match the one registered above, or the factory returns a client
            // without the base address and Accept header.
            var httpClient = host.Services.GetRequiredService<IHttpClientFactory>().CreateClient("gateway");

            // Only init receives the options as well as the client; an unknown name returns 1
            // without calling any handler.
            return args[0] switch
            {
                "init" => await InitCommand.RunAsync(faasOptions, httpClient, args),
                "deploy" => await DeployCommand.RunAsync(httpClient, args),
                "publish" => await PublishCommand.RunAsync(httpClient, args),
                "update" => await UpdateCommand.RunAsync(httpClient, args),
                "delete" => await DeleteCommand.RunAsync(httpClient, args),
                "list" => await ListCommand.RunAsync(httpClient, args),
                "logs" => await LogsCommand.RunAsync(httpClient, args),
                "apikey-provision" => await ApikeyProvisionCommand.RunAsync(httpClient, args),
                "apikey-list" => await ApikeyListCommand.RunAsync(httpClient, args),
                "apikey-revoke" => await ApikeyRevokeCommand.RunAsync(httpClient, args),
                "config-set" => await ConfigSetCommand.RunAsync(httpClient, args),
                "entity-drop" => await EntityDropCommand.RunAsync(httpClient, args),
                "entity-list" => await EntityListCommand.RunAsync(httpClient, args),
                "entity-drop-all" => await EntityDropAllCommand.RunAsync(httpClient, args),
                _ => ReportUnknownCommand(args[0])
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Any exception that escapes a command handler is rendered through
            // ErrorRenderer so --json consumers see a stable structured shape
            // and humans see a friendly header + hints.
            return ErrorRenderer.Render(ex, jsonMode);
        }
    }

    /// <summary>
    /// Reports an unknown command and points the user to the help text.
    /// </summary>
    internal static int ReportUnknownCommand(string command)
    {
        Output.Error($"Unknown command: {command}");
        Output.HintErr("Run `velbetec-cli --help` to see available commands.");
        // A non-zero exit code lets scripts detect a mistyped command.
        return 1;
    }

    /// <summary>
    /// Prints the command catalogue. Every line in the Commands block uses the
    /// same shape — command name padded to a fixed width, then a short
    /// description, optional continuation indented under the description column.
    /// </summary>
    internal static int PrintUsage()
    {
        // Method-group delegates keep the many styled lines below short.
        Func<string, string> bold = Output.Bold;
        Func<string, string> dim = Output.DimText;

        Console.WriteLine();
        Console.WriteLine(bold("VelbeTec FaaS CLI"));
        Console.WriteLine(dim("  Manage serverless functions on the VelbeTec platform."));
        Console.WriteLine();
        Console.WriteLine(bold("Usage"));
        Console.WriteLine($"  velbetec-cli <command> [options] [{dim("--json")}]");
        Console.WriteLine();
        Console.WriteLine(bold("Commands"));
        // Each command name plus its trailing spaces fills exactly 20 columns (2 indent, name,
        // padding), and continuation lines start with 20 spaces, so descriptions and options line
        // up; a new command needs its padding adjusted to keep that width.
        Console.WriteLine($"  {Output.Id("init")}              Scaffold a new function (auto-provisions its API key)");
        Console.WriteLine(dim("                    --name <PascalCaseName> [--game-id <guid>] [--template <simple|with-startup>]"));
        Console.WriteLine(dim("                    [--output <dir>] [--solution-path <file.sln>]"));
        Console.WriteLine(dim("                    Add --solution --name <Game> --game-id <guid> [--function <FnName>] to scaffold a solution."));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("deploy")}            Build and deploy a function (name taken from <VelbeTecFunctionName> in csproj)");
        Console.WriteLine(dim("                    [--tag <tag>] [--src <path>] [--namespace <ns>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("publish")}           Solution-wide deploy/update — diffs local functions against the gateway and applies each in turn");
        Console.WriteLine(dim("                    [--deploy] [--update] [--parallel <N>] [--tag <tag>] [--namespace <ns>]"));
        Console.WriteLine(dim("                    [--dry-run] [--yes] [--solution-path <file.sln>] [--src <path>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("update")}            Rebuild and update an existing function");
        Console.WriteLine(dim("                    [--tag <tag>] [--src <path>] [--namespace <ns>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("delete")}            Remove a function");
        Console.WriteLine(dim("                    [--name <PascalCaseName>] [--src <path>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("list")}              List all deployed functions");
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("logs")}              View logs for a deployed function");
        Console.WriteLine(dim("                    [--name <PascalCaseName>] [--src <path>] [--tail <lines>] [--since <ISO8601>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("apikey-provision")}  Create a new API key");
        Console.WriteLine(dim("                    --game-id <gameId> [--name <keyName>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("apikey-list")}       List all API keys for a game");
        Console.WriteLine(dim("                    --game-id <gameId>"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("apikey-revoke")}     Revoke an API key");
        Console.WriteLine(dim("                    --game-id <gameId> --key-id <keyId>"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("config-set")}        Set game configuration parameters");
        Console.WriteLine(dim("                    --game-id <gameId> [--eos-client-id <id>] [--eos-client-secret <secret>] [--eos-deployment-id <id>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("entity-drop")}       Drop a single entity collection for a game");
        Console.WriteLine(dim("                    --game-id <gameId> --entity <EntityName> [--api-key <key>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("entity-list")}       List entity collections for a game");
        Console.WriteLine(dim("                    --game-id <gameId> [--api-key <key>]"));
        Console.WriteLine();
        Console.WriteLine($"  {Output.Id("entity-drop-all")}   Drop all entity collections for a game");
        Console.WriteLine(dim("                    --game-id <gameId> [--api-key <key>]"));
        Console.WriteLine();
        Console.WriteLine(bold("Global options"));
        Console.WriteLine($"  {Output.Id("--json")}            Emit machine-readable JSON to stdout (disables styled output).");
        Console.WriteLine();
        Console.WriteLine(bold("Environment"));
        Console.WriteLine($"  {Output.Id("NO_COLOR")}          Disable ANSI colors (see https://no-color.org/).");
        Console.WriteLine($"  {Output.Id("FORCE_COLOR")}       Force ANSI colors even when stdout isn't a TTY.");
        Console.WriteLine($"  {Output.Id("VELBETEC_API_KEY")}  System-level API key used by entity-* commands when --api-key is omitted.");
        Console.WriteLine();

        // Always 1, so a caller that used this as an exit code would report failure even for
        // requested help; Main decides the exit code itself.
        return 1;
    }
}
