/*
 * Builds a container image for one function handler and pushes it with the docker command line.
 * BuildAndPushAsync runs build, an optional login, then push, in that order, and stops at the
 * first nonzero exit code, returning it. The build step finds the handler source and writes a
 * generated Program.cs, project file and Dockerfile into a scratch folder under the source
 * directory. It then runs docker build with the whole source directory as context and deletes the
 * scratch folder afterwards, whether the build succeeded, failed or threw.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace VelbeTec.FaaS.Cli.Application;

internal static class FunctionImageBuilder
{
    internal static async Task<int> BuildAndPushAsync(
        string serviceName,
        string imageName,
        string srcDir,
        string? registryUsername = null,
        string? registryPassword = null,
        string? registry = null)
    {
        // A failed build returns its code at once, so nothing is logged in or pushed.
        var exitCode = await BuildAsync(serviceName, imageName, srcDir);
        if (exitCode != 0)
            return exitCode;

        // Login runs only when both username and password are non-empty; otherwise the push goes
        // ahead without a login step.
        if (!string.IsNullOrEmpty(registryUsername) && !string.IsNullOrEmpty(registryPassword))
        {
            exitCode = await LoginAsync(registryUsername, registryPassword, registry);
            if (exitCode != 0)
                return exitCode;
        }
        else
        {
            Console.WriteLine("No registry credentials configured, skipping docker login.");
        }

        return await PushAsync(imageName);
    }

    private static async Task<int> BuildAsync(string serviceName, string imageName, string srcDir)
    {
        // The lowercased name is used for the scratch folder, the project and the published dll,
        // while the file search keeps the original casing: service "Orders" looks for
        // OrdersHandler.cs but builds .faas-build/orders/orders.csproj.
        var lowerName = serviceName.ToLowerInvariant();
        var handlerFileName = $"{serviceName}Handler.cs";
        // Subfolders are searched too, and if several files match, the first one returned is used.
        var handlerFile = Directory.GetFiles(srcDir, handlerFileName, SearchOption.AllDirectories).FirstOrDefault();

        if (handlerFile == null)
        {
            await Console.Error.WriteLineAsync($"Handler file not found: {handlerFileName} in {srcDir}.");
            return 1;
        }

        var handlerSource = await File.ReadAllTextAsync(handlerFile);
        var fullyQualifiedName = ParseFullyQualifiedName(handlerSource, $"{serviceName}Handler");
        var buildDir = Path.Combine(srcDir, ".faas-build", lowerName);
        // Forward slashes and a srcDir-relative path, because dotnet publish runs inside the image
        // on the context copied to /src, not on the host.
        var entrypointCsproj = $".faas-build/{lowerName}/{lowerName}.csproj";
        var projectReferences = ResolveProjectReferences(handlerFile, buildDir);

        try
        {
            Directory.CreateDirectory(buildDir);

            await File.WriteAllTextAsync(Path.Combine(buildDir, "Program.cs"), FunctionTemplates.Program(fullyQualifiedName));
            await File.WriteAllTextAsync(Path.Combine(buildDir, $"{lowerName}.csproj"),
                FunctionTemplates.Csproj(Path.GetRelativePath(buildDir, handlerFile), projectReferences));

            var dockerfilePath = Path.Combine(buildDir, "Dockerfile");
            await File.WriteAllTextAsync(dockerfilePath, FunctionTemplates.Dockerfile(entrypointCsproj, lowerName));

            Console.WriteLine($"Building image: {imageName}");
            // A trailing backslash inside the quoted context argument would be read as escaping
            // the closing quote, so separators are trimmed.
            var contextDir = srcDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var exitCode = await ProcessRunner.RunAsync("docker",
                $"build --quiet --platform linux/amd64 -f \"{dockerfilePath}\" -t {imageName} \"{contextDir}\"");

            if (exitCode != 0)
                await Console.Error.WriteLineAsync("Docker build failed.");

            return exitCode;
        }
        finally
        {
            // Runs after success, failure or an exception, so generated files are not left in
            // srcDir; a failed delete is ignored.
            CleanUp(buildDir);
        }
    }

    /// <summary>
    /// Reads the first .csproj beside the handler, or returns an empty list if there is none, and
    /// re-bases each ProjectReference from that project's folder onto the scratch folder:
    /// src/Orders referencing ..\Core\Core.csproj resolves to src/Core/Core.csproj, then becomes
    /// ../../Core/Core.csproj relative to src/.faas-build/orders.
    /// </summary>
    private static List<string> ResolveProjectReferences(string handlerFile, string buildDir)
    {
        var handlerDir = Path.GetDirectoryName(handlerFile)!;
        var csprojFile = Directory.GetFiles(handlerDir, "*.csproj").FirstOrDefault();
        var references = new List<string>();

        if (csprojFile == null)
            return references;

        var content = File.ReadAllText(csprojFile);
        var csprojDir = Path.GetDirectoryName(csprojFile)!;

        foreach (Match m in Regex.Matches(content, @"<ProjectReference\s+Include=""([^""]+)"""))
        {
            var resolved = Path.GetFullPath(Path.Combine(csprojDir, m.Groups[1].Value));
            references.Add(Path.GetRelativePath(buildDir, resolved));
        }

        return references;
    }

    /// <summary>
    /// The first namespace declaration in the text wins, whether block or file-scoped; with none,
    /// the bare class name is returned.
    /// </summary>
    private static string ParseFullyQualifiedName(string source, string className)
    {
        var match = Regex.Match(source, @"namespace\s+([\w.]+)");
        return match.Success ? $"{match.Groups[1].Value}.{className}" : className;
    }

    private static async Task<int> LoginAsync(string username, string password, string? registry)
    {
        // A null registry becomes an empty argument, so the login command gets no registry, which
        // the log reports as Docker Hub.
        var registryArg = registry ?? string.Empty;
        Console.WriteLine($"Logging in to registry: {(string.IsNullOrEmpty(registryArg) ? "Docker Hub" : registryArg)}");

        // The password goes to standard input, not into the argument list.
        var exitCode = await ProcessRunner.RunAsync("docker", $"login --username {username} --password-stdin {registryArg}", stdin: password);

        if (exitCode != 0)
            await Console.Error.WriteLineAsync("Docker login failed.");

        return exitCode;
    }

    private static async Task<int> PushAsync(string imageName)
    {
        Console.WriteLine($"Pushing image: {imageName}");
        var exitCode = await ProcessRunner.RunAsync("docker", $"push --quiet {imageName}");

        if (exitCode != 0)
            await Console.Error.WriteLineAsync("Docker push failed.");

        return exitCode;
    }

    /// <summary>
    /// Errors are swallowed so that cleanup in the finally block cannot replace the build's exit
    /// code or exception.
    /// </summary>
    private static void CleanUp(string buildDir)
    {
        try
        {
            if (Directory.Exists(buildDir))
                Directory.Delete(buildDir, recursive: true);
        }
        catch
        {
            // ignore cleanup errors
        }
    }
}
