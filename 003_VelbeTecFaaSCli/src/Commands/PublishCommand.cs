/*
 * Deploys new function projects and updates existing ones across a whole solution in one run.
 * RunAsync resolves the solution and its GameId, lists the function projects, fetches the names
 * already on the gateway and hands both to PublishPlanner, then checks API keys for new deploys
 * before anything runs. From there it prints the plan for a dry run, asks for confirmation, or,
 * under --json, requires --yes and goes straight to execution. ExecuteAsync runs each action
 * through RunOneAsync, either in order or bounded by a semaphore, and stores results by plan
 * index. Ordinary failures become PublishResult values instead of stopping the run, and the exit
 * code is 1 if any action failed.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Application;
using VelbeTec.FaaS.Cli.Ui;
using static VelbeTec.FaaS.Cli.Ui.Output;

namespace VelbeTec.FaaS.Cli.Commands;

/// <summary>
/// <c>velbetec-cli publish</c> — smart workspace deploy. Enumerates function projects under
/// the current solution, asks the gateway which are already deployed, and splits the work
/// into deploys (new functions) and updates (existing functions). The plan is fully
/// determined before any mutation runs.
///
/// <para>
/// Also enforces a hard rule: projects to be newly deployed whose <c>appsettings.json</c>
/// lacks <c>VelbeTec:ApiKey</c> are never deployed. Existing-function updates are not
/// affected by local appsettings state.
/// </para>
/// </summary>
internal static class PublishCommand
{
    /// <summary>
    /// Tag applied to every action when --tag is not given.
    /// </summary>
    private const string DefaultTag = "latest";

    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = OutputMode.IsJson(args);
        // --deploy and --update are forwarded unchanged to PublishPlanner.Build as onlyNew and
        // onlyExisting.
        var onlyNew = ArgParser.HasFlag(args, "--deploy");
        var onlyExisting = ArgParser.HasFlag(args, "--update");
        var yes = ArgParser.HasFlag(args, "--yes");
        var dryRun = ArgParser.HasFlag(args, "--dry-run");
        // Parsed before any lookup, so a bad --parallel value fails before the solution search or
        // any gateway call.
        var parallel = ParseParallelism(args);

        var tag = ArgParser.GetValue(args, "--tag") ?? DefaultTag;
        var ns = ArgParser.GetValue(args, "--namespace");
        // --src is made absolute so the solution search and the error text below use a full path.
        var src = Path.GetFullPath(ArgParser.GetValue(args, "--src") ?? Directory.GetCurrentDirectory());

        // A null result from SolutionLocator means no solution was found, which ends the command
        // with a CliError.
        var sln = SolutionLocator.Resolve(ArgParser.GetValue(args, "--solution-path"), src)
            ?? throw new CliError(
                "`publish` must run from inside a VelbeTec solution.",
                $"No .sln file found walking up from '{src}'.",
                "Pass --solution-path <file.sln>, or run from a directory inside the solution.");

        // Read from the solution directory; within this method the value is otherwise only shown
        // in the progress message below.
        var gameId = CommonAppsettings.ReadGameId(sln.SolutionDir)
            ?? throw new CliError(
                $"Solution at '{sln.SlnPath}' has no GameId in appsettings.Common.json.",
                "Expected VelbeTec:GameId to be set.",
                "Re-run `velbetec-cli init --solution` or edit appsettings.Common.json manually.");

        var projects = SolutionProjects.EnumerateFunctionProjects(sln.SlnPath);
        // An empty workspace is not an error and exits 0; in --json mode nothing is printed for
        // this case.
        if (projects.Count == 0)
        {
            if (!jsonMode) Info($"No function projects with <VelbeTecFunctionName> found in {DimText(sln.Name)}.");
            return 0;
        }

        if (!jsonMode) Info($"Checking gateway for existing deployments of {Id(sln.Name)} (gameId: {DimText(gameId)})…");

        // Installed before the gateway query so the fetch and every later action share one
        // cancellation token.
        using var cts = CancellationHook.Install();

        // A single gateway query supplies the deployed names against which the planner classifies
        // each project.
        var deployedNames = await GatewayFunctions.FetchDeployedNamesAsync(http, cts.Token);
        var plan = PublishPlanner.Build(projects, deployedNames, onlyNew, onlyExisting);
        // Under --json an empty plan still prints an object with empty plan and results arrays, so
        // stdout stays parseable.
        if (plan.Count == 0)
        {
            if (!jsonMode) Info("Nothing to publish.");
            else Console.WriteLine(JsonSerializer.Serialize(new { plan = Array.Empty<object>(), results = Array.Empty<object>() }, JsonOptions.Default));
            return 0;
        }

        // Hard rule: a project whose appsettings.json lacks VelbeTec:ApiKey must fail here,
        // before any deploy runs.
        EnforceApiKeyForDeploys(plan);

        // JSON mode branches off only after the API-key check, so a missing key throws before any
        // JSON is written.
        if (jsonMode) return await RunJsonModeAsync(http, plan, tag, ns, yes, dryRun, parallel, cts.Token);

        RenderPlan(plan);

        if (dryRun)
        {
            Console.WriteLine();
            Info("--dry-run: plan printed, nothing executed.");
            return 0;
        }

        // A declined prompt returns false, which becomes exit code 1.
        if (!await ConfirmAsync(plan, yes)) return 1;

        Console.WriteLine();
        var executed = await ExecuteAsync(http, plan, tag, ns, parallel, jsonMode: false, cts.Token);
        RenderSummary(executed);
        // Exit code is 1 when any single action failed, even if the others succeeded.
        return executed.Any(r => !r.Success) ? 1 : 0;
    }

    private static async Task<int> RunJsonModeAsync(
        HttpClient http,
        IReadOnlyList<PublishPlanner.PublishAction> plan,
        string tag,
        string? ns,
        bool yes,
        bool dryRun,
        int parallel,
        CancellationToken ct)
    {
        // A dry run needs no --yes because nothing is executed.
        if (dryRun)
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                plan = plan.Select(ToPlanItem),
                dryRun = true,
                results = Array.Empty<object>()
            }, JsonOptions.Default));
            return 0;
        }

        // No confirm prompt is shown under --json — without --yes it would block waiting for
        // stdin. Refuse up front so a missing flag surfaces as a clear error.
        if (!yes)
        {
            throw new CliError(
                "publish in --json mode requires --yes.",
                "The confirmation prompt is suppressed under --json, so explicit consent is required.",
                "Add --yes once you've reviewed the intended operations.");
        }

        var results = await ExecuteAsync(http, plan, tag, ns, parallel, jsonMode: true, ct);
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            plan = plan.Select(ToPlanItem),
            results = results.Select(r => new
            {
                function = r.Action.Project.PascalName,
                action = r.Action.Kind.ToString().ToLowerInvariant(),
                status = r.Success ? "ok" : "failed",
                error = r.Error,
                image = r.Image
            })
        }, JsonOptions.Default));

        return results.Any(r => !r.Success) ? 1 : 0;
    }

    /// <summary>
    /// project is the csproj file name without extension, e.g. Foo.Api.csproj gives Foo.Api; action
    /// is the enum name in lower case, e.g. Deploy gives "deploy".
    /// </summary>
    private static object ToPlanItem(PublishPlanner.PublishAction action) => new
    {
        project = Path.GetFileNameWithoutExtension(action.Project.CsprojPath),
        function = action.Project.PascalName,
        action = action.Kind.ToString().ToLowerInvariant()
    };

    private static void RenderPlan(IReadOnlyList<PublishPlanner.PublishAction> plan)
    {
        var deployCount = plan.Count(a => a.Kind == PublishPlanner.ActionKind.Deploy);
        // Every action that is not Deploy counts as an update, e.g. 5 actions with 2 deploys show
        // "2 deploy, 3 update".
        var updateCount = plan.Count - deployCount;

        Console.WriteLine();
        Heading($"Publish plan — {deployCount} deploy, {updateCount} update");

        var table = new Table()
            .AddColumn("Project")
            .AddColumn("Function")
            .AddColumn("Action");

        foreach (var action in plan)
        {
            var project = Path.GetFileNameWithoutExtension(action.Project.CsprojPath);
            var actionLabel = action.Kind == PublishPlanner.ActionKind.Deploy
                ? Ansi.Paint("deploy", SuccessColor)
                : Ansi.Paint("update", WarnColor);
            table.AddRow(project, Id(action.Project.PascalName), actionLabel);
        }

        table.Render();
    }

    private static void RenderSummary(IReadOnlyList<PublishResult> results)
    {
        Console.WriteLine();
        Heading("Publish summary");

        var table = new Table()
            .AddColumn("Function")
            .AddColumn("Action")
            .AddColumn("Result");

        foreach (var result in results)
        {
            var actionLabel = result.Action.Kind == PublishPlanner.ActionKind.Deploy
                ? Ansi.Paint("deploy", SuccessColor)
                : Ansi.Paint("update", WarnColor);
            // Falls back to the text "failed" when a result carries no error message.
            var status = result.Success
                ? Ansi.Paint("✓ ok", SuccessColor)
                : Ansi.Paint("✗ " + (result.Error ?? "failed"), ErrorColor);
            table.AddRow(Id(result.Action.Project.PascalName), actionLabel, status);
        }

        table.Render();

        var failureCount = results.Count(r => !r.Success);
        Console.WriteLine();
        if (failureCount == 0)
        {
            // Pluralises the count: 1 gives "Published 1 function.", 3 gives "Published 3
            // functions."
            Success($"Published {results.Count} function{(results.Count == 1 ? string.Empty : "s")}.");
        }
        else
        {
            Output.Error($"{failureCount} of {results.Count} failed. Retry the failures with `velbetec-cli deploy` / `update` from the respective project directories.");
        }
    }

    private static async Task<bool> ConfirmAsync(
        IReadOnlyList<PublishPlanner.PublishAction> plan,
        bool yes)
    {
        if (yes) return true;

        // With stdin redirected Console.ReadLine could not reach a person, so this throws instead
        // of prompting.
        if (Console.IsInputRedirected)
        {
            throw new CliError(
                "Refusing to publish without --yes in non-interactive mode.",
                "stdin is redirected, so the confirmation prompt cannot reach the user.",
                "Re-run with --yes once you've reviewed the plan, or invoke from a terminal.");
        }

        var deployCount = plan.Count(a => a.Kind == PublishPlanner.ActionKind.Deploy);
        var updateCount = plan.Count - deployCount;

        Console.WriteLine();
        // The prompt is written to stderr, leaving stdout free of it.
        await Console.Error.WriteAsync($"Proceed with {deployCount} deploy and {updateCount} update? [y/N] ");
        var response = Console.ReadLine();
        // Only "y" or "Y" after trimming counts as consent; empty input, end of input (null) or
        // "yes" all abort.
        if (!string.Equals(response?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
        {
            Info("Aborted.");
            return false;
        }
        return true;
    }

    private static async Task<IReadOnlyList<PublishResult>> ExecuteAsync(
        HttpClient http,
        IReadOnlyList<PublishPlanner.PublishAction> plan,
        string tag,
        string? ns,
        int parallel,
        bool jsonMode,
        CancellationToken ct)
    {
        // Results are indexed like the plan, so even a parallel run reports in plan order.
        var results = new PublishResult[plan.Count];

        // Per-action spinners are only useful in the sequential TUI path: --json needs clean
        // stdout, and parallel output would interleave frames from concurrent deploys.
        var showSpinner = !jsonMode && parallel <= 1;

        if (parallel <= 1)
        {
            // Sequential path: ordered, one spinner at a time. A failing action does NOT
            // abort subsequent actions — the summary prints at the end and the exit code
            // reflects the aggregate.
            for (var i = 0; i < plan.Count; i++)
                results[i] = await RunOneAsync(http, plan[i], i + 1, plan.Count, tag, ns, jsonMode, showSpinner, ct);
            return results;
        }

        // Parallel path: bounded concurrency, no spinners.
        using var semaphore = new SemaphoreSlim(parallel, parallel);
        // All tasks are created at once and the semaphore lets at most parallel of them past
        // WaitAsync together; e.g. parallel 4 with 10 actions runs 4 while the other 6 wait for a
        // Release.
        var tasks = plan.Select(async (action, index) =>
        {
            // If ct is cancelled while waiting, WaitAsync throws outside the try, so no Release
            // happens for a slot that was never taken.
            await semaphore.WaitAsync(ct);
            try
            {
                results[index] = await RunOneAsync(http, action, index + 1, plan.Count, tag, ns, jsonMode, showSpinner, ct);
            }
            finally
            {
                semaphore.Release();
            }
        }).ToArray();

        // Ordinary failures are already turned into results by RunOneAsync, so WhenAll only throws
        // on cancellation.
        await Task.WhenAll(tasks);
        return results;
    }

    private static async Task<PublishResult> RunOneAsync(
        HttpClient http,
        PublishPlanner.PublishAction action,
        int index,
        int total,
        string tag,
        string? ns,
        bool jsonMode,
        bool showSpinner,
        CancellationToken ct)
    {
        var stepVerb = action.Kind == PublishPlanner.ActionKind.Deploy ? "deploying" : "updating";
        // index is 1-based, giving labels like [1/5].
        if (!jsonMode) Step($"[{index}/{total}] {Id(action.Project.PascalName)} {stepVerb}…");

        try
        {
            var kind = action.Kind == PublishPlanner.ActionKind.Deploy
                ? FunctionPublisher.Kind.Deploy
                : FunctionPublisher.Kind.Update;
            var result = await FunctionPublisher.ExecuteAsync(http, kind, action.Project, tag, ns, showSpinner, ct);

            var doneVerb = action.Kind == PublishPlanner.ActionKind.Deploy ? "deployed" : "updated";
            if (!jsonMode) Success($"[{index}/{total}] {Id(action.Project.PascalName)} {doneVerb}");
            return new PublishResult(action, true, null, result.Image);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it stops the whole publish rather than being recorded as
            // one failed action.
            throw;
        }
        catch (Exception ex)
        {
            // For a CliError only its Summary is kept as the error text; other exceptions use
            // their Message.
            var summary = ex is CliError cliError ? cliError.Summary : ex.Message;
            if (!jsonMode) Output.Error($"[{index}/{total}] {action.Project.PascalName} failed: {summary}");
            return new PublishResult(action, false, summary, null);
        }
    }

    /// <summary>
    /// Walks the plan and throws a <see cref="CliError"/> pointing at <c>init --name</c> when
    /// a deploy action targets a project whose <c>appsettings.json</c> lacks
    /// <c>VelbeTec:ApiKey</c>. Updates are skipped. The check runs before any gateway
    /// mutation so a bad plan never half-deploys.
    /// </summary>
    private static void EnforceApiKeyForDeploys(IReadOnlyList<PublishPlanner.PublishAction> plan)
    {
        foreach (var action in plan)
        {
            // Update actions skip the check because they do not depend on local appsettings.
            if (action.Kind != PublishPlanner.ActionKind.Deploy) continue;

            var appsettings = Path.Combine(action.Project.ProjectDir, "appsettings.json");
            // A missing appsettings.json and one without a non-blank key are treated the same way.
            if (!File.Exists(appsettings) || !HasApiKey(appsettings))
            {
                throw new CliError(
                    $"Function '{action.Project.PascalName}' has no VelbeTec:ApiKey in its appsettings.json.",
                    "New functions need a provisioned API key before their first deploy.",
                    $"Run `velbetec-cli init --name {action.Project.PascalName}` in an existing scaffold, or re-scaffold via `velbetec-cli init` to auto-provision one.");
            }
        }
    }

    private static bool HasApiKey(string appsettingsPath)
    {
        try
        {
            var contents = File.ReadAllText(appsettingsPath);
            // Malformed JSON raises JsonException, which the catch below turns into false.
            var node = System.Text.Json.Nodes.JsonNode.Parse(contents);
            // The null-conditional chain yields null when either the VelbeTec section or its
            // ApiKey is absent.
            var apiKey = node?["VelbeTec"]?["ApiKey"]?.GetValue<string?>();
            return !string.IsNullOrWhiteSpace(apiKey);
        }
        catch (JsonException) { return false; }
    }

    private static int ParseParallelism(string[] args)
    {
        var raw = ArgParser.GetValue(args, "--parallel");
        // Without --parallel the run is sequential, which also enables the per-action spinner.
        if (raw == null) return 1;

        // Zero, negative and non-integer values such as "2.5" are rejected; the invariant culture
        // keeps parsing independent of locale.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < 1)
        {
            throw new CliError(
                $"Invalid --parallel value '{raw}'.",
                "--parallel expects a positive integer (the maximum degree of concurrency).",
                "Example: --parallel 4");
        }
        return value;
    }

    /// <summary>Outcome of an individual plan action. Lives near the caller so RenderSummary stays scoped.</summary>
    internal sealed record PublishResult(
        PublishPlanner.PublishAction Action,
        bool Success,
        string? Error,
        string? Image);
}
