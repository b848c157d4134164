namespace VelbeTec.FaaS.Cli.Application;

/// <summary>
/// Turns Ctrl+C into a cancelled Token while installed, so a long upload or poll stops cleanly
/// instead of the process being killed mid-request.
/// </summary>
internal sealed class CancellationHook : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly ConsoleCancelEventHandler _handler;

    private CancellationHook()
    {
        _handler = (_, e) =>
        {
            e.Cancel = true;
            _cts.Cancel();
        };
        Console.CancelKeyPress += _handler;
    }

    internal CancellationToken Token => _cts.Token;

    internal static CancellationHook Install() => new();

    public void Dispose()
    {
        Console.CancelKeyPress -= _handler;
        _cts.Dispose();
    }
}
