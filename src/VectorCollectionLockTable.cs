using System.Collections.Concurrent;

namespace BelvoNia;

/// <summary>
/// Per-collection reader-writer locks so exact/ANN/PQ/IVF running per
/// collection proceed in parallel under the same read API while catalog creation races safely.
/// A point mutation write-locks only its collection; vertical search fan-out uses the snapshot.
/// </summary>
internal sealed class VectorCollectionLockTable : IDisposable
{
    /// <summary>
    /// NoRecursion: a thread re-entering the same lock throws instead of deadlocking silently.
    /// </summary>
    private readonly ReaderWriterLockSlim _catalog = new(LockRecursionPolicy.NoRecursion);
    private readonly ConcurrentDictionary<uint, ReaderWriterLockSlim> _collections = new();
    private bool _disposed;

    /// <summary>Guards the collection registry itself (registration and lifecycle).</summary>
    public ReaderWriterLockSlim Catalog => _catalog;

    /// <summary>Stable per-collection lock; lazily created on first use.</summary>
    public ReaderWriterLockSlim For(uint collectionId) =>
        _collections.GetOrAdd(collectionId, _ => new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion));

    /// <summary>Drops a collection slot (rollback). Caller must hold the catalog lock.</summary>
    public void Remove(uint collectionId)
    {
        // Disposing the lock while another thread holds it or waits on it throws. That is why
        // callers must hold the catalog lock.
        if (_collections.TryRemove(collectionId, out var slot))
        {
            slot.Dispose();
        }
    }

    /// <summary>Deterministic id-ascending enumeration of live collection slots.</summary>
    public IReadOnlyList<uint> CollectionIds =>
        _collections.Keys.OrderBy(static id => id).ToArray();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // After disposal, calling For again would create new locks that are never disposed.
        foreach (var slot in _collections.Values)
        {
            slot.Dispose();
        }

        _collections.Clear();
        _catalog.Dispose();
    }
}
