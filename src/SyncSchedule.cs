using System.Diagnostics;
using System.Threading.Channels;

namespace TalvoFen.Windows;

/// <summary>
/// Timing of the local mirror's sync. A watcher change that has been quiet for the
/// debounce period triggers a sync right away. The polling heartbeat bounds the worst case.
/// </summary>
internal static class SyncSchedule
{
    /// <summary>
    /// Heartbeat between syncs when no local change is detected. It also picks up remote
    /// changes.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    /// <summary>Quiet period after the last change detected before the sync runs.</summary>
    private static readonly TimeSpan ChangeDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Heartbeat-only dispatch for <paramref name="synchronize"/>. At most one run happens at a
    /// time because the loop awaits it. Long-running.
    /// </summary>
    public static async Task RunAsync(Func<Task> synchronize, CancellationToken ct, TimeSpan? interval = null)
    {
        // PeriodicTimer skips ticks that fall during a long sync rather than queuing them.
        using var timer = new PeriodicTimer(interval ?? PollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                await synchronize();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown.
        }
    }

    /// <summary>
    /// Watcher-driven dispatch. Local-only changes (FSW) reach the server without waiting for the
    /// heartbeat. While one sync runs, new changes accumulate on the channel and the loop emits
    /// a single pass after it, so a busy folder never turns into back-to-back processing.
    /// Long-running.
    /// </summary>
    /// <param name="accountFolder">Account folder whose mirror folder is to be watched.</param>
    /// <param name="synchronize">One full mirror pass (e.g. fetch metadata and download).</param>
    /// <param name="ct">Token that ends the loop.</param>
    /// <param name="interval">Limit between consecutive passes; defaults to 15 s.</param>
    public static async Task RunAsync(string accountFolder, Func<Task> synchronize, CancellationToken ct,
        TimeSpan? interval = null)
    {
        string folder = Path.GetFullPath(accountFolder);
        var pollInterval = interval ?? PollInterval;
        // A zero or negative interval would give a wait of zero on every cycle and run syncs
        // continuously.
        if (pollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval));
        }

        // Capacity 1 + DropWrite: any number of changes during a cycle collapse into a single pass.
        var wake = Channel.CreateBounded<byte>(new BoundedChannelOptions(1)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropWrite,
        });
        // Starting at now delays the first heartbeat by a full interval; a change can still
        // trigger a sync earlier.
        long lastCycle = Stopwatch.GetTimestamp();
        long lastChange = 0; // timestamp of the last change detected by the watcher (handler thread)
        // Zero equals the initial lastChange, so no change-driven sync runs until the watcher
        // reports one.
        long handledChange = 0;
        int watcherFailed = 0;

        void MarkChange()
        {
            Interlocked.Exchange(ref lastChange, Stopwatch.GetTimestamp());
            // A failed write means a wake-up is already pending, which is enough because the loop
            // rereads lastChange after every wake.
            wake.Writer.TryWrite(0);
        }

        FileSystemWatcher? watcher = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // (Re)starts the watcher: at the start, when the folder is missing and after an
                // internal error (buffer overflow). In the error case a sync runs to make up for
                // any changes that were lost.
                if (Interlocked.Exchange(ref watcherFailed, 0) != 0 || !Directory.Exists(folder))
                {
                    watcher?.Dispose();
                    watcher = null;
                }

                if (watcher is null)
                {
                    watcher = TryWatch(folder,
                        (_, a) => { if (IsMirrored(a.Name)) { MarkChange(); } },
                        (_, a) => { if (IsMirrored(a.Name) || IsMirrored(a.OldName)) { MarkChange(); } },
                        (_, _) => { Interlocked.Exchange(ref watcherFailed, 1); MarkChange(); });
                }

                long change = Interlocked.Read(ref lastChange);
                TimeSpan untilPoll = pollInterval - Stopwatch.GetElapsedTime(lastCycle);
                // Debounce uses the last change seen, so each new event pushes the run back; with
                // a 15 s heartbeat, a change 0.4 s ago gives a wait of min(remaining heartbeat,
                // 0.6 s).
                TimeSpan untilChange = change == handledChange
                    ? untilPoll // no new change: just the heartbeat
                    : ChangeDelay - Stopwatch.GetElapsedTime(change);
                TimeSpan wait = untilPoll < untilChange ? untilPoll : untilChange;

                if (wait <= TimeSpan.Zero)
                {
                    // Recorded before the sync starts, so events raised while it runs compare
                    // unequal afterwards and schedule one more pass.
                    handledChange = change;
                    await synchronize();
                    // Measured after the pass, so the heartbeat counts from the end of a sync and
                    // a slow pass never leads to back-to-back runs.
                    lastCycle = Stopwatch.GetTimestamp();
                    continue;
                }

                // A fresh linked source each cycle, so an expired deadline never leaves a
                // cancelled token behind for the next wait.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                deadline.CancelAfter(wait);
                try
                {
                    // Waking early only re-runs the timing check; the sync itself still waits for
                    // the quiet period.
                    await wake.Reader.ReadAsync(deadline.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Deadline expired (change settled or heartbeat due): re-evaluate the timing.
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        finally
        {
            watcher?.Dispose();
            // Completing the channel lets handlers still firing during shutdown have their writes
            // rejected without error.
            wake.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Starts a watcher over the folder and its subfolders. If the folder does not exist or the
    /// watcher fails to start (very long name, etc.), returns <c>null</c>. In that case the
    /// caller keeps polling and retries on the next cycle.
    /// </summary>
    private static FileSystemWatcher? TryWatch(string folder, FileSystemEventHandler changed,
        RenamedEventHandler renamed, ErrorEventHandler failed)
    {
        if (!Directory.Exists(folder))
        {
            return null;
        }

        FileSystemWatcher? watcher = null;
        try
        {
            watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                               | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            watcher.Created += changed;
            watcher.Changed += changed;
            watcher.Deleted += changed;
            watcher.Renamed += renamed;
            watcher.Error += failed;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Disposing here releases the handle when EnableRaisingEvents fails after
            // construction.
            watcher?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Whether the change affects the mirror's content. Changes inside the sync's own
    /// structures are excluded: the <c>Conflitos</c> reports and the local cache, whose own
    /// writes would cause a loop.
    /// <paramref name="path"/> comes relative to the watched folder.
    /// </summary>
    private static bool IsMirrored(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            // A null or empty name is treated as mirrored, so an unclear event triggers a sync
            // instead of being dropped.
            return true; // unknown which path was affected
        }

        int separator = path.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        // Only the top-level segment is checked, so a folder with the same name deeper in the tree
        // is still mirrored.
        string first = separator < 0 ? path : path[..separator];
        return !first.Equals("Conflitos", StringComparison.OrdinalIgnoreCase)
            && !first.Equals(".TalvoFen", StringComparison.OrdinalIgnoreCase);
    }
}
