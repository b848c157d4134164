/*
 * Rebuilds the function project found at --src, uploads the packed archive to the gateway's
 * function-update endpoint, and waits for the resulting job to finish. The function name comes
 * from NameResolver and the archive from ProjectPublisher; the gateway reply must carry a string
 * jobId, which JobPoller follows to a final JobResult. Output is progress lines plus a field
 * summary, or a single JSON object under --json.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Application;
using VelbeTec.FaaS.Cli.Ui;
using static VelbeTec.FaaS.Cli.Ui.Output;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class UpdateCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        var jsonMode = OutputMode.IsJson(args);

        var src = Path.GetFullPath(ArgParser.GetValue(args, "--src") ?? Directory.GetCurrentDirectory());
        var tag = ArgParser.GetValue(args, "--tag") ?? "latest";
        var ns = ArgParser.GetValue(args, "--namespace");

        // The resolved Pascal name becomes the Service field of the payload and the fallback
        // service when polling.
        var resolved = NameResolver.Resolve(src);

        if (!jsonMode)
        {
            Info($"Updating function {Id(resolved.Pascal)} (tag {Id(tag)})");
            Step("Building project from " + DimText(src));
        }

        // A null archive is treated as a failed build; the second tuple element is not used here.
        var (archive, _) = await ProjectPublisher.PublishAndPackAsync(src);
        if (archive is null)
        {
            throw new CliError(
                "Failed to build the function project.",
                "`dotnet publish` returned a non-zero exit code. See the build output above for details.",
                "Check the csproj compiles locally with `dotnet build` first.");
        }

        if (!jsonMode)
        {
            Step($"Archive size: {FormatBytes(archive.Length)}");
            Step("Uploading archive…");
        }

        // The archive travels inside the JSON body as the Upload property together with the
        // service, tag and namespace.
        var payload = JsonSerializer.Serialize(new
        {
            Service = resolved.Pascal,
            Tag = tag,
            Namespace = ns,
            Upload = archive
        }, JsonOptions.Default);

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        // One token covers both the upload and the polling that follows.
        using var cts = CancellationHook.Install();
        using var triggerResponse = await http.PostAsync("function-update", content, cts.Token);
        // A non-success status is handed to ErrorRenderer before the body is read as a job
        // response.
        await ErrorRenderer.EnsureSuccessAsync(triggerResponse, "update function");

        var body = await triggerResponse.Content.ReadAsStringAsync();
        // A malformed body, a missing jobId or a non-string jobId all yield null and end in the
        // error below.
        var jobId = ExtractJobId(body);
        if (string.IsNullOrEmpty(jobId))
        {
            throw new CliError(
                "Gateway did not return a job id.",
                "The update was accepted but no jobId was included in the response — cannot poll for completion.",
                "Check that the function-update service is up-to-date.");
        }

        // In --json mode we don't show a spinner (no TTY progress), but still poll to completion,
        // so the result carries the terminal job status rather than a handle to track later.
        // The spinner is scoped so it restores the cursor before the summary is printed.
        JobResult result;
        if (jsonMode)
        {
            result = await JobPoller.PollAsync(http, jobId, operation: "update", fallbackService: resolved.Pascal, fallbackNamespace: ns, null, cts.Token);
        }
        else
        {
            // The spinner is passed to the poller, which can update its text while the job runs.
            using (var spinner = Spinner.Start("Queued, waiting for builder…"))
            {
                result = await JobPoller.PollAsync(http, jobId, "update", resolved.Pascal, ns, spinner, cts.Token);
            }
        }

        if (jsonMode)
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                status = "updated",
                service = result.Service ?? resolved.Pascal,
                image = result.Image,
                jobId
            }, JsonOptions.Default));
            return 0;
        }

        RenderSummary(result, resolved.Pascal, tag, ns);
        return 0;
    }

    private static string? ExtractJobId(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("jobId", out var job) && job.ValueKind == JsonValueKind.String
                ? job.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    private static void RenderSummary(JobResult result, string service, string tag, string? ns)
    {
        Console.WriteLine();
        Success($"Updated {Id(service)}");
        Console.WriteLine();
        WriteField("service", Id(service));
        WriteField("tag", Id(tag));
        // The namespace and image rows are printed only when they have a value.
        if (!string.IsNullOrEmpty(ns))
        {
            WriteField("namespace", ns);
        }
        if (!string.IsNullOrEmpty(result.Image))
        {
            WriteField("image", DimText(result.Image));
        }
    }

    /// <summary>
    /// Pads by visible width so the escape codes added by DimText do not skew alignment; the
    /// default width 9 fits "namespace".
    /// </summary>
    private static void WriteField(string key, string value, int width = 9) =>
        Console.WriteLine($"  {Ansi.PadVisibleRight(DimText(key), width)}  {value}");

    private static string FormatBytes(long bytes)
    {
        var units = new[] { "B", "KB", "MB", "GB" };
        var i = 0;
        double d = bytes;
        // Divides by 1024 until under 1024 or at GB, e.g. 1,572,864 bytes becomes 1.5 MB; larger
        // sizes stay in GB.
        while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
        return $"{d:0.##} {units[i]}";
    }
}
