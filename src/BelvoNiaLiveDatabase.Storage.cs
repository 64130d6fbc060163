/*
 * Persistence and lifetime: checkpoints, point reads, buffered writes and disposal. A checkpoint
 * runs under the catalog write lock. It encodes the whole live state into a primary image, writes
 * it atomically, truncates and reopens the WAL, records a cost-optimized mode again and saves HNSW
 * graphs. Dispose cancels the background loops and waits briefly for them and for the catalog
 * lock. It then marks the database disposed and releases mapped slabs only while holding that
 * lock.
 */
using BelvoNia.Format;
using BelvoNia.Model;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    public Result TryCommit() => TryCheckpoint();

    public Result<IBelvoNiaBufferedWrites> TryBeginBufferedWrites()
    {
        // The buffered writer is given this instance; no lock or drain check is made when it is
        // created.
        ThrowIfDisposed();
        return Result.Success<IBelvoNiaBufferedWrites>(new BelvoNiaBufferedWrites(this));
    }

    public Result TryCheckpoint() => Write(CheckpointUnlocked);

    public Result<IReadOnlyList<VectorCollectionView>> TryListCollections() => Read(ListCollectionsUnlocked);

    public Result TryGet(ulong pointId, out VectorPointView? point)
    {
        point = null;
        _locks.Catalog.EnterReadLock();
        try
        {
            ThrowIfDisposed();
            var lookup = _state.TryGet(pointId);
            if (!lookup.IsSuccess(out VectorPointRecord? record, out IError? lookupError))
            {
                return Result.Error(lookupError!);
            }

            // An expired point reads as not found even before the TTL sweeper deletes it.
            if (_state.IsExpired(record!.CollectionId, pointId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            {
                return Result.Error(VectorErrors.NotFound($"Point {pointId} has expired. Hint: upsert it again or set a later expiry."));
            }

            // The dense vector is cloned, so the caller cannot alter stored data through the view.
            point = new VectorPointView(record!.PointId, record.CollectionId, (float[])record.Dense.Clone(), _state.GetPayload(record.CollectionId, pointId), _state.GetSparse(record.CollectionId, pointId));
            return Result.Success();
        }
        finally
        {
            _locks.Catalog.ExitReadLock();
        }
    }

    public Result TryGet(ulong pointId, string collectionName, out VectorPointView? point)
    {
        point = null;
        // A blank collection name throws instead of returning an error result.
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionName);
        _locks.Catalog.EnterReadLock();
        try
        {
            ThrowIfDisposed();
            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            var lookup = _state.TryGet(entry!.CollectionId, pointId);
            if (!lookup.IsSuccess(out VectorPointRecord? record, out IError? lookupError))
            {
                return Result.Error(lookupError!);
            }

            if (_state.IsExpired(record!.CollectionId, pointId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            {
                return Result.Error(VectorErrors.NotFound($"Point {pointId} has expired. Hint: upsert it again or set a later expiry."));
            }

            point = new VectorPointView(record!.PointId, record.CollectionId, (float[])record.Dense.Clone(), _state.GetPayload(record.CollectionId, pointId), _state.GetSparse(record.CollectionId, pointId));
            return Result.Success();
        }
        finally
        {
            _locks.Catalog.ExitReadLock();
        }
    }

    public void Dispose()
    {
        // Only the first Dispose call goes on; later calls return at once.
        if (Interlocked.Exchange(ref _disposeGate, 1) != 0)
        {
            return;
        }

        _rebuildCts.Cancel();
        try
        {
            // Each loop gets up to one second to stop. A cancelled loop surfaces as an
            // AggregateException, which is swallowed.
            _ttlLoop?.Wait(TimeSpan.FromSeconds(1));
            _shipLoop?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
        }

        var acquired = false;
        try
        {
            try
            {
                // Waits at most one second for the catalog write lock. An ObjectDisposedException
                // or LockRecursionException from the attempt is swallowed and leaves acquired
                // false.
                acquired = _locks.Catalog.TryEnterWriteLock(TimeSpan.FromSeconds(1));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (LockRecursionException)
            {
            }

            // _disposed is set even if the lock was not acquired. The mapped slabs are released
            // only under the lock, so a reader that started earlier never reads a released one.
            _disposed = true;
            if (acquired)
            {
                _state.ReleaseMappedSlabs();
            }
        }
        finally
        {
            if (acquired)
            {
                _locks.Catalog.ExitWriteLock();
            }

            // The token source and the lock table are disposed whether or not the lock was
            // acquired.
            _rebuildCts.Dispose();
            _locks.Dispose();
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private Result CheckpointUnlocked()
    {
        var primary = VectorPrimaryImage.TryEncode(
            _state.SnapshotCollections(),
            _state.SnapshotPointsForPrimary(),
            _state.SnapshotPayloadSchema(),
            _state.SnapshotPayloads(),
            _state.SnapshotIndexedFields(),
            _state.SnapshotHnswConfigs(),
            _state.SnapshotIvfConfigs(),
            _state.SnapshotSparsePoints(),
            _state.SnapshotTenants(),
            _state.SnapshotTenantBindings(),
            _state.SnapshotDiskAnnConfigs(),
            _state.SnapshotTierConfigs(),
            _state.SnapshotTtl());
        if (!primary.IsSuccess(out byte[]? image, out IError? imageError))
        {
            return Result.Error(imageError!);
        }

        try
        {
            // The primary image is written before the WAL is truncated, so WAL frames are dropped
            // only after an image built from the state they produced is on disk.
            _files.WriteAllBytesAtomic(_primaryPath, image!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _metrics.Inc("belvonia_checkpoint_failures_total", 1, []);
            return Result.Error(VectorErrors.Io(ex.Message));
        }

        var truncated = VectorWal.Truncate(_files, _walPath);
        if (truncated.IsError(out IError? truncError))
        {
            _metrics.Inc("belvonia_checkpoint_failures_total", 1, []);
            return Result.Error(truncError!);
        }

        var reopened = VectorWal.OpenAppend(_files, _walPath);
        if (!reopened.IsSuccess(out VectorWal? wal, out IError? openError))
        {
            _metrics.Inc("belvonia_checkpoint_failures_total", 1, []);
            return Result.Error(openError!);
        }

        // From here on, new appends go to the reopened, empty WAL.
        _wal = wal!;
        // The primary image has no section for the cost mode, so a cost-optimized mode is written
        // again to the emptied WAL, where the next open replays it.
        if (_state.CostMode == VectorCostMode.CostOptimized)
        {
            var kept = _wal.Append(VectorWalOp.SetCostMode, VectorWalCodec.EncodeSetCostMode((byte)_state.CostMode));
            if (kept.IsError(out IError? keepError))
            {
                _metrics.Inc("belvonia_checkpoint_failures_total", 1, []);
                return Result.Error(keepError!);
            }
        }

        try
        {
            // A failure here leaves the new image and the emptied WAL in place and returns an
            // error.
            _state.PersistHnswGraphs(_files, _primaryPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _metrics.Inc("belvonia_checkpoint_failures_total", 1, []);
            return Result.Error(VectorErrors.Io(ex.Message));
        }

        _metrics.Inc("belvonia_checkpoints_total", 1, []);
        _log.Write(new VectorLogEvent("info", "Checkpoint completed.", null, "checkpoint"));
        return Result.Success();
    }

    /// <summary>
    /// Returns the router set by the constructor, and builds one the same way if the field is null.
    /// </summary>
    private VectorAnnQueryRouter AnnRouter =>
        _annRouter ??= new VectorAnnQueryRouter(_state, SearchPreFilter);
}
