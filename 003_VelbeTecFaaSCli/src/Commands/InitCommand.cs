/*
 * Implements the `init` command, which scaffolds either a solution or a single function project by
 * driving the `dotnet` CLI and copying or downloading templates. `RunAsync` routes on
 * `--solution`. The solution path builds a `.sln` with two Shared projects and common config
 * files. It can then call the function path itself with a built argument array. The function path
 * resolves a template source, installs it, generates the project, and uninstalls the template. It
 * then rewrites the generated csproj and sources, adds the project to a solution if one is found,
 * provisions an API key and writes it into `appsettings.json`. Problems surface as `CliError`
 * exceptions; the integer results are process exit codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Text;
using VelbeTec.Core.FaaS;
using VelbeTec.FaaS.Cli.Application;
using VelbeTec.FaaS.Cli.Services;
using VelbeTec.FaaS.Naming;
using VelbeTec.FaaS.Cli.Ui;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace VelbeTec.FaaS.Cli.Commands;

/// <summary>
/// Holds no state: every member is static and receives what it needs through its parameters, so the
/// two init flows share data only through arguments and the files they write.
/// </summary>
internal static class InitCommand
{
    /// <summary>
    /// Returns 0 on success and 1 when the user declines the empty-solution prompt; other failures
    /// propagate as exceptions rather than return codes.
    /// </summary>
    internal static async Task<int> RunAsync(FaasOptions options, HttpClient http, string[] args)
    {
        if (ArgParser.HasFlag(args, "--solution"))
        {
            return await RunSolutionInitAsync(options, http, args);
        }
        return await RunFunctionInitAsync(options, http, args);
    }

    // ---------------------------------------------------------------------------
    // Solution initialization
    // ---------------------------------------------------------------------------

    private static async Task<int> RunSolutionInitAsync(
        FaasOptions options, HttpClient http, string[] args)
    {
        var jsonMode   = OutputMode.IsJson(args);
        var name       = ArgParser.RequireValue(args, "--name");
        var gameId     = ArgParser.RequireValue(args, "--game-id");
        var firstFunc  = ArgParser.GetValue(args, "--function");
        // Without `--output`, the solution goes into a folder named after the solution under the
        // current directory, for example `./Arena` for `--name Arena`.
        var output     = ArgParser.GetValue(args, "--output")
            ?? Path.Combine(".", name);

        // Names are validated before anything touches the disk, so a bad name leaves no partial
        // scaffold behind.
        ValidatePascalName(name, "--name");
        if (firstFunc != null) ValidatePascalName(firstFunc, "--function");

        // The confirmation only happens in interactive text mode; in JSON mode an empty solution
        // is created without asking.
        if (firstFunc == null && !jsonMode)
        {
            Output.Warn($"No initial function requested. Create empty solution {Output.Id(name)}?");
            Output.HintErr("Re-run with --function <Name> to scaffold one at the same time.");
            await Console.Error.WriteAsync("Proceed? [y/N] ");
            var reply = Console.ReadLine()?.Trim();
            // Only a reply of `y` in any letter case proceeds; `yes`, an empty line, or end of
            // input (a null reply) all abort.
            if (!string.Equals(reply, "y", StringComparison.OrdinalIgnoreCase))
            {
                Output.Info("Aborted.");
                return 1;
            }
        }

        // An existing but empty directory is accepted and reused; any existing entry at all makes
        // the command refuse, so earlier content is never overwritten.
        if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
        {
            throw new CliError(
                $"Output directory '{output}' already exists and is not empty.",
                hint: "Choose a different --output path, or remove the existing directory first.");
        }

        Directory.CreateDirectory(output);
        // The absolute path is the working directory for `dotnet new sln` and the base of every
        // later path, so the result does not depend on the process's current directory.
        var absOutput = Path.GetFullPath(output);

        if (!jsonMode)
        {
            Output.Info($"Initializing solution {Output.Id(name)} (gameId: {Output.DimText(gameId)})");
        }

        // Create .sln
        if (!jsonMode) Output.Step($"Creating solution file {Output.Id(name + ".sln")}…");
        // The .NET 10 SDK writes .slnx unless told otherwise; the steps below edit <name>.sln.
        var slnResult = await ProcessRunner.RunAsync("dotnet", $"new sln -n \"{name}\" --format sln", absOutput);
        // A failure here throws before any template is copied, leaving only the just-created
        // output directory.
        if (slnResult != 0)
            throw new CliError("Failed to create solution file.", $"`dotnet new sln` returned exit code {slnResult}.",
                "Verify the .NET 10 SDK is installed.");

        // Copy shared templates
        var templateRoot = ResolveBundledTemplateDir("solution");
        // Each call returns the created folder, `<name>.Shared.Entities` or
        // `<name>.Shared.Contracts`; the csproj paths built below rely on the renaming rule in
        // `CopyShared`.
        var entitiesDir = CopyShared(templateRoot, "Shared.Entities", absOutput, name);
        var contractsDir = CopyShared(templateRoot, "Shared.Contracts", absOutput, name);

        // Copy nuget.config
        File.Copy(Path.Combine(templateRoot, "nuget.config"), Path.Combine(absOutput, "nuget.config"));

        // Generate appsettings.Common.json with game ID
        var commonJson = await File.ReadAllTextAsync(Path.Combine(templateRoot, "appsettings.Common.json"));
        // Every occurrence of the placeholder is replaced as plain text, so the game ID lands in
        // the JSON exactly as typed.
        var finalCommonJson = commonJson.Replace("GAME_ID_PLACEHOLDER", gameId);
        await File.WriteAllTextAsync(Path.Combine(absOutput, "appsettings.Common.json"), finalCommonJson);

        // Link the Shared projects into the solution via the dotnet CLI so
        // GUIDs + GlobalSection wiring stay correct as the SDK evolves.
        var slnPath = Path.Combine(absOutput, name + ".sln");
        // The `.sln` must already exist from the step above; both Shared projects are placed under
        // a solution folder called "Shared".
        await AddProjectToSolution(slnPath, Path.Combine(entitiesDir, name + ".Shared.Entities.csproj"),
            solutionFolder: "Shared");
        await AddProjectToSolution(slnPath, Path.Combine(contractsDir, name + ".Shared.Contracts.csproj"),
            solutionFolder: "Shared");

        // Append common solution files (appsettings.Common.json, nuget.config) to a
        // "Solution Items" virtual folder so VS Code Solution Explorer shows them.
        await AppendSolutionItemsAsync(
            slnPath,
            new[] { "appsettings.Common.json", "nuget.config" });

        if (!jsonMode)
        {
            Output.Success($"Solution {Output.Id(name)} created at {Output.DimText(absOutput)}");
        }

        // Optionally create the first function inside the solution
        if (firstFunc != null)
        {
            Console.WriteLine();
            // The nested call receives the same kind of argument list a user would type.
            // `--output` puts the project at `<solution>/Function.<Name>`, and `--solution-path`
            // pins the solution just created. `--json` and `--yes` are carried over so the nested
            // run prompts and prints consistently.
            var funcArgs = new List<string>
            {
                "init", "--name", firstFunc, "--game-id", gameId,
                "--output", Path.Combine(absOutput, "Function." + firstFunc),
                "--solution-path", slnPath
            };
            if (jsonMode) funcArgs.Add("--json");
            if (ArgParser.HasFlag(args, "--yes")) funcArgs.Add("--yes");

            var code = await RunFunctionInitAsync(options, http, funcArgs.ToArray());
            // A failed function step returns its code, but the solution files already written are
            // left in place.
            if (code != 0) return code;
        }

        if (jsonMode)
        {
            // Emits one summary object; `functionName` is null when no `--function` was given.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                status = "initialized",
                kind = "solution",
                name,
                gameId,
                outputPath = absOutput,
                functionName = firstFunc
            }, JsonOptions.Default));
        }
        else
        {
            Console.WriteLine();
            Output.Line(Output.Bold("Next steps:"));
            // The hint uses the `--output` value as typed, not the absolute path.
            Output.Line($"  {Output.DimText("1.")} cd {output}");
            Output.Line($"  {Output.DimText("2.")} velbetec-cli init --name <YourFunction>");
        }

        return 0;
    }

    /// <summary>
    /// Copies only the top-level files of a template folder; subfolders are not copied. A file
    /// ending in `.csproj.template` is renamed, so solution `Arena` with folder `Shared.Entities`
    /// yields `Arena.Shared.Entities/Arena.Shared.Entities.csproj`. Every other file keeps its
    /// name. Returns the destination folder.
    /// </summary>
    private static string CopyShared(string templateRoot, string folder, string absOutput, string solutionName)
    {
        var src = Path.Combine(templateRoot, folder);
        var dst = Path.Combine(absOutput, $"{solutionName}.{folder}");

        Directory.CreateDirectory(dst);

        foreach (var f in Directory.EnumerateFiles(src))
        {
            var fileName = Path.GetFileName(f);
            var newFileName = fileName.EndsWith(".csproj.template", StringComparison.Ordinal)
                ? $"{solutionName}.{folder}.csproj"
                : fileName;
            // Shared templates contain the literal SOLUTION_NAME anywhere the
            // namespace or assembly name needs substituting — normalize to used
            // solution name on copy.
            var content = File.ReadAllText(f).Replace("SOLUTION_NAME", solutionName);
            // Overwrites any file of the same name in the destination.
            File.WriteAllText(Path.Combine(dst, newFileName), content);
        }

        return dst;
    }

    /// <summary>
    /// Adds loose files as VS Solution Items so the solution-wide config files
    /// (appsettings.Common.json, nuget.config) show up in VS Code's Solution
    /// Explorer / editor tabs alongside the projects.
    ///
    /// Inserted before the Global section since the format has no more-specific
    /// anchor; ordering doesn't matter to MSBuild.
    /// </summary>
    private static async Task AppendSolutionItemsAsync(string slnPath, IReadOnlyList<string> relativeFiles)
    {
        // The "B" format wraps the GUID in braces, and upper-casing matches the style of the other
        // GUIDs in the `.sln`. A new one is made per call, so each call adds a separate folder
        // entry.
        var folderGuid = Guid.NewGuid().ToString("B").ToUpperInvariant();

        var block = new StringBuilder();
        // The fixed GUID is the project-type marker and the generated one identifies this folder
        // instance; the folder name appears twice, as name and path.
        block.Append("Project(\"").Append("{2150E333-8FDC-42A3-9474-1A3956D46DE8}").Append("\") = \"Solution Items\", \"Solution Items\", \"").Append(folderGuid).AppendLine("\"");
        block.AppendLine("\tProjectSection(SolutionItems) = preProject");
        foreach (var file in relativeFiles)
        {
            // path is relative to the solution dir and uses forward slashes
            var key = file.Replace('\\', '/');
            // Each item is written as `path = path`, one per line, inside the `SolutionItems`
            // section.
            block.Append("\t\t").Append(key).Append(" = ").AppendLine(key);
        }
        block.AppendLine("\tEndProjectSection");
        block.AppendLine("EndProject");

        var content = await File.ReadAllTextAsync(slnPath);
        // The CRLF form is tried first, then the LF form. Both match `Global` only at the start of
        // a line, so a project named with "Global" inside its text is not mistaken for the
        // section.
        var idx = content.IndexOf("\nGlobal\r", StringComparison.Ordinal);
        if (idx < 0) idx = content.IndexOf("\nGlobal\n", StringComparison.Ordinal);
        if (idx < 0)
        {
            // No Global section — degrade gracefully by appending near EOF.
            await File.AppendAllTextAsync(slnPath, block.ToString());
            return;
        }
        // `idx` points at the newline before `Global`, so splitting at `idx + 1` keeps that
        // newline with the preceding text and places the block directly in front of the `Global`
        // line.
        var updated = content[..(idx + 1)] + block + content[(idx + 1)..];
        await File.WriteAllTextAsync(slnPath, updated);
    }

    /// <summary>
    /// Registers a csproj in the solution through `dotnet sln add`; both paths are quoted so spaces
    /// survive, and the folder flag is omitted entirely when no solution folder is given.
    /// </summary>
    private static async Task AddProjectToSolution(string slnPath, string csprojPath, string? solutionFolder = null)
    {
        var folderArg = solutionFolder == null ? string.Empty : $"--solution-folder \"{solutionFolder}\" ";
        var result = await ProcessRunner.RunAsync("dotnet", $"sln \"{slnPath}\" add {folderArg}\"{csprojPath}\"");
        if (result != 0)
            throw new CliError(
                $"Failed to add '{Path.GetFileName(csprojPath)}' to the solution.",
                $"`dotnet sln add` returned exit code {result}.",
                "Run the command manually to see diagnostic output.");
    }

    // ---------------------------------------------------------------------------
    // Function initialization
    // ---------------------------------------------------------------------------

    private static readonly string[] ValidTemplates = new[] { "simple", "with-startup" };

    /// <summary>
    /// Serves both a direct `init` and the nested call from the solution flow, which passes
    /// `--output` and `--solution-path` explicitly.
    /// </summary>
    private static async Task<int> RunFunctionInitAsync(
        FaasOptions options, HttpClient http, string[] args)
    {
        var jsonMode     = OutputMode.IsJson(args);
        // Defaults to `simple`; the case-insensitive check below together with the lower-casing in
        // the mapping helpers accepts e.g. `Simple`.
        var template     = ArgParser.GetValue(args, "--template") ?? "simple";
        var name         = ArgParser.RequireValue(args, "--name");
        var solutionPath = ArgParser.GetValue(args, "--solution-path");

        ValidatePascalName(name, "--name");

        // Templates are bundled in the CLI install and named per-container
        // (backend-backed containers use the "ps-" prefix so they don't clash
        // with vanilla dotnet templates on global discovery).
        var projectName = "Function." + name;
        // The project is always named `Function.<Name>`; for `--name Inventory` the default output
        // is `./Function.Inventory`.
        var output      = ArgParser.GetValue(args, "--output")
            ?? Path.Combine(".", projectName);

        // The template name is validated even when a solution is found, although the in-solution
        // branch then ignores it.
        if (!ValidTemplates.Contains(template, StringComparer.OrdinalIgnoreCase))
        {
            throw new CliError(
                $"Invalid template '{template}'.",
                $"Valid templates: {string.Join(", ", ValidTemplates)}.",
                "Pass --template simple (default) or --template with-startup.");
        }

        if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
        {
            throw new CliError(
                $"Output directory '{output}' already exists and is not empty.",
                hint: "Choose a different --output path, or remove the existing directory first.");
        }

        // The parent of the output folder is the starting point handed to `SolutionLocator`,
        // together with any explicit `--solution-path`; a null result means the function is
        // created standalone.
        var outputRoot = Path.GetFullPath(Path.Combine(output, ".."));
        var solution = SolutionLocator.Resolve(solutionPath, outputRoot);

        string gameId;
        if (solution != null)
        {
            // Inside a solution the game ID comes only from the solution's common appsettings, so
            // a `--game-id` flag, including the one passed by the solution flow, is not read here.
            gameId = CommonAppsettings.ReadGameId(solution.SolutionDir)
                ?? throw new CliError(
                    $"Solution at '{solution.SlnPath}' has no GameId in appsettings.Common.json.",
                    "Expected VelbeTec:GameId to be set.",
                    "Edit appsettings.Common.json or pass --game-id explicitly.");
        }
        else
        {
            // Standalone projects have no common settings to fall back on, so `--game-id` is
            // mandatory in this case.
            gameId = ArgParser.RequireValue(args, "--game-id");
        }

        if (!jsonMode)
        {
            var mode = solution != null ? $"in solution {Output.Id(solution.Name)}" : "standalone";
            Output.Info($"Initializing function {Output.Id(name)} ({mode}, template: {Output.Id(template)})");
        }

        // In-solution projects always use the dedicated in-solution template, whatever
        // `--template` says; standalone projects map the chosen template to its short name and
        // folder.
        var sdkShortName = solution != null
            ? "ps-function-in-solution"
            : GetShortName(template);

        var templateDirName = solution != null
            ? "function-in-solution"
            : GetTemplateDirName(template);

        // The short name comes back unchanged. The source is a local directory, and the flag says
        // whether that directory is a temporary download this method must delete.
        var (resolvedShortName, templateSource, ownsTempDir) = await ResolveTemplateAsync(
            options, sdkShortName, templateDirName, args, jsonMode);

        // The `finally` block uninstalls the template whether installation or generation succeeded
        // or threw, so the template is not left registered with `dotnet new`.
        try
        {
            if (!jsonMode)
            {
                Output.Step($"Installing template '{resolvedShortName}'…");
            }

            var installResult = await ProcessRunner.RunAsync(
                "dotnet",
                $"new install \"{templateSource}\"");
            if (installResult != 0)
                throw new CliError(
                    "Failed to install the function template.",
                    $"`dotnet new install` returned exit code {installResult} for source: {templateSource}",
                    "Verify the template source is reachable and that the .NET SDK is installed.");

            if (!jsonMode)
            {
                Output.Step($"Creating project {Output.Id(projectName)}…");
            }

            var createResult = await ProcessRunner.RunAsync(
                "dotnet",
                $"new {resolvedShortName} --name \"{projectName}\" -o \"{output}\"");
            if (createResult != 0)
                throw new CliError(
                    "Failed to generate the project from the template.",
                    $"`dotnet new {resolvedShortName}` returned exit code {createResult}.",
                    "Try again, and check that the target directory is writable.");
        }
        finally
        {
            // The uninstall exit code is ignored, so a failed uninstall never replaces the error
            // that led here.
            await ProcessRunner.RunAsync("dotnet", $"new uninstall \"{templateSource}\"");

            // Only a downloaded temporary directory is removed; bundled or `--src` directories are
            // never deleted. Cleanup errors are swallowed so they cannot hide an exception already
            // in flight.
            if (ownsTempDir)
            {
                try
                {
                    if (Directory.Exists(templateSource))
                        Directory.Delete(templateSource, recursive: true);
                }
                catch
                {
                    // ignore cleanup errors
                }
            }
        }

        // These post-steps run only after generation succeeded; `SetFunctionNameProperty` requires
        // a csproj, while a missing handler file is simply skipped.
        SetFunctionNameProperty(output, name);
        RenameHandler(output, name);

        if (solution != null)
        {
            // The template references the sibling Shared projects via MSBuild
            // properties that need to point at the right relative path. Compute
            // the real relative paths now that we know both dirs.
            PostProcessInSolutionProject(output, solution);

            // Link the function project into the solution via the dotnet CLI
            // so GUIDs + GlobalSection wiring stay correct.
            var csproj = Directory.GetFiles(output, "*.csproj", SearchOption.TopDirectoryOnly).First();
            // No solution folder is passed, so the function project sits at the solution root,
            // unlike the Shared projects.
            await AddProjectToSolution(solution.SlnPath, csproj);
        }

        if (!jsonMode)
        {
            Output.Step($"Provisioning API key '{Output.Id(name)}' for game {Output.DimText(gameId)}…");
        }

        // `--yes` makes the resolver accept any suggested key name without prompting.
        var resolveCollision = BuildCollisionResolver(autoAccept: ArgParser.HasFlag(args, "--yes"), jsonMode: jsonMode);
        ApiKeyProvisioner.ProvisionedApiKey provisioned;
        try
        {
            provisioned = await ApiKeyProvisioner.ProvisionAsync(http, gameId, name, resolveCollision);
        }
        catch (CliError)
        {
            // `CliError` passes through unchanged so its message and hint, such as the resolver's
            // non-interactive refusal, reach the user intact.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is wrapped with the original message as detail. The generated
            // project stays on disk without an API key written.
            throw new CliError(
                "Failed to auto-provision API key for the function.",
                ex.Message,
                "Confirm the backend is reachable (FaaS:GatewayUrl) and that AuthDebug is enabled for this game.");
        }

        // In a solution the game ID already lives in `appsettings.Common.json`, so only the API
        // key goes into the project's own file; standalone projects get both.
        var gameIdForAppsettings = solution == null ? gameId : null;
        await WriteAppsettings(output, gameIdForAppsettings, provisioned.ApiKey);

        if (jsonMode)
        {
            // `outputPath` is the `--output` value as given, which may be relative, unlike the
            // absolute path reported by the solution flow.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                status = "initialized",
                kind = "function",
                name,
                projectName,
                outputPath = output,
                solutionPath = solution?.SlnPath,
                gameId,
                apiKeyId = provisioned.KeyId,
                apiKeyName = provisioned.Name
            }, JsonOptions.Default));
            return 0;
        }

        Console.WriteLine();
        Output.Success($"Created {Output.Id(projectName)} in {Output.DimText(output)}");
        Console.WriteLine();
        Output.Line($"  {Output.DimText("function name")}  {Output.Id(name)}  {Output.DimText("(<VelbeTecFunctionName> in csproj)")}");
        // Shows the rename only when the provisioned name differs from the requested one. For
        // example, asking for `Inventory` and receiving `OtherName` prints `<keyId> (OtherName,
        // renamed from Inventory)`.
        var keySuffix = provisioned.Name != null && !string.Equals(provisioned.Name, name, StringComparison.Ordinal)
            ? $"{Output.Id(provisioned.KeyId)} ({Output.Id(provisioned.Name)}, renamed from {Output.Id(name)})"
            : Output.Id(provisioned.KeyId);
        Output.Line($"  {Output.DimText("api key id   ")}  {keySuffix}  {Output.DimText("(written to appsettings.json → VelbeTec:ApiKey)")}");
        Console.WriteLine();
        Output.Line(Output.Bold("Next steps:"));
        Output.Line($"  {Output.DimText("1.")} cd {output}");
        Output.Line($"  {Output.DimText("2.")} dotnet restore");
        Output.Line($"  {Output.DimText("3.")} dotnet build");
        return 0;
    }

    /// <summary>
    /// Returns a callback whose messages treat its two arguments as an existing key name and a
    /// suggested replacement. Auto-accept is checked first and wins even in JSON mode. JSON mode or
    /// redirected stdin throws instead of blocking on a prompt that cannot be answered.
    /// Interactively, only `y` in any case returns true.
    /// </summary>
    private static Func<string, string, Task<bool>> BuildCollisionResolver(bool autoAccept, bool jsonMode)
    {
        return async (original, suggested) =>
        {
            if (autoAccept)
                return true;

            if (jsonMode || Console.IsInputRedirected)
            {
                throw new CliError(
                    $"API key '{original}' already exists.",
                    $"Would have suggested '{suggested}' but stdin is non-interactive.",
                    "Re-run with --yes to auto-accept the suggested name, or revoke the existing key manually.");
            }

            await Console.Error.WriteAsync($"API key '{original}' already exists. Use '{suggested}' instead? [y/N] ");
            var reply = Console.ReadLine()?.Trim();
            return string.Equals(reply, "y", StringComparison.OrdinalIgnoreCase);
        };
    }

    // ---------------------------------------------------------------------------
    // Project file manipulation
    // ---------------------------------------------------------------------------

    private static void SetFunctionNameProperty(string projectDir, string name)
    {
        // Only the project's top-level directory is searched; if several csproj files exist, the
        // first one listed is edited.
        var csprojPath = Directory.GetFiles(projectDir, "*.csproj", SearchOption.TopDirectoryOnly).FirstOrDefault()
            ?? throw new CliError($"No .csproj found in generated project '{projectDir}'.",
                "The template appears to be broken — expected exactly one .csproj after scaffolding.");

        var doc = XDocument.Load(csprojPath);
        // An existing element keeps its position and only gets its value replaced; otherwise the
        // property is appended to the first `PropertyGroup` in the file.
        var existing = doc.Descendants("VelbeTecFunctionName").FirstOrDefault();
        if (existing == null)
        {
            var propGroup = doc.Descendants("PropertyGroup").FirstOrDefault()
                ?? throw new CliError($"Template csproj is missing a <PropertyGroup>: {csprojPath}",
                    "The template appears to be broken.");
            propGroup.Add(new XElement("VelbeTecFunctionName", name));
        }
        else
        {
            existing.Value = name;
        }
        doc.Save(csprojPath);
    }

    /// <summary>
    /// Does nothing when `PlayerHandler.cs` is absent. Otherwise it replaces every `PlayerHandler`
    /// substring in the file and renames it; for `Inventory` the file becomes `InventoryHandler.cs`
    /// with `InventoryHandler` inside.
    /// </summary>
    private static void RenameHandler(string projectDir, string functionName)
    {
        var oldPath = Path.Combine(projectDir, "PlayerHandler.cs");
        if (!File.Exists(oldPath))
            return;

        // The handler class is named exactly <FunctionName>Handler. We rewrite the
        // class headers in both templates as part of scaffolding ("PlayerHandler" →
        // "<FunctionName>Handler"), so this rename always finds a matching filename.
        var handlerName = $"{functionName}Handler";
        var newPath = Path.Combine(projectDir, $"{handlerName}.cs");

        // Rewrite class/namespace names inside the file before moving.
        var content = File.ReadAllText(oldPath).Replace("PlayerHandler", handlerName);
        // The content is written back under the old name first, so even when no move follows, the
        // class name is updated.
        File.WriteAllText(oldPath, content);

        // For function name `Player` the new path equals the old one, so the move is skipped.
        if (!string.Equals(oldPath, newPath, StringComparison.Ordinal))
        {
            File.Move(oldPath, newPath);
        }
    }

    /// <summary>
    /// Rewrites the template placeholders (SHARED_ENTITIES_PATH,
    /// SHARED_CONTRACTS_PATH, SOLUTION_NAMESPACE) using the actual relative
    /// path from the function project to the solution's Shared projects.
    /// </summary>
    private static void PostProcessInSolutionProject(string projectDir, SolutionLocator.SolutionLocation solution)
    {
        // The Shared project paths follow the same naming that `CopyShared` uses when it creates
        // the solution, so both sides must change together.
        var projectAbs = Path.GetFullPath(projectDir);
        var entitiesAbs = Path.Combine(
            solution.SolutionDir, solution.Name + ".Shared.Entities",
            solution.Name + ".Shared.Entities.csproj");
        var contractsAbs = Path.Combine(
            solution.SolutionDir, solution.Name + ".Shared.Contracts",
            solution.Name + ".Shared.Contracts.csproj");

        // Both files must exist before anything is rewritten, so a broken solution leaves the
        // generated project unedited.
        if (!File.Exists(entitiesAbs) || !File.Exists(contractsAbs))
        {
            throw new CliError(
                $"Solution '{solution.Name}' is missing expected Shared projects.",
                $"Expected:\n  {entitiesAbs}\n  {contractsAbs}",
                "Re-run `velbetec-cli init --solution` to recreate the scaffold.");
        }

        // Relative paths are taken from the project folder. For example,
        // `<sln>/Function.Inventory` to `<sln>/Arena.Shared.Entities/Arena.Shared.Entities.csproj`
        // gives `../Arena.Shared.Entities/Arena.Shared.Entities.csproj`, with separators converted
        // to the local platform's.
        var entitiesRel = Path.GetRelativePath(projectAbs, entitiesAbs).Replace('/', Path.DirectorySeparatorChar);
        var contractsRel = Path.GetRelativePath(projectAbs, contractsAbs).Replace('/', Path.DirectorySeparatorChar);

        // 1. Function project: substitute MSBuild properties.
        var csproj = Directory.GetFiles(projectAbs, "*.csproj", SearchOption.TopDirectoryOnly).First();
        // This reads the csproj after `SetFunctionNameProperty` has saved it, so the function-name
        // property is preserved.
        var csprojContent = File.ReadAllText(csproj)
            .Replace("SHARED_ENTITIES_PATH", entitiesRel)
            .Replace("SHARED_CONTRACTS_PATH", contractsRel);
        File.WriteAllText(csproj, csprojContent);

        // 2. Source files: substitute the namespace + entity/contract usings.
        foreach (var file in Directory.EnumerateFiles(projectAbs, "*.cs", SearchOption.AllDirectories))
        {
            var content = File.ReadAllText(file);
            // Only files that contain the placeholder are rewritten; all other source files in the
            // tree are left untouched.
            if (content.Contains("SOLUTION_NAMESPACE", StringComparison.Ordinal))
            {
                File.WriteAllText(file, content.Replace("SOLUTION_NAMESPACE", solution.Name));
            }
        }
    }

    // ---------------------------------------------------------------------------
    // appsettings management
    // ---------------------------------------------------------------------------

    private static async Task WriteAppsettings(string projectDir, string? gameId, string apiKey)
    {
        // Merges into any existing file instead of replacing it. Keys outside the `VelbeTec`
        // section are kept, and text that is not valid JSON makes `JsonNode.Parse` throw out of
        // this method.
        var path = Path.Combine(projectDir, "appsettings.json");

        JsonObject root;
        if (File.Exists(path))
        {
            var content = await File.ReadAllTextAsync(path);
            // A missing file or a non-object JSON root starts from an empty object, so only the
            // VelbeTec section is guaranteed afterwards.
            root = JsonNode.Parse(content) as JsonObject ?? new JsonObject();
        }
        else
        {
            root = new JsonObject();
        }

        var velbetec = root["VelbeTec"] as JsonObject;
        // A `VelbeTec` value that exists but is not an object, such as a string, is replaced by an
        // empty object and its old value is lost.
        if (velbetec == null)
        {
            velbetec = new JsonObject();
            root["VelbeTec"] = velbetec;
        }

        // With a null game ID, any `GameId` already in the file is kept; the API key is always
        // overwritten.
        if (gameId != null)
        {
            velbetec["GameId"] = gameId;
        }
        velbetec["ApiKey"] = apiKey;

        // Writes indented JSON followed by a platform newline.
        await File.WriteAllTextAsync(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine);
    }

    private static void ValidatePascalName(string value, string flag)
    {
        // A non-null result is the reason the name was rejected and becomes the error detail.
        var error = FunctionNaming.ValidateName(value);
        if (error != null)
        {
            throw new CliError(
                $"Invalid {flag} value '{value}'.",
                error,
                "Names are PascalCase, ASCII letters/digits only, starting with a letter.");
        }
    }

    // ---------------------------------------------------------------------------
    // Template source resolution
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Resolves the installed bundled-template directory for a given templateDirName.
    /// </summary>
    private static string ResolveBundledTemplateDir(string templateDirName)
    {
        // Bundled templates live in a `Templates` folder next to the CLI assembly, e.g.
        // `<cliDir>/Templates/solution`.
        var cliDir = Path.GetDirectoryName(typeof(InitCommand).Assembly.Location)!;
        var dir = Path.Combine(cliDir, "Templates", templateDirName);
        if (!Directory.Exists(dir))
            throw new CliError(
                $"Bundled template '{templateDirName}' not found at {dir}.",
                "The CLI installation appears to be incomplete.",
                "Reinstall the VelbeTec FaaS CLI package.");
        return dir;
    }

    private static async Task<(string shortName, string templateSource, bool ownsTempDir)>
        ResolveTemplateAsync(FaasOptions options, string shortName, string templateDirName, string[] args, bool jsonMode)
    {
        // `--src` is only consulted in bundled mode; once a templates base URL is configured, it
        // is ignored.
        var src = ArgParser.GetValue(args, "--src");

        if (string.IsNullOrWhiteSpace(options.TemplatesBaseUrl))
        {
            // Bundled mode — use bundled templates
            if (!string.IsNullOrWhiteSpace(src))
            {
                // `--src` must point at the parent folder, and the template folder name is
                // appended, e.g. `<src>/simple-function`.
                var path = Path.GetFullPath(Path.Combine(src, templateDirName));
                if (!Directory.Exists(path))
                    throw new CliError($"Template directory not found: {path}",
                        hint: "Check the --src path points to a folder that contains the template directories.");
                return (shortName, path, false);
            }

            var templateDir = ResolveBundledTemplateDir(templateDirName);
            return (shortName, templateDir, false);
        }

        // Remote mode — download from hosted URL
        var baseUrl = options.TemplatesBaseUrl.TrimEnd('/');
        var zipUrl = $"{baseUrl}/{templateDirName}.zip";

        if (!jsonMode)
        {
            Output.Step($"Downloading template from {Output.DimText(zipUrl)}");
        }

        // A fresh folder per run, suffixed with the first 8 hex characters of a new GUID; the
        // `true` returned below makes the caller delete it.
        var tempDir = Path.Combine(Path.GetTempPath(), "velbetec-tmpl-" + Guid.NewGuid().ToString("N")[..8]);
        await DownloadAndExtractZipAsync(zipUrl, tempDir);

        return (shortName, tempDir, true);
    }

    private static async Task DownloadAndExtractZipAsync(string url, string destDir)
    {
        // Uses its own client rather than the one passed into the command. Reading only the
        // headers first lets a bad status fail before any body is downloaded.
        using var http = new HttpClient();
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new CliError(
                "Failed to download function template.",
                $"HTTP {(int)response.StatusCode} {response.StatusCode} from {url}",
                "Check your network connection and that FaaS:TemplatesBaseUrl points to a reachable host.");

        // The zip is staged in a temporary file, and the `finally` deletes it whether extraction
        // succeeds or throws.
        var tempZip = Path.GetTempFileName();
        try
        {
            await using (var fs = File.Create(tempZip))
                await response.Content.CopyToAsync(fs);

            await System.IO.Compression.ZipFile.ExtractToDirectoryAsync(tempZip, destDir);
        }
        finally
        {
            File.Delete(tempZip);
        }
    }

    /// <summary>
    /// Maps a validated template name to its `dotnet new` short name; callers check the name
    /// against `ValidTemplates` first, so the throwing branch only guards against a list and
    /// mapping that disagree.
    /// </summary>
    private static string GetShortName(string template)
    {
        return template.ToLowerInvariant() switch
        {
            "simple" => "ps-function",
            "with-startup" => "ps-function-startup",
            _ => throw new CliError($"Unknown template: {template}"),
        };
    }

    /// <summary>
    /// Maps a template name to the folder or zip name used both for bundled templates and for
    /// downloads.
    /// </summary>
    private static string GetTemplateDirName(string template)
    {
        // Bundled/hosted-zip dir names match the template content, not the dotnet shortname.
        return template.ToLowerInvariant() switch
        {
            "simple" => "simple-function",
            "with-startup" => "function-with-startup",
            _ => throw new CliError($"Unknown template: {template}"),
        };
    }
}
