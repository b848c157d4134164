using System.Text;

namespace VelbeTec.FaaS.Cli.Ui;

internal static class Ansi
{
    internal const string Reset = "\u001b[0m";
    internal const string Bold = "\u001b[1m";
    internal const string Dim = "\u001b[2m";
    internal const string Underline = "\u001b[4m";
    internal const string Red = "\u001b[31m";
    internal const string Green = "\u001b[32m";
    internal const string Yellow = "\u001b[33m";
    internal const string Blue = "\u001b[34m";
    internal const string Magenta = "\u001b[35m";
    internal const string Cyan = "\u001b[36m";
    internal const string White = "\u001b[37m";
    internal const string Grey = "\u001b[90m";
    internal const string BrightRed = "\u001b[91m";
    internal const string BrightGreen = "\u001b[92m";
    internal const string BrightYellow = "\u001b[93m";
    internal const string BrightCyan = "\u001b[96m";

    internal static bool StdoutColors => DetectColors(Console.IsOutputRedirected);
    internal static bool StderrColors => DetectColors(Console.IsErrorRedirected);

    internal static void ResetDetection() { /* no-op, detection is stateless */ }

    internal static string Paint(string text, string style)
    {
        if (!StdoutColors) return text;
        return $"{style}{text}{Reset}";
    }

    internal static string PaintErr(string text, string style)
    {
        if (!StderrColors) return text;
        return $"{style}{text}{Reset}";
    }

    /// <summary>
    /// Returns the number of visible characters in a string, skipping
    /// ANSI CSI escape sequences (ESC [ ... final-byte).
    /// Used by table renderers so padding accounts for invisible styling bytes.
    /// </summary>
    internal static int VisibleLength(string text)
    {
        var visible = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\x1b' && i + 1 < text.Length && text[i + 1] == '[')
            {
                i += 2;
                while (i < text.Length && !IsAnsiFinal(text[i])) i++;
                // skip the final byte as well via the for-loop increment
            }
            else
            {
                visible++;
            }
        }
        return visible;
    }

    /// <summary>
    /// Returns a string padded on the right with spaces so that its
    /// <see cref="VisibleLength"/> equals <paramref name="width"/>.
    /// If the text is already at least that wide, it is returned unchanged.
    /// </summary>
    internal static string PadVisibleRight(string text, int width)
    {
        var pad = width - VisibleLength(text);
        return pad > 0 ? text + new string(' ', pad) : text;
    }

    /// <summary>
    /// Returns a string padded on the left with spaces so that its
    /// <see cref="VisibleLength"/> equals <paramref name="width"/>.
    /// </summary>
    internal static string PadVisibleLeft(string text, int width)
    {
        var pad = width - VisibleLength(text);
        return pad > 0 ? new string(' ', pad) + text : text;
    }

    /// <summary>
    /// Truncates a string to exactly <paramref name="width"/> visible characters,
    /// appending '…' (U+2026) if truncation occurs.  If the text fits,
    /// it is returned unchanged.
    /// </summary>
    internal static string TruncateVisible(string text, int width)
    {
        if (width <= 0) return string.Empty;
        if (VisibleLength(text) <= width) return text;

        var target = width - 1; // reserve one column for '…'
        var sb = new StringBuilder(text.Length);
        int visible = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\x1b' && i + 1 < text.Length && text[i + 1] == '[')
            {
                sb.Append(text[i]).Append(text[i + 1]);
                i += 2;
                while (i < text.Length && !IsAnsiFinal(text[i]))
                {
                    sb.Append(text[i]);
                    i++;
                }
                if (i < text.Length) sb.Append(text[i]);
            }
            else
            {
                if (visible >= target) break;
                sb.Append(text[i]);
                visible++;
            }
        }
        sb.Append(Reset);
        sb.Append('…');
        return sb.ToString();
    }

    private static bool IsAnsiFinal(char c) => c >= '@' && c <= '~';

    // When colours are enabled, UTF-8 output is switched on as well so
    // emoji/Unicode glyphs render on consoles that default to another codepage.
    private static bool DetectColors(bool redirected)
    {
        // FORCE_COLOR overrides NO_COLOR (which overrides TTY detection).
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FORCE_COLOR")))
            return true;

        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")))
            return false;

        // VELBETEC_CLI_NO_COLOR is a CLI-specific escape hatch.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELBETEC_CLI_NO_COLOR")))
            return false;

        if (redirected)
            return false;

        // TERM=dumb is set inside many CI/IDE agents and tells programs that the
        // terminal is unable to render ANSI escape sequences. Respect that hint.
        if (string.Equals(Environment.GetEnvironmentVariable("TERM"), "dumb", StringComparison.OrdinalIgnoreCase))
            return false;

        TryEnableUtf8Output();
        return true;
    }

    private static void TryEnableUtf8Output()
    {
        try
        {
            if (Console.OutputEncoding.CodePage != Encoding.UTF8.CodePage)
                Console.OutputEncoding = Encoding.UTF8;
        }
        catch
        {
            // Some hosts refuse OutputEncoding writes; the codepage already in
            // effect is kept in that case.
        }
    }
}
