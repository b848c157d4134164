/*
 * Runs the built CLI assembly through dotnet as a child process, in a given folder and
 * environment, and returns its exit code and both output streams. Also supplies an xUnit class
 * fixture that starts the gateway stub on a free loopback port.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using VelbeTec.Stubs.Gateway;

namespace VelbeTec.FaaS.Tests;

/// <summary>
/// Runs the built CLI as its users do: a child process with its own environment and folder.
/// </summary>
internal static class Cli
{
    internal sealed record Result(int ExitCode, string Stdout, string Stderr);

    internal static async Task<Result> RunAsync(string? gatewayUrl, string workDir, params string[] args)
    {
        var cliDll = typeof(VelbeTec.FaaS.Cli.Program).Assembly.Location;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.ArgumentList.Add(cliDll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["NO_COLOR"] = "1";
        start.Environment["NUGET_PACKAGES"] = Scaffold.PackagesCache;
        start.Environment.Remove("FORCE_COLOR");
        // Removing the variable keeps any value inherited from the test runner's environment from
        // reaching the CLI when a test wants it unset.
        if (gatewayUrl == null) start.Environment.Remove("FAAS_GATEWAY_URL");
        else start.Environment["FAAS_GATEWAY_URL"] = gatewayUrl;

        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        // Both pipes are read concurrently before waiting for exit, so a child that fills one
        // pipe's buffer cannot stall while the other is being drained.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return new Result(process.ExitCode, await stdout, await stderr);
    }
}

/// <summary>
/// The gateway stand-in on a free loopback port, for one test class.
/// </summary>
public sealed class Gateway : IAsyncLifetime
{
    private WebApplication? _app;
    /// <summary>
    /// Read this only after InitializeAsync. Once Kestrel has bound port 0, the first listed URL
    /// carries the real port.
    /// </summary>
    internal string Url => _app!.Urls.First();

    public async Task InitializeAsync()
    {
        _app = GatewayStub.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}
