namespace VelbeTec.FaaS.Cli.Application;

/// <summary>
/// <c>--json</c> may stand anywhere among the arguments, so it is looked up as a bare flag.
/// </summary>
internal static class OutputMode
{
    internal static bool IsJson(string[] args) => ArgParser.HasFlag(args, "--json");
}
