namespace VelbeTec.FaaS.Cli.Application;

internal static class SolutionLocator
{
    internal sealed record SolutionLocation(string SlnPath, string SolutionDir, string Name);

    /// <summary>
    /// The given .sln wins; otherwise the first .sln found walking up from startDir. Null when
    /// there is none, so callers decide whether a solution is required.
    /// </summary>
    internal static SolutionLocation? Resolve(string? slnPath, string startDir)
    {
        if (!string.IsNullOrWhiteSpace(slnPath))
        {
            var full = Path.GetFullPath(slnPath);
            if (!File.Exists(full))
                throw new CliError(
                    $"Solution file '{full}' not found.",
                    hint: "Check the --solution-path value.");
            return ToLocation(full);
        }

        for (var dir = new DirectoryInfo(Path.GetFullPath(startDir)); dir != null; dir = dir.Parent)
        {
            if (!dir.Exists) continue;
            var sln = dir.EnumerateFiles("*.sln").OrderBy(f => f.Name, StringComparer.Ordinal).FirstOrDefault();
            if (sln != null) return ToLocation(sln.FullName);
        }

        return null;
    }

    private static SolutionLocation ToLocation(string slnPath) =>
        new(slnPath, Path.GetDirectoryName(slnPath)!, Path.GetFileNameWithoutExtension(slnPath));
}
