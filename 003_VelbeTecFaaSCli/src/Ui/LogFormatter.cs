using System.Text.RegularExpressions;

namespace VelbeTec.FaaS.Cli.Ui;

// `dn runner logs <frigg>` reads watchdog's own _stdout.txt / _stderr.txt. Two things conspire to
// make that dense. First the watchdog prefixes every captured line with `<yyyy/MM/dd HH:mm:ss>
// <stdout|stderr>:` (frigg's Log(LogLevel, ...) path). Then the ASP.NET default logger wraps every
// record across three physical lines: `<lvl>: <Category.Name>[<id>]` / indented `      <message>`
// / indented `      key=value` for each scope-property of the BeginScope state. With a
// ReceivedMessage scope around the pipeline, one logger.LogInformation line fans out across ~15
// output lines. Collapse them back to one compact line: level tag + dimmed category + message,
// dropping the scope pairs (they're already present as CorrelationId/etc. on the record).
internal static partial class LogFormatter
{
    // Watchdog's LogCallback adds this prefix to every captured stdout/stderr line; downstream of
    // `Log(LogLevel, ...)` that explicit prefix collides with the ASP.NET-style `^[level]:` below.
    // Strip it first so the rest of the line can be parsed normally.
    [GeneratedRegex(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2} (?:stdout|stderr): ?")]
    private static partial Regex WatchdogPrefixRegex();

    // Record-header line: `<lvl>: <Name>[<id>]` (e.g. `info: AuthenticationMiddleware[0]`).
    // Captured even when the message has multiple leading spaces, which the default console
    // formatter emits for the indented body / scope lines.
    [GeneratedRegex(@"^(?<level>trce|dbug|info|warn|fail|crit):(?<rest>.*)$")]
    private static partial Regex LevelRegex();

    /// <summary>
    /// Matches only when the text after the level colon starts with whitespace and then a
    /// `Name[id]` token, so `info: Foo[0]` yields `Foo[0]`; text with no leading space, or no
    /// bracketed id, falls through to the plain level tag.
    /// </summary>
    [GeneratedRegex(@"^\s+(?<source>[\w.]+\[\d+\])")]
    private static partial Regex SourceRegex();

    // Collapse one captured log line into a single formatted line. Lines without a level header
    // (body + scope-pair continuation lines) are returned as-is after the prefix is stripped.
    internal static string Format(string text)
    {
        // Trim line endings before matching: `$` in LevelRegex would otherwise leave a trailing
        // `\r` inside `rest` and carry it into the painted output.
        string stripped = text.TrimEnd('\n', '\r');
        stripped = WatchdogPrefixRegex().Replace(stripped, string.Empty);

        // Run this only after the prefix strip, because the level pattern is anchored at the start
        // and a watchdog timestamp in front would make every record miss.
        Match header = LevelRegex().Match(stripped);
        if (!header.Success)
        {
            // Body and scope-pair lines keep their indentation, so continuation text still lines
            // up under its header when printed.
            return stripped;
        }

        string level = header.Groups["level"].Value;
        string rest = header.Groups["rest"].Value;

        // `info: Foo[0]` without trailing inline message — just tag the level + source.
        Match source = SourceRegex().Match(rest);
        if (source.Success)
        {
            string sourceText = source.Groups["source"].Value;
            // Slice by the match length, which includes the leading whitespace, so `rest` = `
            // Foo[0] hi` keeps only ` hi` as the remainder.
            string remainder = rest[source.Length..];
            // Exactly one space is put back after the colon, which normalises however many spaces
            // the console formatter emitted.
            return $"{Ansi.Paint(level, ColorFor(level))}: {Ansi.Paint(sourceText, Output.DimColor)}{remainder}";
        }

        return $"{Ansi.Paint(level, ColorFor(level))}:{rest}";
    }

    /// <summary>
    /// Unknown level strings fall back to dim; `crit` joins bold and bright red here because no
    /// palette entry covers it.
    /// </summary>
    private static string ColorFor(string level) => level switch
    {
        "crit" => Ansi.Bold + Ansi.BrightRed,
        "fail" => Output.ErrorColor,
        "warn" => Output.WarnColor,
        "info" => Output.SuccessColor,
        "dbug" => Output.IdColor,
        "trce" => Output.DimColor,
        _ => Output.DimColor,
    };
}
