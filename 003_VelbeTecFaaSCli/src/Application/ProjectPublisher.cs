using System.IO.Compression;

namespace VelbeTec.FaaS.Cli.Application;

internal static class ProjectPublisher
{
    /// <summary>
    /// Runs <c>dotnet publish</c> for the project in srcDir into its bin/faas-publish folder and
    /// zips that folder. A null archive means the publish failed; its output is on stderr then.
    /// </summary>
    internal static async Task<(byte[]? archive, string? artifactDir)> PublishAndPackAsync(string srcDir)
    {
        var artifactDir = Path.Combine(srcDir, "bin", "faas-publish");
        // A fresh folder, so files of an earlier publish never ship with this one.
        if (Directory.Exists(artifactDir)) Directory.Delete(artifactDir, recursive: true);

        var exitCode = await ProcessRunner.RunAsync(
            "dotnet", $"publish \"{srcDir}\" -c Release -o \"{artifactDir}\" --nologo");
        if (exitCode != 0) return (null, null);

        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(artifactDir, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
        return (zip.ToArray(), artifactDir);
    }
}
