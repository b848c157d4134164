namespace VelbeTec.FaaS.Cli.Ui;

// Tiny progress spinner that animates a single-line stage label on stderr while a foreground call
// blocks. Driven off a background Task so the calling thread stays free to await its HTTP/IPC op.
//
// Degrades to a no-op when stderr isn't a terminal (CI, `| tee`, redirected) — cursor ticking on a
// non-TTY produces garbage lines instead of the clean final text. The caller never has to check
// `IsEnabled`; passing the spinner around unconditionally is fine.
internal sealed class Spinner : IDisposable
{
    // Frames: the classic braille sequence — 10 frames at 80ms ≈ one revolution every 800ms, which
    // reads as "busy" without being distracting on a slow connection.
    private static readonly string[] Frames = { "⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏" };
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(80);

    private const string Clear = "\x1b[2K\r";
    private const string HideCursor = "\x1b[?25l";
    private const string ShowCursor = "\x1b[?25h";

    private readonly CancellationTokenSource _cts = new();
    private readonly bool _enabled;
    private readonly Task _loop;
    private readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Guards only _stage: SetStage runs on the caller's thread while Render reads it from the loop
    /// task.
    /// </summary>
    private readonly Lock _gate = new();
    private string _stage;
    private bool _disposed;

    private Spinner(string initialStage, bool enabled)
    {
        _stage = initialStage;
        _enabled = enabled;
        // When disabled no task runs; Dispose then waits on an already-completed task and writes
        // nothing.
        _loop = enabled ? Task.Run(RunAsync) : Task.CompletedTask;
    }

    public void Dispose()
    {
        // Dispose is idempotent, but the flag is not synchronised, so only one thread should
        // dispose.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cts.Cancel();

        try
        {
            // Short grace so the loop task observes cancellation and stops writing before we clear
            // the line and restore the cursor. Otherwise a trailing frame could land after cursor
            // restoration and leave the terminal in a confused state.
            _loop.Wait(TimeSpan.FromMilliseconds(200));
        }
        catch (Exception)
        {
            // Swallow — we're already disposing; syscall errors from the cancelled loop aren't
            // actionable from the caller.
        }

        if (_enabled)
        {
            // Clear the line so whatever the caller writes next (success / error / empty) starts
            // on a clean row. Restore the cursor so subsequent prompts/usage text render normally.
            Console.Error.Write(Clear);
            Console.Error.Write(ShowCursor);
        }

        // The token source is disposed last, after the loop has had its chance to see
        // cancellation.
        _cts.Dispose();
    }

    internal static Spinner Start(string initialStage)
    {
        // Needs both a real terminal and colour support; the cursor is hidden only in that case,
        // which matches the restore in Dispose.
        bool enabled = !Console.IsErrorRedirected && Ansi.StderrColors;
        if (enabled)
        {
            Console.Error.Write(HideCursor);
        }

        return new Spinner(initialStage, enabled);
    }

    internal void SetStage(string stage)
    {
        lock (_gate)
        {
            _stage = stage;
        }
    }

    private async Task RunAsync()
    {
        int frame = 0;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                Render(Frames[frame]);
                // The frame index wraps with modulo, so after "⠏" comes "⠋" again.
                frame = (frame + 1) % Frames.Length;
                await Task.Delay(TickInterval, _cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown path — caller disposed us. Nothing else to do.
        }
    }

    private void Render(string frame)
    {
        string stage;
        lock (_gate)
        {
            stage = _stage;
        }

        TimeSpan elapsed = _stopwatch.Elapsed;
        // Minutes use TotalMinutes so runs past an hour show e.g. `75:03` rather than wrapping.
        string elapsedText = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
        // One paint per frame, single write: no flicker because `\r` overwrites the same row.
        string line = $"{Clear}{Ansi.PaintErr(frame, Output.InfoColor)} {stage} {Ansi.PaintErr(elapsedText, Output.DimColor)}";

        try
        {
            Console.Error.Write(line);
        }
        catch (IOException)
        {
            // stderr closed mid-write (pipe broke). Stop spinning — the loop exits on cancel.
        }
    }
}
