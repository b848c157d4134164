using System.Text.Json;
using VelbeTec.FaaS.Cli.Ui;

namespace VelbeTec.FaaS.Cli.Application;

internal static class ErrorRenderer
{
    /// <summary>
    /// Renders any exception and returns the exit code. Exceptions other than CliError carry only
    /// their message, so a failed connection still reads as one line and not as a stack trace.
    /// </summary>
    internal static int Render(Exception ex, bool jsonMode)
    {
        var error = ex as CliError ?? new CliError(ex.Message);

        if (jsonMode)
        {
            // stdout stays one JSON document, so scripts parse failures the way they parse results.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                status = "error",
                error = error.Summary,
                detail = error.Detail,
                hint = error.Hint,
            }, JsonOptions.Default));
            return 1;
        }

        Output.Error(error.Summary);
        if (!string.IsNullOrWhiteSpace(error.Detail)) Output.HintErr(error.Detail);
        if (!string.IsNullOrWhiteSpace(error.Hint)) Output.HintErr(error.Hint);
        return 1;
    }

    /// <summary>
    /// Throws a CliError naming the action and the HTTP status on a non-success reply. The
    /// backend's error bodies are <c>{"error": "..."}</c>; any other body is shown as it came.
    /// </summary>
    internal static async Task EnsureSuccessAsync(HttpResponseMessage response, string action)
    {
        if (response.IsSuccessStatusCode) return;

        var body = await response.Content.ReadAsStringAsync();
        var message = body.Trim();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                message = e.GetString() ?? message;
        }
        catch (JsonException)
        {
            // Not JSON: the raw text is the gateway's message.
        }

        var status = $"HTTP {(int)response.StatusCode} {response.StatusCode}";
        throw new CliError(
            $"Failed to {action}.",
            string.IsNullOrEmpty(message) ? status : $"{status}: {message}");
    }
}
