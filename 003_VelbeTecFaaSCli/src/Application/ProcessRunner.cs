using System.Diagnostics;
using System.Text;

namespace VelbeTec.FaaS.Cli.Application;

internal static class ProcessRunner
{
    /// <summary>
    /// Runs a child process and returns its exit code. Its output is kept off stdout, so --json
    /// output stays one document, and goes to stderr only when it fails, so a failed build still
    /// shows its messages.
    /// </summary>
    internal static async Task<int> RunAsync(
        string fileName, string arguments, string? workingDirectory = null, string? stdin = null)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdin != null,
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? string.Empty,
        };

        using var process = new Process { StartInfo = startInfo };
        var output = new StringBuilder();
        // Both streams land in one buffer, so the order of the lines is kept as the child wrote them.
        DataReceivedEventHandler collect = (_, e) =>
        {
            if (e.Data == null) return;
            lock (output) output.AppendLine(e.Data);
        };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (stdin != null)
        {
            await process.StandardInput.WriteAsync(stdin);
            process.StandardInput.Close();
        }
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
            await Console.Error.WriteAsync(output.ToString());
        return process.ExitCode;
    }
}
