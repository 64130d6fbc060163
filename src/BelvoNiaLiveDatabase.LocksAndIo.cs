/*
 * Provides the lock wrappers and WAL helpers that operations go through. The catalog lock is
 * always taken first. Read and ReadCollection hold it shared; WriteCollection and WritePoint hold
 * it shared plus an exclusive per-collection lock; Write and WriteBypassDrain hold it exclusively.
 * Every write wrapper checks disposal and refuses work while draining unless it bypasses the
 * drain. Each also clears the published HNSW snapshot in its finally block, even when the action
 * fails. State changes append a WAL frame first and then apply that same frame to the live state.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Model;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    /// <summary>
    /// Gives a newly written point its tenant's default TTL; a point that already has an expiry
    /// keeps it.
    /// </summary>
    private Result StampTenantTtlUnlocked(ulong pointId, uint collectionId)
    {
        if (_state.TryGetExpiryUnixMilliseconds(collectionId, pointId).HasValue)
        {
            return Result.Success();
        }

        var defaultTtl = _state.TenantDefaultTtlMilliseconds(collectionId);
        // A default of zero or less means the tenant sets no TTL.
        if (defaultTtl <= 0L)
        {
            return Result.Success();
        }

        // Example: now 1,000,000 ms with a 60,000 ms default gives an expiry of 1,060,000.
        var expiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + defaultTtl;
        var payload = VectorWalCodec.EncodeSetPointExpiry(pointId, expiresAt, collectionId);
        return AppendThenApply(VectorWalOp.SetPointExpiry, payload);
    }

    private Result AppendThenApply(VectorWalOp op, byte[] payload)
    {
        // The frame is appended before it is applied, so this path never applies a change the WAL
        // lacks. If applying fails, the frame stays in the WAL and the error is returned.
        var appended = _wal.Append(op, payload);
        if (appended.IsError(out IError? walError))
        {
            return Result.Error(walError!);
        }

        Interlocked.Increment(ref _walAppendCount);
        return _state.ApplyWal(op, payload);
    }

    private Result AppendManyThenApply(IReadOnlyList<(VectorWalOp Op, byte[] Payload)> frames)
    {
        // All frames go to the WAL in one AppendMany call, which counts as a single append.
        var appended = _wal.AppendMany(frames);
        if (appended.IsError(out IError? walError))
        {
            return Result.Error(walError!);
        }

        Interlocked.Increment(ref _walAppendCount);
        for (var i = 0; i < frames.Count; i++)
        {
            // Frames are applied in order. On the first failure, earlier frames stay applied and
            // the rest are not applied.
            var applied = _state.ApplyWal(frames[i].Op, frames[i].Payload);
            if (applied.IsError(out IError? applyError))
            {
                return Result.Error(applyError!);
            }
        }

        return Result.Success();
    }

    private Result<T> AppendThenApply<T>(VectorWalOp op, byte[] payload, Func<Result<T>> onSuccess)
    {
        var appended = _wal.Append(op, payload);
        if (appended.IsError(out IError? walError))
        {
            return Result.Error<T>(walError!);
        }

        Interlocked.Increment(ref _walAppendCount);
        var applied = _state.ApplyWal(op, payload);
        // onSuccess runs only after both the append and the apply succeed.
        return applied.IsError(out IError? applyError) ? Result.Error<T>(applyError!) : onSuccess();
    }

    private T Read<T>(Func<T> action)
    {
        _locks.Catalog.EnterReadLock();
        try
        {
            ThrowIfDisposed();
            return action();
        }
        finally
        {
            _locks.Catalog.ExitReadLock();
        }
    }

    /// <summary>
    /// If the name does not resolve, the action still runs without a collection lock, so it can
    /// report the resolve error itself.
    /// </summary>
    private T ReadCollection<T>(string collectionName, Func<T> action)
    {
        _locks.Catalog.EnterReadLock();
        try
        {
            ThrowIfDisposed();
            if (_state.TryResolveCollection(collectionName).IsSuccess(out VectorCatalogEntry? entry, out _))
            {
                var collectionLock = _locks.For(entry!.CollectionId);
                collectionLock.EnterReadLock();
                try
                {
                    return action();
                }
                finally
                {
                    collectionLock.ExitReadLock();
                }
            }

            return action();
        }
        finally
        {
            _locks.Catalog.ExitReadLock();
        }
    }

    private Result WriteCollection(string collectionName, Func<Result> action)
    {
        // The catalog lock is held shared, so writers on different collections can run at the same
        // time while catalog-wide writers wait.
        _locks.Catalog.EnterReadLock();
        try
        {
            ThrowIfDisposed();
            if (_draining)
            {
                return Result.Error(VectorErrors.Draining("Database is draining; mutations are refused. Hint: TryResume or wait for backup."));
            }

            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            var collectionLock = _locks.For(entry!.CollectionId);
            collectionLock.EnterWriteLock();
            try
            {
                // The per-collection lock is always taken after the catalog lock, never on its
                // own.
                return action();
            }
            finally
            {
                // The published snapshot is cleared before the collection lock is released, so
                // lock-free searches cannot keep using a graph this write may have changed.
                InvalidatePublishedHnsw();
                collectionLock.ExitWriteLock();
            }
        }
        finally
        {
            _locks.Catalog.ExitReadLock();
        }
    }

    private Result<T> WriteCollection<T>(string collectionName, Func<Result<T>> action)
    {
        _locks.Catalog.EnterReadLock();
        try
        {
            ThrowIfDisposed();
            if (_draining)
            {
                return Result.Error<T>(VectorErrors.Draining("Database is draining; mutations are refused. Hint: TryResume or wait for backup."));
            }

            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error<T>(resolveError!);
            }

            var collectionLock = _locks.For(entry!.CollectionId);
            collectionLock.EnterWriteLock();
            try
            {
                return action();
            }
            finally
            {
                InvalidatePublishedHnsw();
                collectionLock.ExitWriteLock();
            }
        }
        finally
        {
            _locks.Catalog.ExitReadLock();
        }
    }

    private Result WritePoint(ulong pointId, Func<Result> action)
    {
        _locks.Catalog.EnterReadLock();
        try
        {
            ThrowIfDisposed();
            if (_draining)
            {
                return Result.Error(VectorErrors.Draining("Database is draining; mutations are refused. Hint: TryResume or wait for backup."));
            }

            // The collection to lock is found from the point id, so an unknown point fails before
            // any collection lock is taken.
            var lookup = _state.TryGet(pointId);
            if (!lookup.IsSuccess(out VectorPointRecord? record, out IError? lookupError))
            {
                return Result.Error(lookupError!);
            }

            var collectionLock = _locks.For(record!.CollectionId);
            collectionLock.EnterWriteLock();
            try
            {
                return action();
            }
            finally
            {
                InvalidatePublishedHnsw();
                collectionLock.ExitWriteLock();
            }
        }
        finally
        {
            _locks.Catalog.ExitReadLock();
        }
    }

    private Result Write(Func<Result> action)
    {
        // Exclusive catalog lock: no reader or collection writer runs while the action does.
        _locks.Catalog.EnterWriteLock();
        try
        {
            ThrowIfDisposed();
            if (_draining)
            {
                return Result.Error(VectorErrors.Draining("Database is draining; mutations are refused. Hint: TryResume or wait for backup."));
            }

            return action();
        }
        finally
        {
            InvalidatePublishedHnsw();
            _locks.Catalog.ExitWriteLock();
        }
    }

    private Result<T> Write<T>(Func<Result<T>> action)
    {
        _locks.Catalog.EnterWriteLock();
        try
        {
            ThrowIfDisposed();
            if (_draining)
            {
                return Result.Error<T>(VectorErrors.Draining("Database is draining; mutations are refused. Hint: TryResume or wait for backup."));
            }

            return action();
        }
        finally
        {
            InvalidatePublishedHnsw();
            _locks.Catalog.ExitWriteLock();
        }
    }

    /// <summary>admin ops that must run while draining (drain, resume, backup, rebalance, cost mode); normal mutations go through <see cref="Write"/>.</summary>
    private Result WriteBypassDrain(Func<Result> action)
    {
        _locks.Catalog.EnterWriteLock();
        try
        {
            ThrowIfDisposed();
            return action();
        }
        finally
        {
            InvalidatePublishedHnsw();
            _locks.Catalog.ExitWriteLock();
        }
    }

    private Result<T> WriteBypassDrain<T>(Func<Result<T>> action)
    {
        _locks.Catalog.EnterWriteLock();
        try
        {
            ThrowIfDisposed();
            return action();
        }
        finally
        {
            InvalidatePublishedHnsw();
            _locks.Catalog.ExitWriteLock();
        }
    }

    private Result<ImmutableArray<ImmutableArray<VectorExactHit>>> SearchExactBatchUnlocked(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter,
        VectorFilterStrategy strategy)
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError))
        {
            return Result.Error<ImmutableArray<ImmutableArray<VectorExactHit>>>(nameError!);
        }

        // Post-filtering runs per query, and each query scans the whole collection.
        if (strategy == VectorFilterStrategy.PostFilter)
        {
            return ParallelExactQueries(queries, i => SearchPostFilter(entry!, queries[i], k, filter));
        }

        // Pre-filtering resolves the allow-list and the candidates once and shares them across all
        // queries.
        var candidates = _state.TryResolveFilterCandidates(entry!.CollectionId, filter);
        if (!candidates.IsSuccess(out HashSet<ulong>? allow, out IError? filterError))
        {
            return Result.Error<ImmutableArray<ImmutableArray<VectorExactHit>>>(filterError!);
        }

        var postings = _state.CollectCandidates(entry!.CollectionId, allow);
        var metric = (AnnMetric)entry.Metric;
        return ParallelExactQueries(queries, i => RunExactKnn(queries[i], postings, metric, k));
    }

    private static Result<ImmutableArray<ImmutableArray<VectorExactHit>>> ParallelExactQueries(
        IReadOnlyList<float[]> queries,
        Func<int, Result<ImmutableArray<VectorExactHit>>> search)
    {
        var results = new ImmutableArray<VectorExactHit>[queries.Count];
        IError? fatal = null;
        Parallel.For(0, queries.Count, VectorCpu.For(), i =>
        {
            // A null query throws on a worker, and Parallel.For rethrows it as an
            // AggregateException instead of returning an error result.
            ArgumentNullException.ThrowIfNull(queries[i]);
            var searched = search(i);
            if (!searched.IsSuccess(out var hits, out IError? searchError))
            {
                // Only the first error is kept. Other queries still run, and any error fails the
                // batch.
                Interlocked.CompareExchange(ref fatal, searchError, null);
                return;
            }

            results[i] = hits!;
        });

        return fatal is not null
            ? Result.Error<ImmutableArray<ImmutableArray<VectorExactHit>>>(fatal)
            : Result.Success(ImmutableArray.Create(results));
    }

    private void ObserveSearch(long startedTimestamp, string collectionName)
    {
        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp);
        // Latency is labelled with the collection's tenant when one is bound, which feeds the
        // per-tenant quantiles.
        string? tenantLabel = null;
        if (_state.TryResolveCollection(collectionName).IsSuccess(out VectorCatalogEntry? entry, out _) &&
            _state.TryGetTenantNameForCollection(entry!.CollectionId, out var tenant))
        {
            tenantLabel = tenant;
        }

        _searchLatency.Observe(elapsed.TotalMilliseconds, collectionName, tenantLabel);
        if (tenantLabel is null)
        {
            _metrics.Observe("belvonia_search_latency_ms", elapsed.TotalMilliseconds, ("collection", collectionName));
            return;
        }

        _metrics.Observe("belvonia_search_latency_ms", elapsed.TotalMilliseconds, ("collection", collectionName), ("tenant", tenantLabel));
    }
}
