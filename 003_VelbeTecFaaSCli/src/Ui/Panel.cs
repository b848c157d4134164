namespace VelbeTec.FaaS.Cli.Ui;

// Unicode-bordered info card for top-of-output banners (dn version, dn auth whoami, daemon info).
// Not used for long tables — those have their own column logic — and not for error dumps, which
// stay on stderr plain. The panel is intentionally narrower than the terminal so the CLI stays
// readable in a naive copy/paste flow.
internal sealed class Panel
{
    // 1-cell pad on each side of content so text doesn't cling to the border.
    private const int InnerPadding = 1;

    // Cap at something reasonable even if the terminal is wide — a 200-char banner reads worse
    // than an 80-char one.
    private const int MaxWidth = 80;

    private readonly string title;
    private readonly string? titleStyle;
    private readonly List<string> lines = new();
    private string borderColor = Output.DimColor;

    internal Panel(string title, string? titleStyle = null)
    {
        this.title = title;
        this.titleStyle = titleStyle;
    }

    internal Panel WithBorderColor(string color)
    {
        this.borderColor = color;
        return this;
    }

    internal Panel AddLine(string line = "")
    {
        this.lines.Add(line);
        return this;
    }

    internal Panel AddField(string key, string value, int keyWidth)
    {
        // Padding is applied after painting, so it must measure visible width; padding raw text
        // would be thrown off by the escape bytes.
        string paintedKey = Ansi.PadVisibleRight(Output.DimText(key), keyWidth);
        this.lines.Add($"{paintedKey}  {value}");
        return this;
    }

    internal void Render()
    {
        // Compute interior width = max visible-width across content + title, then clamp. Both
        // title and content lines are computed from the same widest row so the border rectangle
        // stays rectangular.
        int contentMax = Ansi.VisibleLength(this.title) + 2; // "title" + leading padding for the corner curve
        foreach (string line in this.lines)
        {
            contentMax = Math.Max(contentMax, Ansi.VisibleLength(line));
        }

        // Lines wider than 80 are truncated below rather than wrapped.
        int innerWidth = Math.Min(contentMax, MaxWidth);
        // Bottom border spans the inner width plus the one-cell padding on each side.
        int outerWidth = innerWidth + 2;

        // Top border carries the title: `╭─ <title> ─...─╮` across the full outer width. Reserve
        // two cells for the corner curves plus one space on each side of the title.
        int titleRegionWidth = Math.Max(innerWidth - 2, 0);
        string paintedTitle = Ansi.TruncateVisible(this.title, titleRegionWidth);
        int titleVisible = Ansi.VisibleLength(paintedTitle);
        // Style is applied after truncation so cutting never splits the title's own escape codes.
        string titleDecorated = this.titleStyle is null ? paintedTitle : Ansi.Paint(paintedTitle, this.titleStyle);
        // With outer width innerWidth+2, `╭─ ` plus title plus a space plus dashes plus `╮` has to
        // equal it, which leaves innerWidth-titleVisible-1 dashes.
        int trailingDashes = Math.Max(innerWidth - titleVisible - 1, 0);

        var top = new System.Text.StringBuilder();
        top.Append(Paint("╭─ "));
        top.Append(titleDecorated);
        top.Append(Paint(" "));
        if (trailingDashes > 0)
        {
            top.Append(Paint(new string('─', trailingDashes)));
        }
        top.Append(Paint("╮"));
        Console.WriteLine(top.ToString());

        foreach (string line in this.lines)
        {
            // Truncate then pad, so every row is exactly innerWidth visible cells and the right
            // border lines up.
            string content = Ansi.PadVisibleRight(Ansi.TruncateVisible(line, innerWidth), innerWidth);
            Console.WriteLine($"{Paint("│")} {content} {Paint("│")}");
        }

        // Example: innerWidth 20 gives 22 dashes, matching the side rows `│ ` + 20 + ` │`.
        Console.WriteLine(Paint("╰") + Paint(new string('─', outerWidth)) + Paint("╯"));
    }

    private string Paint(string text) => Ansi.Paint(text, this.borderColor);
}
