using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VelbeTec.FaaS.Cli.Application;

internal static partial class SolutionProjects
{
    internal sealed record FunctionProject(string CsprojPath, string ProjectDir, string PascalName);

    // A project line of a .sln: Project("{type}") = "Name", "relative\path.csproj", "{guid}".
    [GeneratedRegex(@"^Project\(""[^""]*""\)\s*=\s*""[^""]*""\s*,\s*""(?<path>[^""]+\.csproj)""", RegexOptions.Multiline)]
    private static partial Regex ProjectLineRegex();

    /// <summary>
    /// The solution's projects that declare <c>&lt;VelbeTecFunctionName&gt;</c>, in .sln order.
    /// Projects listed but missing on disk are skipped.
    /// </summary>
    internal static IReadOnlyList<FunctionProject> EnumerateFunctionProjects(string slnPath)
    {
        var slnDir = Path.GetDirectoryName(Path.GetFullPath(slnPath))!;
        var projects = new List<FunctionProject>();
        foreach (Match m in ProjectLineRegex().Matches(File.ReadAllText(slnPath)))
        {
            // .sln files write Windows separators whatever the platform.
            var csproj = Path.GetFullPath(Path.Combine(slnDir, m.Groups["path"].Value.Replace('\\', Path.DirectorySeparatorChar)));
            if (!File.Exists(csproj)) continue;
            var name = ReadFunctionName(csproj);
            if (name != null) projects.Add(new FunctionProject(csproj, Path.GetDirectoryName(csproj)!, name));
        }
        return projects;
    }

    /// <summary>
    /// The trimmed <c>&lt;VelbeTecFunctionName&gt;</c> of a csproj, or null when it has none.
    /// </summary>
    internal static string? ReadFunctionName(string csprojPath)
    {
        var value = XDocument.Load(csprojPath).Descendants("VelbeTecFunctionName").FirstOrDefault()?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
