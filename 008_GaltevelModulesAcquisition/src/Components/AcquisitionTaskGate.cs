using System.Collections.Concurrent;

namespace Galtevel.Modules.Acquisition.Components;

/// <summary>
/// Per-task gate that keeps intermediate-file cleanup from racing an executing
/// instance of the same task. Both work on the task's intermediate directory,
/// so a cleanup only runs while it holds the task's lease.
/// </summary>
public static class AcquisitionTaskGate
{
    /// <summary>
    /// Entries are created on first use and never removed, so each task id seen keeps its semaphore
    /// for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Entry> Entries = new();

    private sealed class Entry
    {
        /// <summary>
        /// One permit: an executing instance and a cleanup exclude each other, and so do two
        /// instances of one task.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);

        /// <summary>
        /// Whether a cleanup currently holds the gate. A cleanup takes the lease
        /// via a non-blocking <see cref="SemaphoreSlim.Wait(int, CancellationToken)"/>;
        /// if the lease is already taken the incoming cleanup's attempt fails
        /// immediately instead of waiting behind it.
        /// </summary>
        public bool CleaningIntermediates;
    }

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, but only one Entry is stored
    /// and returned to every caller.
    /// </summary>
    private static Entry Get(int taskId) => Entries.GetOrAdd(taskId, _ => new Entry());

    /// <summary>
    /// Shared gate for a task's whole execution.
    /// </summary>
    public static SemaphoreSlim For(int taskId) => Get(taskId).Gate;

    /// <summary>
    /// Attempts, synchronously and without waiting, to take the gate for an
    /// intermediate cleanup: returns <c>null</c> immediately when an instance
    /// or another cleanup currently holds the lease. On success the cleanup
    /// flag is set under the entry's lock, and the lease is held until the
    /// returned scope is disposed.
    /// </summary>
    public static IDisposable? TryEnterIntermediateCleanup(int taskId, CancellationToken ct)
    {
        var entry = Get(taskId);
        lock (entry)
        {
            // A zero timeout makes Wait return false at once instead of blocking while the entry
            // lock is held.
            if (!entry.Gate.Wait(0, ct))
                return null;
            entry.CleaningIntermediates = true;
            return new CleanupLease(entry);
        }
    }

    /// <summary>
    /// Whether an intermediate cleanup is currently running for the task (i.e.
    /// holds the gate). A non-blocking, synchronous read.
    /// </summary>
    public static bool IsCleaningIntermediates(int taskId)
    {
        if (!Entries.TryGetValue(taskId, out var entry)) return false;
        // Reading under the lock observes the flag and lease changes together, never halfway
        // through them.
        lock (entry) return entry.CleaningIntermediates;
    }

    /// <summary>
    /// Releasing the lease clears the cleanup flag under the same lock that
    /// acquired the gate, so the flag never disagrees with whether a cleanup
    /// holds the lease. Disposing more than once releases only once.
    /// </summary>
    private sealed class CleanupLease : IDisposable
    {
        private Entry? _held;

        public CleanupLease(Entry owner)
        {
            _held = owner;
        }

        public void Dispose()
        {
            // The exchange lets only the first Dispose see the entry, so the semaphore is never
            // released twice.
            var held = Interlocked.Exchange(ref _held, null);
            if (held == null) return;
            lock (held)
            {
                held.CleaningIntermediates = false;
                held.Gate.Release();
            }
        }
    }
}
