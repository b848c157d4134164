namespace VelbeTec.FaaS.Cli.Ui;

// Centralises stdout/stderr writes and color discipline. Every command routes its output through
// here so that `--json`, non-TTY contexts (CI), and `NO_COLOR` produce clean, predictable bytes.
internal static class Output
{
    // Palette helpers — callers rarely need the raw codes, but anywhere the UI paints something
    // explicit (table headings, panel titles) uses one of these so the theme stays coherent.
    internal const string SuccessColor = Ansi.BrightGreen;
    /// <summary>
    /// Codes are raw SGR sequences and carry no reset; Ansi.Paint is expected to close them, so
    /// only pass them to the Paint helpers.
    /// </summary>
    internal const string ErrorColor = Ansi.BrightRed;
    internal const string WarnColor = Ansi.BrightYellow;
    internal const string InfoColor = Ansi.BrightCyan;
    internal const string IdColor = Ansi.Cyan;
    internal const string DimColor = Ansi.Grey;
    /// <summary>
    /// Two sequences concatenated (bold, then white), so this entry is longer than the single-code
    /// colours.
    /// </summary>
    internal const string HeadingColor = Ansi.Bold + Ansi.White;

    // Unicode glyphs used as list/step bullets. Kept tightly scoped to single-glyph markers;
    // multi-line flourishes live in Panel.
    private const string SuccessGlyph = "✓";
    private const string ErrorGlyph = "✗";
    private const string WarnGlyph = "!";
    private const string InfoGlyph = "›";
    private const string StepGlyph = "•";

    // Successful completion notice. Intended for end-of-task confirmations that scripts read from
    // stdout — callers should prefer --json for structured consumers.
    internal static void Success(string message) =>
        Console.WriteLine($"{Ansi.Paint(SuccessGlyph, SuccessColor)} {message}");

    /// <summary>
    /// Error, Warn, Info, Step and the hints go to stderr and use PaintErr, which keys colour off
    /// stderr, so stdout stays limited to results when piped.
    /// </summary>
    internal static void Error(string message) =>
        Console.Error.WriteLine($"{Ansi.PaintErr(ErrorGlyph, ErrorColor)} {message}");

    internal static void Warn(string message) =>
        Console.Error.WriteLine($"{Ansi.PaintErr(WarnGlyph, WarnColor)} {message}");

    internal static void Info(string message) =>
        Console.Error.WriteLine($"{Ansi.PaintErr(InfoGlyph, InfoColor)} {message}");

    // Step-level progress ("did X", "waiting for Y"). Dimmed so it doesn't compete with the
    // final success or the eventual output-producing side of the command.
    internal static void Step(string message) =>
        Console.Error.WriteLine($"  {Ansi.PaintErr(StepGlyph, DimColor)} {message}");

    /// <summary>
    /// Writes the message unpainted to stdout; an omitted argument prints an empty line.
    /// </summary>
    internal static void Line(string message = "") => Console.WriteLine(message);

    internal static void Heading(string text)
    {
        // A blank line goes first so each heading is set off from whatever came before it.
        Console.WriteLine();
        Console.WriteLine(Ansi.Paint(text, HeadingColor));
    }

    /// <summary>
    /// Both hint helpers currently behave identically: two-space indent, dimmed, on stderr.
    /// </summary>
    internal static void Hint(string text) =>
        Console.Error.WriteLine(Ansi.PaintErr($"  {text}", DimColor));

    internal static void HintErr(string text) =>
        Console.Error.WriteLine(Ansi.PaintErr($"  {text}", DimColor));

    // Inline color helpers — used inside formatted-string templates where the caller needs to
    // embed a colored fragment (e.g. an id inside a sentence). Thin wrappers over Ansi.Paint that
    // keep call sites tidy and keep the project's color vocabulary in one place.
    internal static string Id(string value) => Ansi.Paint(value, IdColor);

    /// <summary>
    /// Bold is inline here rather than a palette constant; it has no colour.
    /// </summary>
    internal static string Bold(string value) => Ansi.Paint(value, Ansi.Bold);

    internal static string DimText(string value) => Ansi.Paint(value, DimColor);

    internal static string Ok(string value) => Ansi.Paint(value, SuccessColor);

    internal static string Bad(string value) => Ansi.Paint(value, ErrorColor);

    internal static string Warning(string value) => Ansi.Paint(value, WarnColor);
}
