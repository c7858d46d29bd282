using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace Flex.Services;

/// <summary>
/// Identity of a write lock: what kind of operation, in which org, on which row. A small value so it
/// works as a dictionary key.
/// </summary>
internal readonly record struct WriteLockKey(string Kind, int OrganizationId, int Id);

/// <summary>
/// Serialization of cross-request write paths that race on shared per-row state, which the database
/// transaction alone cannot arbitrate: at READ COMMITTED both requests read the same value before either writes.
///
/// Identity keys (not entity instances) are used so the lock domain matches bulk `WHERE id = x` updates that
/// carry no in-memory instance. Effective within a single process only.
/// </summary>
internal static class WriteLocks
{
    /// <summary>
    /// Entries are never removed, so each key's semaphore lives for the life of the process. A
    /// count of 1 lets only one holder in at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<WriteLockKey, SemaphoreSlim> Semaphores = new();
    /// <summary>
    /// Each async flow keeps its own immutable set. Changes made inside body never reach the
    /// caller's flow.
    /// </summary>
    private static readonly AsyncLocal<ImmutableHashSet<WriteLockKey>> Held = new();

    public static WriteLockKey SalesOrderPick(int organizationId, int salesOrderId) =>
        new("so-pick", organizationId, salesOrderId);

    /// <summary>
    /// Id is always 0, so every stock claim in an organization waits on this one lock.
    /// </summary>
    public static WriteLockKey StockClaim(int organizationId) =>
        new("stock-claim", organizationId, 0);

    /// <summary>
    /// The semaphore is held across all of body's awaits. Tasks started inside body inherit the
    /// held set, so they skip waiting for this key too.
    /// </summary>
    public static async Task<T> RunAsync<T>(
        WriteLockKey key,
        Func<Task<T>> body,
        CancellationToken ct = default)
    {
        // Re-entrant acquisition on the same async context is a no-op, so nested calls for a key that is
        // already held do not self-deadlock.
        var held = Held.Value;
        if (held?.Contains(key) == true)
            return await body();

        var semaphore = Semaphore(key);
        // The wait sits outside the try. A cancelled wait throws without acquiring, so the finally
        // must not Release.
        await semaphore.WaitAsync(ct);
        try
        {
            // Add returns a new set and leaves the caller's snapshot in held unchanged for the
            // restore below.
            Held.Value = (held ?? ImmutableHashSet<WriteLockKey>.Empty).Add(key);
            return await body();
        }
        finally
        {
            // The caller's set is restored, so a later call in this flow waits again.
            Held.Value = held;
            semaphore.Release();
        }
    }

    /// <summary>
    /// Runs <paramref name="body"/> under both keys, taking <paramref name="first"/> and then
    /// <paramref name="second"/>.
    /// </summary>
    public static Task<T> RunAsync<T>(
        WriteLockKey first,
        WriteLockKey second,
        Func<Task<T>> body,
        CancellationToken ct = default) =>
        RunAsync(first, () => RunAsync(second, body, ct), ct);

    /// <summary>
    /// The semaphore for one lock domain.
    /// </summary>
    public static SemaphoreSlim Semaphore(WriteLockKey key) =>
        Semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
}
