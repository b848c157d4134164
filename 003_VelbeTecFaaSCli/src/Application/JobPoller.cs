using System.Text;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Ui;

namespace VelbeTec.FaaS.Cli.Application;

internal sealed record JobResult(string? Service, string? Image);

/// <summary>
/// Polls a deploy or update job until it ends. Request: <c>POST function-job-status</c> with
/// <c>{"jobId": "..."}</c>. Reply: <c>{"jobId", "status", "stage", "service", "image", "error"}</c>,
/// where status is "queued" or "running" while the job goes on and "succeeded" or "failed" at its
/// end, stage is a short text of what it is doing now, and error says why a failed job failed.
/// </summary>
internal static class JobPoller
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    internal static async Task<JobResult> PollAsync(
        HttpClient http,
        string jobId,
        string operation,
        string fallbackService,
        string? fallbackNamespace,
        Spinner? spinner,
        CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(new { jobId }, JsonOptions.Default);
        while (true)
        {
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync("function-job-status", content, ct);
            await ErrorRenderer.EnsureSuccessAsync(response, $"get the status of {operation} job '{jobId}'");

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var status = ReadString(root, "status");
            var stage = ReadString(root, "stage");
            if (stage != null) spinner?.SetStage(stage);

            if (string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase))
                return new JobResult(ReadString(root, "service") ?? fallbackService, ReadString(root, "image"));

            if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                var where = string.IsNullOrEmpty(fallbackNamespace) ? string.Empty : $" in namespace '{fallbackNamespace}'";
                throw new CliError(
                    $"The {operation} of '{ReadString(root, "service") ?? fallbackService}'{where} failed.",
                    ReadString(root, "error") ?? stage,
                    $"Job id: {jobId}. Run `velbetec-cli logs --name {fallbackService}` for the function's output.");
            }

            await Task.Delay(PollInterval, ct);
        }
    }

    private static string? ReadString(JsonElement root, string property) =>
        root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
