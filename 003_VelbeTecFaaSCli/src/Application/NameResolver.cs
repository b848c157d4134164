/*
 * Picks one project file from the source folder and reads the function's name from it through
 * SolutionProjects.ReadFunctionName; either step finding nothing ends in a CliError with a hint.
 */
namespace VelbeTec.FaaS.Cli.Application;

/// <summary>
/// A function's name comes from <c>&lt;VelbeTecFunctionName&gt;</c> in its csproj, which init
/// writes, so commands run from the project folder need no --name.
/// </summary>
internal static class NameResolver
{
    internal sealed record ResolvedName(string Pascal);

    internal static ResolvedName Resolve(string srcDir)
    {
        // Only the top folder is searched, and a missing folder gives null instead of an
        // exception; ordinal sorting makes the choice among several csproj files repeatable, e.g.
        // A.csproj before b.csproj.
        var csproj = Directory.Exists(srcDir)
            ? Directory.GetFiles(srcDir, "*.csproj", SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault()
            : null;
        if (csproj == null)
            throw new CliError(
                $"No .csproj found in '{srcDir}'.",
                "The function name is read from <VelbeTecFunctionName> in the project file.",
                "Run from the function's project folder, or pass --src <path>.");

        // A whitespace-only name also counts as missing, because ReadFunctionName trims it before
        // checking for empty.
        var name = SolutionProjects.ReadFunctionName(csproj)
            ?? throw new CliError(
                $"'{Path.GetFileName(csproj)}' has no <VelbeTecFunctionName>.",
                "The function name is read from <VelbeTecFunctionName> in the project file.",
                "Add <VelbeTecFunctionName>YourFunction</VelbeTecFunctionName> to a <PropertyGroup>, or scaffold with `velbetec-cli init`.");
        return new ResolvedName(name);
    }
}
