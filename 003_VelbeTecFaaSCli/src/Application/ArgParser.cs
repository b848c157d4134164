namespace VelbeTec.FaaS.Cli.Application;

/// <summary>
/// Intentionally-lightweight argv scanning: <c>--key value</c> pairs, case-insensitive key
/// match, first hit wins. No short forms, no structured parsing — subcommands use small
/// helper lookups rather than a declared options model.
/// </summary>
internal static class ArgParser
{
    /// <summary>
    /// Returns the value that follows the first <paramref name="key"/> occurrence. Values
    /// that look like flags (start with <c>--</c>) are still returned; callers are
    /// responsible for that edge case.
    /// </summary>
    internal static string? GetValue(string[] args, string key)
    {
        // Stops one short of the end so a key given as the last argument has no value and yields
        // null.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }

    internal static string RequireValue(string[] args, string key) =>
        GetValue(args, key) ?? throw new ArgumentException($"Missing required option: {key}");

    /// <summary>True when <paramref name="key"/> is present as a bare flag (no value).</summary>
    internal static bool HasFlag(string[] args, string key) =>
        args.Any(a => string.Equals(a, key, StringComparison.OrdinalIgnoreCase));
}
