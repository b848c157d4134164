using System.Diagnostics;

namespace VelbeTec.FaaS.Tests;

/// <summary>
/// Scaffolded functions reference the package VelbeTec.Core.Abstractions. As the README tells a
/// user, part 001 is packed into a local folder that a nuget.config names; here both live in the
/// test's own temporary folder, with their own package cache, so the machine's NuGet settings
/// and cache stay as they are.
/// </summary>
internal static class Scaffold
{
    private static readonly string Root = Directory.CreateTempSubdirectory("velbetec-tests-").FullName;
    internal static readonly string PackagesCache = Path.Combine(Root, "nuget-cache");
    private static readonly Lazy<Task<string>> PackageSource = new(PackAbstractionsAsync);

    /// <summary>A new folder below one whose nuget.config names the packed library.</summary>
    internal static async Task<string> WorkDirAsync()
    {
        var source = await PackageSource.Value;
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "nuget.config"),
            $"<configuration><packageSources><add key=\"velbetec\" value=\"{source}\" /></packageSources></configuration>");
        return dir;
    }

    private static async Task<string> PackAbstractionsAsync()
    {
        var output = Path.Combine(Root, "packages");
        var project = Path.Combine(RepoRoot, "001_VelbeTecCoreAbstractions");
        var result = await RunAsync("dotnet", Root, "pack", project, "-o", output, "--nologo");
        Assert.True(result.ExitCode == 0, result.Output);
        return output;
    }

    internal static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir!.FullName, "VelbeTec.FaaS.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>Runs a tool such as <c>dotnet build</c> on scaffolded code.</summary>
    internal static async Task<(int ExitCode, string Output)> RunAsync(string file, string workDir, params string[] args)
    {
        var start = new ProcessStartInfo(file) { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["NUGET_PACKAGES"] = PackagesCache;
        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await stdout + await stderr);
    }
}
