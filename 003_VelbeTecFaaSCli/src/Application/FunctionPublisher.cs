/*
 * Builds a function project, sends the zipped build to the gateway's deploy or update route, and
 * waits for the job that the route starts, then returns the job's service and image.
 * ProjectPublisher supplies the archive, ErrorRenderer turns a refused reply into a CliError, and
 * JobPoller polls the job, with or without a spinner. Every failure ends in a CliError rather than
 * a return value.
 */
using System.Text;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Ui;

namespace VelbeTec.FaaS.Cli.Application;

/// <summary>
/// One deploy or update for publish: the same publish, upload and job poll as DeployCommand and
/// UpdateCommand, with their routes and payloads, but no output of its own.
/// </summary>
internal static class FunctionPublisher
{
    internal enum Kind { Deploy, Update }

    internal static async Task<JobResult> ExecuteAsync(
        HttpClient http,
        Kind kind,
        SolutionProjects.FunctionProject project,
        string tag,
        string? ns,
        bool showSpinner,
        CancellationToken ct)
    {
        var (archive, _) = await ProjectPublisher.PublishAndPackAsync(project.ProjectDir);
        if (archive is null)
            throw new CliError(
                "Failed to build the function project.",
                "`dotnet publish` returned a non-zero exit code. See the build output above for details.");

        // The two routes name the same data differently: deploy takes pascalName, ns and zip,
        // while update takes service, namespace and upload. The byte[] archive is serialized as a
        // base64 string. The cast to object lets both anonymous shapes share one variable.
        var (route, operation, body) = kind == Kind.Deploy
            ? ("function-deploy", "deploy", (object)new { pascalName = project.PascalName, tag, ns, zip = archive })
            : ("function-update", "update", new { service = project.PascalName, tag, @namespace = ns, upload = archive });
        using var content = new StringContent(JsonSerializer.Serialize(body, JsonOptions.Default), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(route, content, ct);
        await ErrorRenderer.EnsureSuccessAsync(response, $"{operation} function");

        // Only a string jobId counts, so a missing, null or numeric one ends in the CliError
        // below.
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var jobId = doc.RootElement.TryGetProperty("jobId", out var j) && j.ValueKind == JsonValueKind.String
            ? j.GetString()
            : null;
        if (string.IsNullOrEmpty(jobId))
            throw new CliError("Gateway did not return a job id.");

        if (!showSpinner)
            return await JobPoller.PollAsync(http, jobId, operation, project.PascalName, ns, null, ct);
        using var spinner = Spinner.Start("Queued, waiting for builder…");
        return await JobPoller.PollAsync(http, jobId, operation, project.PascalName, ns, spinner, ct);
    }
}
