namespace VelbeTec.FaaS.Cli.Application;

/// <summary>
/// The error every command throws for a failure the user can act on. ErrorRenderer shows the
/// summary first, then the detail and the hint.
/// </summary>
internal sealed class CliError(string summary, string? detail = null, string? hint = null) : Exception(summary)
{
    internal string Summary { get; } = summary;
    internal string? Detail { get; } = detail;
    internal string? Hint { get; } = hint;
}
