/*
 * Carries the point write and search paths that most callers use. Upserts and deletes run under
 * WriteCollection or WritePoint and skip no-op writes. They pass admission and tenant quotas, then
 * append and apply a WAL frame. TrySearch has a lock-free fast path: once a collection's ready
 * HNSW graph is captured in _publishedHnsw, later unfiltered latency-mode searches use that
 * snapshot under admission alone, until any write clears it. Other searches take the collection
 * read lock. Batch and async variants reuse the single-query calls, and latency quantiles come
 * from the shared ledger.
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
    /// Captures what a graph query needs, so the search can run after the collection lock is
    /// released.
    /// </summary>
    private readonly record struct HnswQuerySnap(AnnHnswIndex Index, int EfSearch, uint CollectionId);

    /// <summary>
    /// Holds one collection's snapshot at a time; publishing for another collection replaces it.
    /// </summary>
    private sealed class PublishedHnsw
    {
        internal PublishedHnsw(string name, HnswQuerySnap snap)
        {
            Name = name;
            Snap = snap;
        }

        internal string Name { get; }

        internal HnswQuerySnap Snap { get; }
    }

    public Result TryRelaxAnnIndex(string collectionName) => Write(() =>
    {
        var relaxed = SetAnnReadyUnlocked(collectionName, ready: false);
        // Only a successful flag change is recorded in the job tracker.
        if (relaxed.IsSuccess())
        {
            var resolved = _state.TryResolveCollection(collectionName);
            if (resolved.IsSuccess(out VectorCatalogEntry? entry, out _))
            {
                _jobs.MarkRelaxed(entry!.CollectionId, collectionName);
            }
        }

        return relaxed;
    });

    public Result TryRebuildAnnIndex(string collectionName) => Write(() =>
    {
        // No graph is built here. The call only sets the ready flag through SetAnnReadyUnlocked
        // and marks the job ready.
        var ready = SetAnnReadyUnlocked(collectionName, ready: true);
        if (ready.IsSuccess())
        {
            var resolved = _state.TryResolveCollection(collectionName);
            if (resolved.IsSuccess(out VectorCatalogEntry? entry, out _))
            {
                _jobs.MarkReady(entry!.CollectionId, collectionName);
            }
        }

        return ready;
    });

    public Result TryUpsert(
        ulong pointId,
        string collectionName,
        float[] dense,
        PayloadDocument? payload = null,
        SparseVector? sparse = null)
    {
        ArgumentNullException.ThrowIfNull(dense);
        var document = payload ?? PayloadDocument.Empty;
        // WriteCollection rejects an unknown collection or a draining database before the upsert
        // runs.
        return WriteCollection(collectionName, () => UpsertUnlocked(pointId, collectionName, dense, document, sparse));
    }

    /// <summary>
    /// lexical sparse terms plus a deterministic hashed dense embedding (single-vector collections).
    /// </summary>
    public Result TryUpsertText(ulong pointId, string collectionName, string text, PayloadDocument? payload = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Sparse terms are built from the text before any lock is taken.
        var terms = SparseVector.TryFromText(text);
        if (!terms.IsSuccess(out SparseVector? sparse, out IError? sparseError))
        {
            return Result.Error(sparseError!);
        }

        var document = payload ?? PayloadDocument.Empty;
        return WriteCollection(collectionName, () =>
        {
            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            // The hashed dense vector is sized to the collection's dimensions. The checked cast
            // throws OverflowException if the dimensions exceed int.MaxValue.
            var denseResult = VectorLexicalDense.TryHash(text, checked((int)entry!.Dimensions));
            if (!denseResult.IsSuccess(out var dense, out IError? denseError))
            {
                return Result.Error(denseError!);
            }

            return UpsertUnlocked(pointId, collectionName, dense!, document, sparse);
        });
    }

    /// <summary>
    /// Shared by TryUpsert and TryUpsertText; the caller must hold the collection write lock.
    /// </summary>
    private Result UpsertUnlocked(ulong pointId, string collectionName, float[] dense, PayloadDocument document, SparseVector? sparse)
    {
        var existing = _state.TryResolveCollection(collectionName);
        // An upsert that would store the same dense vector with no payload and no sparse terms is
        // skipped before planning or admission.
        if (existing.IsSuccess(out var col, out _) && DenseAlreadyStored(col!.CollectionId, pointId, dense, document, sparse))
        {
            return Result.Success();
        }

        var planned = _state.TryPlanUpsert(pointId, collectionName, dense, document);
        if (!planned.IsSuccess(out VectorPointRecord? record, out IError? planError))
        {
            return Result.Error(planError!);
        }

        // Scoped by collection id, like the bulk path.
        var resolvedSparse = sparse ?? _state.GetSparse(record!.CollectionId, pointId);
        // Replacing an existing point adds no dense bytes to the admission estimate; only a new
        // point is charged. A missing sparse vector reuses the stored one, so an upsert without
        // sparse terms keeps the old terms.
        var extraDense = _state.ContainsPoint(record!.CollectionId, pointId) ? 0L : _state.EstimateUpsertDenseBytes(record!.CollectionId);
        var extraSparse = _state.EstimateSparseBytes(resolvedSparse);
        // Admission runs before the frame is appended, so a point refused by a budget leaves
        // nothing in the WAL.
        var admitted = TryAdmitUnlocked(record!.CollectionId, extraDense, extraSparse);
        if (admitted.IsError(out IError? admitError))
        {
            return Result.Error(admitError!);
        }

        var upsertPayload = VectorWalCodec.EncodeUpsertPoint(record!, PayloadMapper.ToCells(document), ToSparseTerms(resolvedSparse));
        var applied = AppendThenApply(VectorWalOp.UpsertPoint, upsertPayload);
        if (applied.IsError(out IError? upsertError))
        {
            return Result.Error(upsertError!);
        }

        // The tenant TTL is stamped as a second frame after the upsert is applied. If stamping
        // fails, the point stays stored and the error is returned.
        var tenanted = StampTenantTtlUnlocked(pointId, record!.CollectionId);
        return tenanted.IsError(out IError? tenantError) ? Result.Error(tenantError!) : Result.Success();
    }

    /// <summary>
    /// Returns true only when the stored point matches every part the call would write, so the
    /// upsert can be skipped without a WAL frame.
    /// </summary>
    private bool DenseAlreadyStored(
        uint collectionId,
        ulong pointId,
        float[] dense,
        PayloadDocument document,
        SparseVector? sparse)
    {
        // A non-empty payload or any sparse vector always counts as a change.
        if (!document.IsEmpty || sparse is not null)
        {
            return false;
        }

        var existing = _state.TryGet(collectionId, pointId);
        if (!existing.IsSuccess(out VectorPointRecord? point, out _) || point is null)
        {
            return false;
        }

        // A stored non-empty payload also rules out the skip.
        if (!_state.GetPayload(collectionId, pointId).IsEmpty)
        {
            return false;
        }

        if (point.Dense.Length != dense.Length)
        {
            return false;
        }

        for (var i = 0; i < dense.Length; i++)
        {
            // Elements are compared with float.Equals, which treats two NaN values as equal,
            // unlike ==.
            if (!point.Dense[i].Equals(dense[i]))
            {
                return false;
            }
        }

        return true;
    }

    public Result TryDelete(ulong pointId) => WritePoint(pointId, () =>
    {
        // The point is checked again under the lock, because WritePoint found it before the
        // collection lock was taken.
        if (!_state.ContainsPoint(pointId))
        {
            return Result.Error(VectorErrors.NotFound($"Point {pointId} not found. Hint: upsert before delete."));
        }

        var payload = VectorWalCodec.EncodeDeletePoint(pointId);
        return AppendThenApply(VectorWalOp.DeletePoint, payload);
    });

    public Result TryDelete(ulong pointId, string collectionName)
    {
        // This overload deletes only within the named collection and encodes the collection id in
        // the frame.
        return WriteCollection(collectionName, () =>
        {
            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            if (!_state.ContainsPoint(entry!.CollectionId, pointId))
            {
                return Result.Error(VectorErrors.NotFound($"Point {pointId} not found in '{collectionName}'. Hint: upsert before delete."));
            }

            var payload = VectorWalCodec.EncodeDeletePoint(pointId, entry.CollectionId);
            return AppendThenApply(VectorWalOp.DeletePoint, payload);
        });
    }

    public Result<int> TryDeleteByFilter(string collectionName, PayloadFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        return WriteCollection(collectionName, () =>
        {
            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error<int>(resolveError!);
            }

            var ids = _state.TryMatchFilterIds(entry!.CollectionId, filter);
            if (!ids.IsSuccess(out List<ulong>? idList, out IError? matchError))
            {
                return Result.Error<int>(matchError!);
            }

            // When nothing matches, no frame is written and zero is returned.
            if (idList!.Count == 0)
            {
                return Result.Success(0);
            }

            // All matching points are deleted by one DeletePoints frame, and the returned count is
            // the number of ids matched.
            var payload = VectorWalCodec.EncodeDeletePoints(idList, entry.CollectionId);
            var deleted = AppendThenApply(VectorWalOp.DeletePoints, payload);
            return deleted.IsError(out IError? deleteError) ? Result.Error<int>(deleteError!) : Result.Success(idList.Count);
        });
    }

    /// <summary>
    /// The snapshot is taken under the shared catalog lock only, so writes through WriteCollection
    /// or WritePoint can run while the copies are made.
    /// </summary>
    public Result<IBelvoNiaExactSnapshot> TryPinReadSnapshot() => Read(() =>
        Result.Success<IBelvoNiaExactSnapshot>(
            new BelvoNiaPinnedSnapshot(
                _state.SnapshotCollections(),
                _state.SnapshotPinnedDense(),
                _state.SnapshotPayloads())));

    public Result<ImmutableArray<VectorExactHit>> TrySearchExact(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter = null,
        VectorFilterStrategy strategy = VectorFilterStrategy.PreFilter)
    {
        ArgumentNullException.ThrowIfNull(query);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        // Latency is recorded after the lock is released, whether or not the search succeeded.
        var result = ReadCollection(collectionName, () => SearchExactUnlocked(collectionName, query, k, filter, strategy));
        ObserveSearch(started, collectionName);
        return result;
    }

    /// <summary>
    /// bounded exact batch using <see cref="Parallel.For"/>.
    /// </summary>
    public Result<ImmutableArray<ImmutableArray<VectorExactHit>>> TrySearchExactBatch(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null,
        VectorFilterStrategy strategy = VectorFilterStrategy.PreFilter)
    {
        ArgumentNullException.ThrowIfNull(queries);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var result = ReadCollection(collectionName, () => SearchExactBatchUnlocked(collectionName, queries, k, filter, strategy));
        ObserveSearch(started, collectionName);
        return result;
    }

    public Task<Result<ImmutableArray<ImmutableArray<VectorExactHit>>>> TrySearchExactBatchAsync(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null,
        VectorFilterStrategy strategy = VectorFilterStrategy.PreFilter,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // Cancellation is checked only before the search starts; once the search runs, it
            // finishes.
            cancellationToken.ThrowIfCancellationRequested();
            return TrySearchExactBatch(collectionName, queries, k, filter, strategy);
        }, cancellationToken);

    /// <summary>
    /// prefers a published HNSW snapshot (no collection lock); cold resident budget
    /// may evict / fault ANN.
    /// </summary>
    public Result<ImmutableArray<VectorExactHit>> TrySearch(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        // Fast path: the published snapshot is used without any collection lock, under admission
        // only.
        if (TryPublishedHnsw(collectionName, filter, out var published))
        {
            var publishedResult = WithAdmission(published.CollectionId, () =>
                VectorAnnQueryRouter.MapHits(published.Index.TrySearch(query, k, published.EfSearch)));
            ObserveSearch(started, collectionName);
            if (publishedResult.IsSuccess(out var publishedHits, out _))
            {
                // Only successful hits are reported to the RAG evaluation port.
                _ragEval.Record(collectionName, query, publishedHits!, correlationId: null);
            }

            return publishedResult;
        }

        // The collection id is resolved under a short read lock so that admission can be taken
        // outside it.
        var resolveId = ReadCollection(collectionName, () =>
        {
            var resolved = _state.TryResolveCollection(collectionName);
            return resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError)
                ? Result.Success(entry!.CollectionId)
                : Result.Error<uint>(nameError!);
        });
        if (!resolveId.IsSuccess(out uint cid, out IError? resolveErr))
        {
            ObserveSearch(started, collectionName);
            return Result.Error<ImmutableArray<VectorExactHit>>(resolveErr!);
        }

        var admitted = WithAdmission(cid, () => SearchAfterAdmission(collectionName, query, k, filter));
        ObserveSearch(started, collectionName);
        if (admitted.IsSuccess(out var admittedHits, out _))
        {
            _ragEval.Record(collectionName, query, admittedHits!, correlationId: null);
        }

        return admitted;
    }

    private Result<ImmutableArray<VectorExactHit>> SearchAfterAdmission(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter)
    {
        // Checked again because another search may have published a snapshot while this one waited
        // for admission.
        if (TryPublishedHnsw(collectionName, filter, out var published))
        {
            return VectorAnnQueryRouter.MapHits(published.Index.TrySearch(query, k, published.EfSearch));
        }

        // The snapshot is taken under the collection read lock, but the graph query below runs
        // after that lock is released.
        var snap = ReadCollection(collectionName, () => TrySnapHnswQuery(collectionName, filter));
        if (!snap.IsSuccess(out HnswQuerySnap? hnswSnap, out IError? snapErr))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(snapErr!);
        }

        if (hnswSnap is { } s)
        {
            // Publishing here lets later searches on this collection skip the lock until the next
            // write.
            PublishHnsw(collectionName, s);
            return VectorAnnQueryRouter.MapHits(s.Index.TrySearch(query, k, s.EfSearch));
        }

        // With no ready graph, the ANN or exact path runs under the read lock with admit false,
        // because admission is already held.
        return ReadCollection(collectionName, () => SearchAnnUnlocked(collectionName, query, k, filter, admit: false));
    }

    /// <summary>
    /// ready HNSW snapshot for unfiltered latency-mode search; ensures ANN residency first.
    /// </summary>
    private Result<HnswQuerySnap?> TrySnapHnswQuery(string collectionName, PayloadFilter? filter)
    {
        // Filtered and cost-optimized searches never use the graph snapshot.
        if (filter is not null || _costMode == VectorCostMode.CostOptimized)
        {
            return Result.Success<HnswQuerySnap?>(null);
        }

        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? error))
        {
            return Result.Error<HnswQuerySnap?>(error!);
        }

        // Residency is ensured before the host is checked, so this call can fault in a cold ANN
        // index.
        var admitAnn = _state.TryEnsureAnnResidentForSearch(entry!.CollectionId);
        if (admitAnn.IsError(out IError? residentError))
        {
            return Result.Error<HnswQuerySnap?>(residentError!);
        }

        if (_state.TryGetAnnHost(entry.CollectionId, out VectorCollectionAnnHost? host) && host is not null && host.Ready)
        {
            return Result.Success<HnswQuerySnap?>(
                new HnswQuerySnap(host.Index, host.Parameters.EfSearch, entry.CollectionId));
        }

        return Result.Success<HnswQuerySnap?>(null);
    }

    private bool TryPublishedHnsw(string collectionName, PayloadFilter? filter, out HnswQuerySnap snap)
    {
        snap = default;
        if (filter is not null || _costMode == VectorCostMode.CostOptimized)
        {
            return false;
        }

        // A snapshot is used only when its collection name matches exactly under ordinal
        // comparison.
        if (_publishedHnsw is not { } pub || !string.Equals(pub.Name, collectionName, StringComparison.Ordinal))
        {
            return false;
        }

        snap = pub.Snap;
        return true;
    }

    private void PublishHnsw(string collectionName, HnswQuerySnap snap) =>
        _publishedHnsw = new PublishedHnsw(collectionName, snap);

    /// <summary>
    /// Every write wrapper calls this from its finally block, so any write drops the snapshot,
    /// whichever collection it was for.
    /// </summary>
    private void InvalidatePublishedHnsw() => _publishedHnsw = null;

    /// <summary>
    /// search batches against one collection using a <see cref="Parallel.For"/> ceiling; the first error fails the batch.
    /// </summary>
    public Result<ImmutableArray<ImmutableArray<VectorExactHit>>> TrySearchBatch(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null)
    {
        ArgumentNullException.ThrowIfNull(queries);
        // An empty batch succeeds without resolving the collection.
        if (queries.Count == 0)
        {
            return Result.Success(ImmutableArray<ImmutableArray<VectorExactHit>>.Empty);
        }

        // Each worker writes only its own slot, so the results array needs no lock.
        var results = new ImmutableArray<VectorExactHit>[queries.Count];
        IError? fatal = null;
        Parallel.For(0, queries.Count, VectorCpu.For(), i =>
        {
            // Once an error is recorded, queries not yet started are skipped; running ones finish.
            if (Volatile.Read(ref fatal) is not null)
            {
                return;
            }

            // Each query goes through TrySearch, so each takes its own admission, records its own
            // latency and can use the published snapshot.
            var searched = TrySearch(collectionName, queries[i], k, filter);
            if (!searched.IsSuccess(out var hits, out IError? searchError))
            {
                Interlocked.CompareExchange(ref fatal, searchError, null);
                return;
            }

            results[i] = hits!;
        });

        // When any query fails, partial results are discarded and the first error is returned.
        return fatal is not null
            ? Result.Error<ImmutableArray<ImmutableArray<VectorExactHit>>>(fatal)
            : Result.Success(ImmutableArray.Create(results));
    }

    public Task<Result<ImmutableArray<ImmutableArray<VectorExactHit>>>> TrySearchBatchAsync(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return TrySearchBatch(collectionName, queries, k, filter);
        }, cancellationToken);

    public Task<Result<ImmutableArray<VectorExactHit>>> TrySearchAsync(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return TrySearch(collectionName, query, k, filter);
        }, cancellationToken);

    public Result<(double p50Ms, double p95Ms, double p99Ms)> TryGetSearchLatencyQuantiles() =>
        Read(() => Result.Success(_searchLatency.GlobalQuantiles()));

    /// <summary>
    /// A blank name is refused; an unknown name is passed to the ledger as it is.
    /// </summary>
    public Result<(double p50Ms, double p95Ms, double p99Ms)> TryGetSearchLatencyQuantiles(string collectionName) =>
        Read(() => string.IsNullOrWhiteSpace(collectionName)
            ? Result.Error<(double, double, double)>(VectorErrors.Argument("collectionName is empty. Hint: pass a registered collection or use the global overload."))
            : Result.Success(_searchLatency.CollectionQuantiles(collectionName)));

    public Result<(double p50Ms, double p95Ms, double p99Ms)> TryGetTenantSearchLatencyQuantiles(string tenantName) =>
        Read(() => string.IsNullOrWhiteSpace(tenantName)
            ? Result.Error<(double, double, double)>(VectorErrors.Argument("tenantName is empty. Hint: pass a registered tenant name."))
            : Result.Success(_searchLatency.TenantQuantiles(tenantName)));

    /// <summary>
    /// An unknown name returns the resolve error; otherwise the estimate comes from the live state.
    /// </summary>
    public Result<long> TryEstimateAnnMemoryBytes(string collectionName) => Read(() =>
    {
        var resolved = _state.TryResolveCollection(collectionName);
        return resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? error)
            ? _state.TryEstimateAnnMemoryBytes(entry!.CollectionId)
            : Result.Error<long>(error!);
    });

    public Result<AnnHnswGraphStats> TryDescribeHnsw(string collectionName) => Read(() =>
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? error))
        {
            return Result.Error<AnnHnswGraphStats>(error!);
        }

        // Only a ready HNSW host can be described; otherwise IndexNotReady is returned, even when
        // an IVF index exists.
        return _state.TryGetAnnHost(entry!.CollectionId, out VectorCollectionAnnHost? host) && host is not null && host.Ready
            ? host.Index.TryDescribeGraph()
            : Result.Error<AnnHnswGraphStats>(VectorErrors.IndexNotReady($"No ready HNSW for '{collectionName}'. Hint: TryConfigureHnsw."));
    });

    /// <summary>latest index build / ingest progress and backpressure for operators.</summary>
    public Result<VectorIndexJobSnapshot> TryGetIndexJob(string collectionName) => Read(() =>
    {
        var resolved = _state.TryResolveCollection(collectionName);
        return resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? error)
            ? Result.Success(_jobs.SnapshotOrIdle(entry!.CollectionId, collectionName))
            : Result.Error<VectorIndexJobSnapshot>(error!);
    });

    /// <summary>
    /// Starts the snapshot shipper when an interval and a root are given. The latency cap set here
    /// applies to every later admission, and a cap of zero or less disables shedding.
    /// </summary>
    internal void ConfigureSession(double maxSearchP95Milliseconds, IVectorRagEvalPort? ragEval,
        IVectorSnapshotShipPort? snapshotShip = null, TimeSpan snapshotShipInterval = default, string? snapshotShipRoot = null,
        IVectorBudgetAlertPort? budgetAlerts = null)
    {
        _maxSearchP95Milliseconds = maxSearchP95Milliseconds;
        _ragEval = ragEval ?? NullVectorRagEvalPort.Instance;
        _snapshotShip = snapshotShip ?? NullVectorSnapshotShipPort.Instance;
        _snapshotShipInterval = snapshotShipInterval;
        _snapshotShipRoot = snapshotShipRoot;
        _budgetAlerts = budgetAlerts ?? NullVectorBudgetAlertPort.Instance;
        StartSnapshotShipper();
    }
}
