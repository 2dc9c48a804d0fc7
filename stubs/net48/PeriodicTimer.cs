// Stand-in for the PeriodicTimer of newer .NET, which net48 lacks and no package supplies; it has
// only the members that SyncSchedule calls.
namespace System.Threading;

internal sealed class PeriodicTimer : IDisposable
{
    private readonly object gate = new();
    private readonly Timer timer;
    private TaskCompletionSource<bool>? waiter;
    // A tick that passed while nobody waited; one at most, so missed ticks are never queued.
    private bool ticked, disposed;

    public PeriodicTimer(TimeSpan period) => timer = new Timer(_ => Complete(true), null, period, period);

    public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        TaskCompletionSource<bool> source;
        lock (gate)
        {
            if (disposed) return false;
            if (ticked) { ticked = false; return true; }
            source = waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        using (cancellationToken.Register(() => source.TrySetCanceled(cancellationToken)))
            return await source.Task.ConfigureAwait(false);
    }

    public void Dispose()
    {
        Complete(false);
        timer.Dispose();
    }

    private void Complete(bool tick)
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = !tick;
            // A waiter that was cancelled takes no tick, so the tick stays for the next wait.
            if (waiter?.TrySetResult(tick) != true) ticked = tick;
            waiter = null;
        }
    }
}
