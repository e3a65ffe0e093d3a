/*
 * Coordinates background thumbnail work with exclusive maintenance of a cache, using one shared
 * instance per full path. Workers enter and receive a Work whose token is linked to their own
 * token and the current generation; disposing it lowers the worker count and completes drained at
 * zero. MaintainAsync pauses new entries, cancels the generation, waits for all Work to be
 * disposed, takes DatabaseGate and runs its action. It then starts a fresh generation and wakes
 * waiting entrants, while a successful retire removes the instance for good.
 */
using System.Collections.Concurrent;

namespace Taltelin.Storage;

internal sealed class ThumbnailCacheLifetime
{
    private static readonly ConcurrentDictionary<string, ThumbnailCacheLifetime> caches =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly string path;
    private readonly object sync = new();
    private readonly SemaphoreSlim maintenance = new(1, 1);
    private bool paused, retired;
    private int workers;
    private CancellationTokenSource generation = new();
    private TaskCompletionSource resumed = Completed();
    private TaskCompletionSource drained = Completed();
    /// <summary>
    /// GetFullPath and the case-insensitive registry make relative and absolute spellings of one
    /// path share an instance.
    /// </summary>
    public static ThumbnailCacheLifetime For(string path) =>
        caches.GetOrAdd(Path.GetFullPath(path), key => new(key));
    private ThumbnailCacheLifetime(string path) => this.path = path;
    private static TaskCompletionSource Completed()
    {
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        completed.SetResult();
        return completed;
    }
    /// <summary>
    /// Maintenance takes this gate only after draining, so its action never overlaps another holder
    /// of the gate.
    /// </summary>
    public SemaphoreSlim DatabaseGate { get; } = new(1, 1);
    public async ValueTask<Work> EnterAsync(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            Task waitFor;
            lock (sync)
            {
                if (retired) throw new OperationCanceledException(
                    "De lokale bibliotheekgegevens zijn verwijderd.", new CancellationToken(true));
                if (!paused)
                {
                    // The first worker replaces the completed drained task with a pending one,
                    // which stays pending until the count returns to zero.
                    if (workers++ is 0) drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    return new(this, CancellationTokenSource.CreateLinkedTokenSource(token, generation.Token));
                }
                waitFor = resumed.Task;
            }
            // After waking, the loop checks again, since another maintenance may have paused in
            // between; a cancelled token throws here.
            await waitFor.WaitAsync(token).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Behaves like EnterAsync but returns null instead of throwing on cancellation or retirement.
    /// </summary>
    public async ValueTask<Work?> TryEnterAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Task waitFor;
            lock (sync)
            {
                if (retired || token.IsCancellationRequested) return null;
                if (!paused)
                {
                    if (workers++ is 0)
                        drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    return new(this, CancellationTokenSource.CreateLinkedTokenSource(
                        token, generation.Token));
                }
                waitFor = resumed.Task;
            }
            var cancelled = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = token.Register(() => cancelled.TrySetResult());
            // Waiting on the cancellation signal instead of throwing lets a cancelled wait leave
            // the loop and return null.
            await Task.WhenAny(waitFor, cancelled.Task).ConfigureAwait(false);
        }
        return null;
    }
    public async Task MaintainAsync(Action action, CancellationToken token, bool retire = false)
    {
        await maintenance.WaitAsync(token).ConfigureAwait(false);
        var completed = false;
        CancellationTokenSource old;
        Task drainedSnapshot;
        lock (sync)
        {
            paused = true;
            resumed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            old = generation;
            // New entrants are blocked once paused is set, so after this snapshot the count can
            // only fall.
            drainedSnapshot = drained.Task;
        }
        try
        {
            old.Cancel();
            // If the token is cancelled while waiting, the finally block still starts a new
            // generation and resumes entrants, without retiring.
            await drainedSnapshot.WaitAsync(token).ConfigureAwait(false);
            await DatabaseGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                token.ThrowIfCancellationRequested();
                action();
                completed = true;
            }
            finally { DatabaseGate.Release(); }
        }
        finally
        {
            lock (sync)
            {
                if (retire && completed)
                {
                    retired = true;
                    // Removes the registry entry only if it still maps to this instance; later For
                    // calls build a new one.
                    caches.TryRemove(new(path, this));
                }
                generation = new();
                paused = false;
                resumed.TrySetResult();
            }
            old.Dispose();
            maintenance.Release();
        }
    }
    internal sealed class Work : IDisposable
    {
        private ThumbnailCacheLifetime owner;
        private CancellationTokenSource cancellation;
        public Work(ThumbnailCacheLifetime owner, CancellationTokenSource cancellation)
        {
            this.owner = owner;
            this.cancellation = cancellation;
        }
        public CancellationToken Token => cancellation.Token;
        public void Dispose()
        {
            cancellation.Dispose();
            lock (owner.sync)
                if (--owner.workers is 0) owner.drained.TrySetResult();
        }
    }
}
