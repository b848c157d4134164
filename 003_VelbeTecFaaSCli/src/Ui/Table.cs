namespace VelbeTec.FaaS.Cli.Ui;

// Column-aligned plain-text table. Two-space gutter, uppercase bold headers, dim separator row.
// Deliberately smaller than a Spectre-style renderer — every cell is a fully-formed string (callers
// do their own ANSI painting) and only need visible-width-aware padding. When a column's contents
// exceed the rest of the terminal, nothing gets truncated; the CLI assumes a modern terminal size.
internal sealed class Table
{
    internal enum Align { Left, Right }

    private readonly List<Column> columns = new();
    private readonly List<string[]> rows = new();

    internal Table AddColumn(string header, Align align = Align.Left)
    {
        this.columns.Add(new Column(header, align));
        return this;
    }

    internal Table AddRow(params string[] cells)
    {
        // Each row must match the column count exactly; Render indexes row[c] with no bounds
        // checks.
        if (cells.Length != this.columns.Count)
        {
            throw new ArgumentException($"Expected {this.columns.Count} cells, got {cells.Length}.", nameof(cells));
        }

        this.rows.Add(cells);
        return this;
    }

    internal void Render()
    {
        if (this.rows.Count == 0)
        {
            // Caller already wrote any empty-state message; skip the bare header row so an empty
            // list doesn't render as `CPU  GB` with nothing under it.
            return;
        }

        // Visible widths measured WITHOUT ANSI so headers like `GB` (2 chars, even with bold
        // escapes around them) don't inflate the column over the bolded headers being made.
        int[] widths = new int[this.columns.Count];
        // Start each width at the header's width so a column is never narrower than its label.
        for (int c = 0; c < this.columns.Count; c++)
        {
            widths[c] = Ansi.VisibleLength(this.columns[c].Header);
        }

        foreach (string[] row in this.rows)
        {
            for (int c = 0; c < this.columns.Count; c++)
            {
                int visible = Ansi.VisibleLength(row[c]);
                if (visible > widths[c])
                {
                    widths[c] = visible;
                }
            }
        }

        // Header row: bold + uppercase so it scans cleanly. uppercase is deliberate — plain
        // "Cpu" reads like a sentence, all-caps reads like a column.
        var header = new System.Text.StringBuilder();
        for (int c = 0; c < this.columns.Count; c++)
        {
            // Uppercasing doesn't change character count for typical ASCII headers, so the widths
            // measured from the original headers still fit.
            string label = Ansi.Paint(this.columns[c].Header.ToUpperInvariant(), Output.HeadingColor);
            header.Append(Pad(label, widths[c], this.columns[c].Alignment));
            if (c < this.columns.Count - 1)
            {
                header.Append("  ");
            }
        }
        Console.WriteLine(header.ToString());

        // Separator: em-style dashes dimmed so they frame the content without competing.
        var separator = new System.Text.StringBuilder();
        for (int c = 0; c < this.columns.Count; c++)
        {
            // The dash run is sized to the column width rather than to the text, so it spans the
            // whole column.
            separator.Append(Ansi.Paint(new string('─', widths[c]), Output.DimColor));
            if (c < this.columns.Count - 1)
            {
                separator.Append("  ");
            }
        }
        Console.WriteLine(separator.ToString());

        foreach (string[] row in this.rows)
        {
            var line = new System.Text.StringBuilder();
            for (int c = 0; c < this.columns.Count; c++)
            {
                line.Append(Pad(row[c], widths[c], this.columns[c].Alignment));
                if (c < this.columns.Count - 1)
                {
                    line.Append("  ");
                }
            }
            Console.WriteLine(line.ToString());
        }
    }

    /// <summary>
    /// Right alignment pads on the left, for numeric columns; both paths pad by visible width and
    /// never truncate.
    /// </summary>
    private static string Pad(string cell, int width, Align align) =>
        align == Align.Right
            ? Ansi.PadVisibleLeft(cell, width)
            : Ansi.PadVisibleRight(cell, width);

    private sealed record Column(string Header, Align Alignment);
}
