/*
 * Deploys a new function from a local project. It resolves the name from the source directory,
 * stops if that name is already listed, publishes and packs the project, and posts the archive to
 * function-deploy. The gateway returns a job id, which JobPoller polls until it yields a
 * JobResult, with a spinner in text mode. One cancellation token covers both the upload and the
 * polling.
 */
using System.Text;
using System.Text.Json;
using Cli = VelbeTec.FaaS.Cli;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class DeployCommand
{
    /// <summary>
    /// Label width for the summary; "namespace" is the longest label at 9 characters.
    /// </summary>
    private const int FieldWidth = 9;

    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = Application.OutputMode.IsJson(args);
        var srcDir = Path.GetFullPath(
            Application.ArgParser.GetValue(args, "--src") ?? Directory.GetCurrentDirectory());
        // --tag defaults to "latest"; --namespace stays null when absent and is passed along as
        // null.
        var tag = Application.ArgParser.GetValue(args, "--tag") ?? "latest";
        var ns = Application.ArgParser.GetValue(args, "--namespace");

        var resolved = Application.NameResolver.Resolve(srcDir);

        if (!jsonMode)
        {
            Ui.Output.Info($"Deploying function {Ui.Output.Id(resolved.Pascal)} (tag {Ui.Output.Id(tag)})");
            Ui.Output.Step("Checking for existing deployment…");
        }
        // The existence check runs before the build so a name clash fails without publishing
        // anything.
        if (await FunctionExistsAsync(http, resolved.Pascal))
            throw new Application.CliError(
                $"Function '{resolved.Pascal}' already exists.",
                "A function with this name is already deployed.",
                $"Use `velbetec-cli update` to redeploy, or `velbetec-cli delete --name {resolved.Pascal}` first.");

        if (!jsonMode) Ui.Output.Step($"Building project from {Ui.Output.DimText(srcDir)}");
        // A null archive means the publish step failed.
        var (archive, artifactDir) = await Application.ProjectPublisher.PublishAndPackAsync(srcDir);
        if (archive is null)
            throw new Application.CliError(
                "Failed to build the function project.",
                "`dotnet publish` returned a non-zero exit code. See the build output above for details.",
                "Check the csproj compiles locally with `dotnet build` first.");

        if (!jsonMode)
        {
            Ui.Output.Step($"Archive size: {FormatBytes(archive.Length)}");
            Ui.Output.Step("Uploading archive…");
        }

        var payload = JsonSerializer.Serialize(
            new { pascalName = resolved.Pascal, tag, ns, zip = archive },
            JsonOptions.Default
        );
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");

        // The hook's token is shared by the upload and the poller, so cancelling also stops
        // polling.
        using var cts = Application.CancellationHook.Install();

        using var triggerResponse = await http.PostAsync("function-deploy", content, cts.Token);
        await Application.ErrorRenderer.EnsureSuccessAsync(triggerResponse, "deploy function");

        var triggerBody = await triggerResponse.Content.ReadAsStringAsync();
        var jobId = ExtractJobId(triggerBody);

        // With no job id there is nothing to poll, so an accepted trigger response without a
        // string jobId is still an error.
        if (string.IsNullOrEmpty(jobId))
            throw new Application.CliError(
                "Gateway did not return a job id.",
                "The deploy was accepted but no jobId was included in the response — cannot poll for completion.",
                "Check that the function-deploy service is up-to-date.");

        Application.JobResult result;
        // Both branches poll with the same arguments; only text mode passes a spinner, which is
        // disposed when polling returns or throws.
        if (jsonMode)
            result = await Application.JobPoller.PollAsync(
                http, jobId, "deploy", resolved.Pascal, ns, null, cts.Token);
        else
            using (var spinner = Ui.Spinner.Start("Queued, waiting for builder…"))
                result = await Application.JobPoller.PollAsync(
                    http, jobId, "deploy", resolved.Pascal, ns, spinner, cts.Token);

        if (jsonMode)
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                status = "deployed",
                service = result.Service ?? resolved.Pascal,
                image = result.Image,
                jobId,
            }, JsonOptions.Default));
            return 0;
        }

        RenderSummary(result, resolved.Pascal, tag, ns);
        return 0;
    }

    /// <summary>
    /// Returns the jobId string from a JSON object body, or null when the body is not valid JSON,
    /// lacks jobId, or holds it as a non-string such as a number.
    /// </summary>
    private static string? ExtractJobId(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("jobId", out var j) && j.ValueKind == JsonValueKind.String
                ? j.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void RenderSummary(Application.JobResult result, string service, string tag, string? ns)
    {
        Console.WriteLine();
        Ui.Output.Success($"Deployed {Ui.Output.Id(service)}");
        Console.WriteLine();
        WriteField("service", Ui.Output.Id(service), FieldWidth);
        WriteField("tag", Ui.Output.Id(tag), FieldWidth);
        if (!string.IsNullOrEmpty(ns)) WriteField("namespace", ns, FieldWidth);
        if (!string.IsNullOrEmpty(result.Image)) WriteField("image", Ui.Output.DimText(result.Image), FieldWidth);
    }

    private static void WriteField(string key, string value, int width)
    {
        Console.WriteLine($"  {Ui.Ansi.PadVisibleRight(Ui.Output.DimText(key), width)}  {value}");
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches GB, then keeps at most
    /// two decimals: 1536 gives "1.5 KB" and 5242880 gives "5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        var idx = 0; double n = bytes;
        while (n >= 1024 && idx < units.Length - 1) { n /= 1024; idx++; }
        return $"{n:0.##} {units[idx]}";
    }

    /// <summary>
    /// Compares each listed name with an ordinal, case-sensitive match, so "playerprofile" does not
    /// collide with "PlayerProfile".
    /// </summary>
    private static async Task<bool> FunctionExistsAsync(HttpClient http, string pascalName)
    {
        using var resp = await http.PostAsync("function-list", null);
        await Application.ErrorRenderer.EnsureSuccessAsync(resp, "check existing functions");
        var body = await resp.Content.ReadAsStringAsync();

        using var doc = JsonDocument.Parse(body);
        foreach (var svc in doc.RootElement.EnumerateArray())
        {
            if (string.Equals(svc.GetProperty("name").GetString(), pascalName, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
