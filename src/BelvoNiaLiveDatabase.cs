/*
 * Backup, bulk ingestion and background ANN rebuilds. A backup writes a full or scoped bundle
 * under WriteBypassDrain, so it works while draining, then ships the bundle after the lock is
 * released. A bulk upsert first relaxes the ANN index if asked and opens an ingest job. It then
 * commits slices of items, each under its own collection write lock, either in sequence or on
 * parallel workers limited by an in-flight semaphore. An ANN rebuild plans under a read lock,
 * relaxes the index, builds a new HNSW or IVF index on a background task and installs it under the
 * catalog write lock.
 */
using System.Globalization;
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Model;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>Live database: writable collections, points, payload index, ANN search (dense + sparse + hybrid).</summary>
public sealed partial class BelvoNiaLiveDatabase : IBelvoNiaLiveSession
{
    public Result<VectorBackupManifest> TryBackup(VectorBackupOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A blank root path is refused before any lock is taken.
        if (string.IsNullOrWhiteSpace(options.BackupRootPath))
        {
            return Result.Error<VectorBackupManifest>(VectorErrors.Path("Backup root path is empty. Hint: pass a non-empty directory path."));
        }

        var effective = ResolveBackupTarget(options);
        // Runs under WriteBypassDrain, so backups are taken while draining and no write runs while
        // the bundle is written.
        var backupResult = WriteBypassDrain(() => BackupUnlocked(effective));
        if (!backupResult.IsSuccess(out var manifest, out IError? backupError))
        {
            _metrics.Inc("belvonia_backup_failures_total", 1, []);
            _log.Write(new VectorLogEvent("error", backupError!.Message, effective.CorrelationId, "backup"));
            return Result.Error<VectorBackupManifest>(backupError);
        }

        // Shipping runs after the catalog lock is released. A ship failure returns an error even
        // though the bundle is already written.
        var shipResult = (effective.Ship ?? NullVectorSnapshotShipPort.Instance).TryShip(effective.BackupRootPath, effective.CorrelationId);
        if (shipResult.IsError(out IError? shipError))
        {
            _metrics.Inc("belvonia_backup_ship_failures_total", 1, []);
            _log.Write(new VectorLogEvent("error", shipError!.Message, effective.CorrelationId, "backup_ship"));
            return Result.Error<VectorBackupManifest>(shipError);
        }

        return Result.Success(manifest!);
    }

    private static VectorBackupOptions ResolveBackupTarget(VectorBackupOptions options)
    {
        var root = options.BackupRootPath;
        if (options.Versioned)
        {
            // A versioned backup goes into a subdirectory named by Unix milliseconds and a GUID in
            // N format, so two backups in the same millisecond still get distinct paths.
            root = VectorBackupPaths.Combine(root, string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():D}-{Guid.NewGuid():N}"));
        }

        // The correlation id is resolved once here, so logs and the shipper see the same value.
        return new VectorBackupOptions(root)
        {
            CorrelationId = VectorCorrelation.Resolve(options.CorrelationId),
            Ship = options.Ship,
            CollectionName = options.CollectionName,
            TenantName = options.TenantName,
        };
    }

    /// <summary>
    /// Runs inside the backup lock; the stopwatch covers only the bundle write and the bookkeeping
    /// after it.
    /// </summary>
    private Result<VectorBackupManifest> BackupUnlocked(VectorBackupOptions options)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The manifest carries the time, the collection and point counts, and the relative names
        // of the primary and WAL files.
        var manifest = new VectorBackupManifest(
            1,
            nowMs,
            (ulong)_state.CollectionCount,
            (ulong)_state.PointCount,
            "store.mvec",
            "store.mvec.wal");

        // With neither a collection nor a tenant named, the live primary and WAL files are
        // bundled; otherwise a filtered image is encoded.
        Result written = string.IsNullOrEmpty(options.CollectionName) && string.IsNullOrEmpty(options.TenantName)
            ? VectorBackupBundle.TryWriteBundle(_files, options.BackupRootPath, _primaryPath, _walPath, manifest)
            : TryWriteScopedBundle(options, manifest);
        if (written.IsError(out IError? writeError))
        {
            return Result.Error<VectorBackupManifest>(writeError!);
        }

        // The last-backup time is set only after the bundle is written, and the health snapshot
        // reports it.
        _lastBackupUnixMilliseconds = nowMs;
        sw.Stop();
        _metrics.Inc("belvonia_backups_total", 1, []);
        _metrics.Observe("belvonia_backup_duration_ms", sw.Elapsed.TotalMilliseconds, []);
        _metrics.Set("belvonia_last_backup_unix_ms", nowMs, []);
        _log.Write(new VectorLogEvent("info", $"Backup written to '{options.BackupRootPath}' (collections={manifest.CollectionCount}, points={manifest.PointCount}).", options.CorrelationId, "backup"));
        return Result.Success(manifest);
    }

    /// <summary>writes a filtered bundle under admin backup (collection / tenant scope).</summary>
    private Result TryWriteScopedBundle(VectorBackupOptions options, VectorBackupManifest manifest)
    {
        // The scope ids name the collections to keep, taken from the collection name, the tenant
        // or both.
        var scope = _state.TryResolveScopeIds(options.CollectionName, options.TenantName);
        if (!scope.IsSuccess(out HashSet<uint>? ids, out IError? scopeError))
        {
            return Result.Error(scopeError!);
        }

        // Every per-collection section is filtered to the scope, while collection entries and
        // tenants are copied whole. Payload, sparse and TTL rows without a collection id are left
        // out.
        var image = VectorPrimaryImage.TryEncode(
            _state.SnapshotCollections(),
            _state.SnapshotPoints().Where(p => ids!.Contains(p.CollectionId)).ToList(),
            _state.SnapshotPayloadSchema().Where(s => ids!.Contains(s.CollectionId)).ToList(),
            _state.SnapshotPayloads().Where(p => p.CollectionId is { } c && ids!.Contains(c)).ToList(),
            _state.SnapshotIndexedFields().Where(f => ids!.Contains(f.CollectionId)).ToList(),
            _state.SnapshotHnswConfigs().Where(c => ids!.Contains(c.CollectionId)).ToList(),
            _state.SnapshotIvfConfigs().Where(c => ids!.Contains(c.CollectionId)).ToList(),
            _state.SnapshotSparsePoints().Where(s => s.CollectionId is { } c && ids!.Contains(c)).ToList(),
            _state.SnapshotTenants(),
            _state.SnapshotTenantBindings().Where(b => ids!.Contains(b.CollectionId)).ToList(),
            _state.SnapshotDiskAnnConfigs().Where(c => ids!.Contains(c.CollectionId)).ToList(),
            _state.SnapshotTierConfigs().Where(c => ids!.Contains(c.CollectionId)).ToList(),
            _state.SnapshotTtl().Where(t => t.CollectionId is { } c && ids!.Contains(c)).ToList());
        if (!image.IsSuccess(out byte[]? bytes, out IError? encError))
        {
            return Result.Error(encError!);
        }

        // The scoped bundle uses the manifest's relative names and an empty WAL, and the manifest
        // is written last.
        var primaryPath = VectorBackupPaths.Combine(options.BackupRootPath, manifest.PrimaryRelativePath);
        var walPath = VectorBackupPaths.Combine(options.BackupRootPath, manifest.WalRelativePath);
        try
        {
            _files.WriteAllBytesAtomic(primaryPath, bytes!);
            _files.WriteAllBytesAtomic(walPath, Array.Empty<byte>());
            _files.WriteAllBytesAtomic(VectorBackupPaths.Combine(options.BackupRootPath, VectorBackupPaths.ManifestFileName), VectorBackupManifestCodec.Encode(manifest));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.Backup(ex.Message));
        }

        return Result.Success();
    }

    public Result<VectorBulkUpsertResult> TryUpsertBatch(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Options are clamped before use, so every size is at least 1.
        var knobs = ValidateOptions(options ?? VectorBulkUpsertOptions.Default);
        if (knobs.BatchSize < 1)
        {
            return Result.Error<VectorBulkUpsertResult>(VectorErrors.Argument("BatchSize must be ≥ 1. Hint: use VectorBulkUpsertOptions.Default."));
        }

        // The ANN index is relaxed and the ingest job opened before any item is written.
        var prepared = PrepareBulkIngest(collectionName, items.Count, knobs.AutoRelaxAnn);
        if (prepared.IsError(out IError? prepareError))
        {
            return Result.Error<VectorBulkUpsertResult>(prepareError!);
        }

        return UpsertBatchesSequential(collectionName, items, knobs.BatchSize);
    }

    public Task<Result<VectorBulkUpsertResult>> TryUpsertBatchAsync(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions? options = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return TryUpsertBatch(collectionName, items, options);
        }, cancellationToken);

    public Result<VectorBulkUpsertResult> TryUpsertBatchParallel(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        var knobs = ValidateOptions(options ?? VectorBulkUpsertOptions.Default);
        var prepared = PrepareBulkIngest(collectionName, items.Count, knobs.AutoRelaxAnn);
        if (prepared.IsError(out IError? prepareError))
        {
            return Result.Error<VectorBulkUpsertResult>(prepareError!);
        }

        // An empty batch still relaxes the index and opens a job before it returns zero counts.
        if (items.Count == 0)
        {
            return Result.Success(new VectorBulkUpsertResult(0, 0, 0));
        }

        // A degree of parallelism of 1 takes the sequential path with no semaphore.
        if (knobs.MaxDegreeOfParallelism <= 1)
        {
            return UpsertBatchesSequential(collectionName, items, knobs.BatchSize);
        }

        return UpsertBatchesParallel(collectionName, items, knobs);
    }

    public Task<Result<VectorBulkUpsertResult>> TryUpsertBatchParallelAsync(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions? options = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return TryUpsertBatchParallel(collectionName, items, options);
        }, cancellationToken);

    /// <summary>
    /// Runs under the catalog write lock and refuses while draining, so no ingest starts during a
    /// drain.
    /// </summary>
    private Result PrepareBulkIngest(string collectionName, int total, bool autoRelax) => Write(() =>
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
        {
            return Result.Error(resolveError!);
        }

        if (autoRelax && _state.HasAnnConfigured(entry!.CollectionId))
        {
            var relaxed = SetAnnReadyUnlocked(collectionName, ready: false);
            if (relaxed.IsError(out IError? relaxError))
            {
                return Result.Error(relaxError!);
            }
        }

        _jobs.BeginIngest(entry!.CollectionId, collectionName, total);
        return Result.Success();
    });

    /// <summary>
    /// Used by TryUpsertBatch and by the parallel call when parallelism is 1; nothing is rejected
    /// on this path.
    /// </summary>
    private Result<VectorBulkUpsertResult> UpsertBatchesSequential(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        int batchSize)
    {
        var accepted = 0;
        var batches = 0;
        // Example: 2,500 items with batch size 1,000 commit slices of 1,000, 1,000 and 500, which
        // is three batches.
        for (var offset = 0; offset < items.Count; offset += batchSize)
        {
            var count = Math.Min(batchSize, items.Count - offset);
            var slice = UpsertSlice(collectionName, items, offset, count);
            if (slice.IsError(out IError? error))
            {
                // A failed slice stops the ingest, and slices already committed stay in the WAL
                // and the live state.
                return Result.Error<VectorBulkUpsertResult>(error!);
            }

            accepted += count;
            batches++;
        }

        return Result.Success(new VectorBulkUpsertResult(accepted, 0, batches));
    }

    /// <summary>
    /// Shared by every worker of one parallel ingest. Counts are updated with Interlocked, and
    /// Fatal keeps the first error.
    /// </summary>
    private sealed class ParallelCounters
    {
        public int Accepted;
        public int Rejected;
        public int Batches;
        public IError? Fatal;
    }

    private Result<VectorBulkUpsertResult> UpsertBatchesParallel(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions knobs)
    {
        // The semaphore bounds how many slices commit at once; its count starts at the in-flight
        // limit.
        using var gate = new SemaphoreSlim(knobs.MaxInFlightBatches, knobs.MaxInFlightBatches);
        var counters = new ParallelCounters();
        var ranges = BuildBatchRanges(items.Count, knobs.BatchSize);
        // An unknown collection yields id 0, which is used only for job tracking; the write step
        // reports the resolve error.
        var collectionId = ResolveCollectionId(collectionName);

        // The worker count is capped by both the requested degree and VectorCpu.Degree.
        Parallel.ForEach(
            ranges,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Math.Min(knobs.MaxDegreeOfParallelism, VectorCpu.Degree)),
            },
            range => ApplyParallelRange(collectionName, items, range, knobs, gate, collectionId, counters));

        return FinalizeParallelResult(counters, knobs.MaxInFlightBatches);
    }

    /// <summary>
    /// Example: 7 items with batch size 3 give the ranges (0,3), (3,3) and (6,1).
    /// </summary>
    private static List<(int Offset, int Count)> BuildBatchRanges(int itemCount, int batchSize)
    {
        var ranges = new List<(int Offset, int Count)>();
        for (var offset = 0; offset < itemCount; offset += batchSize)
        {
            ranges.Add((offset, Math.Min(batchSize, itemCount - offset)));
        }

        return ranges;
    }

    private uint ResolveCollectionId(string collectionName)
    {
        var resolved = Read(() => _state.TryResolveCollection(collectionName));
        return resolved.IsSuccess(out VectorCatalogEntry? entry, out _) ? entry!.CollectionId : 0u;
    }

    private void ApplyParallelRange(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        (int Offset, int Count) range,
        VectorBulkUpsertOptions knobs,
        SemaphoreSlim gate,
        uint collectionId,
        ParallelCounters counters)
    {
        // After a fatal error, ranges that have not started are skipped and counted as neither
        // accepted nor rejected.
        if (counters.Fatal is not null)
        {
            return;
        }

        // Wait(0) never blocks, so a range that finds every slot taken is rejected and counted,
        // not retried. Example: with MaxInFlightBatches 2 and four workers arriving together, two
        // ranges can be rejected.
        if (!gate.Wait(0))
        {
            Interlocked.Add(ref counters.Rejected, range.Count);
            _jobs.SetBackpressure(collectionId, true, knobs.MaxInFlightBatches);
            return;
        }

        try
        {
            // The number of slots in use is reported to the job tracker with backpressure cleared.
            var current = knobs.MaxInFlightBatches - gate.CurrentCount;
            _jobs.SetBackpressure(collectionId, false, current);
            var slice = UpsertSlice(collectionName, items, range.Offset, range.Count);
            if (slice.IsError(out IError? error))
            {
                Interlocked.CompareExchange(ref counters.Fatal, error, null);
                return;
            }

            // Accepted counts every item of the range, including items skipped as unchanged.
            Interlocked.Add(ref counters.Accepted, range.Count);
            Interlocked.Increment(ref counters.Batches);
        }
        finally
        {
            gate.Release();
        }
    }

    private static Result<VectorBulkUpsertResult> FinalizeParallelResult(ParallelCounters counters, int maxInFlight)
    {
        if (counters.Fatal is not null)
        {
            return Result.Error<VectorBulkUpsertResult>(counters.Fatal);
        }

        // Refusing every range is an error; refusing only some is a success that reports the
        // rejected count.
        if (counters.Rejected > 0 && counters.Accepted == 0)
        {
            return Result.Error<VectorBulkUpsertResult>(VectorErrors.Backpressure(
                $"All {counters.Rejected} points rejected by MaxInFlightBatches={maxInFlight}. Hint: retry or raise the limit."));
        }

        return Result.Success(new VectorBulkUpsertResult(counters.Accepted, counters.Rejected, counters.Batches));
    }

    private Result UpsertSlice(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        int offset,
        int count) => WriteCollection(collectionName, () =>
    {
        // The whole slice is planned before anything is appended, so one bad item fails the slice
        // with nothing written.
        var planned = TryPlanBulkSlice(collectionName, items, offset, count);
        if (!planned.IsSuccess(out BulkSlicePlan? plan, out IError? error))
        {
            return Result.Error(error!);
        }

        if (plan!.Frames.Count == 0)
        {
            return Result.Success();
        }

        var committed = CommitBulkSlice(plan);
        if (committed.IsError(out IError? commitError))
        {
            return Result.Error(commitError!);
        }

        // The collection is resolved again only to find its id for progress tracking.
        var ingestResolved = _state.TryResolveCollection(collectionName);
        if (ingestResolved.IsSuccess(out VectorCatalogEntry? ingestEntry, out _))
        {
            // Progress grows by the slice size, including items skipped as unchanged.
            _jobs.AddIngestProgress(ingestEntry!.CollectionId, count);
        }

        return Result.Success();
    });

    /// <summary>
    /// Frames and TTL entries are added in item order, and AdmitCollectionId is the collection of
    /// the last planned item.
    /// </summary>
    private sealed class BulkSlicePlan
    {
        public List<(VectorWalOp Op, byte[] Payload)> Frames { get; }

        public List<(ulong PointId, uint CollectionId)> Ttl { get; }

        public uint? AdmitCollectionId { get; set; }

        public BulkSlicePlan(int capacity)
        {
            Frames = new List<(VectorWalOp, byte[])>(capacity);
            Ttl = new List<(ulong, uint)>(capacity);
        }
    }

    private Result<BulkSlicePlan> TryPlanBulkSlice(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        int offset,
        int count)
    {
        var plan = new BulkSlicePlan(count);
        for (var i = 0; i < count; i++)
        {
            var item = items[offset + i];
            ArgumentNullException.ThrowIfNull(item.Dense, nameof(items));
            var document = item.Payload ?? PayloadDocument.Empty;

            // An item that would store an identical dense vector with no payload and no sparse
            // terms is skipped, as in a single upsert.
            var existing = _state.TryResolveCollection(collectionName);
            if (existing.IsSuccess(out var col, out _) &&
                DenseAlreadyStored(col!.CollectionId, item.PointId, item.Dense, document, item.Sparse))
            {
                continue;
            }

            var planned = _state.TryPlanUpsert(item.PointId, collectionName, item.Dense, document);
            if (!planned.IsSuccess(out var record, out IError? planError))
            {
                return Result.Error<BulkSlicePlan>(planError!);
            }

            // As in UpsertUnlocked, a missing sparse vector reuses the stored one, and a new point
            // is charged dense bytes while a replaced one is not.
            var sparse = item.Sparse ?? _state.GetSparse(record!.CollectionId, item.PointId);
            var extraDense = _state.ContainsPoint(record!.CollectionId, item.PointId)
                ? 0L
                : _state.EstimateUpsertDenseBytes(record.CollectionId);
            var extraSparse = _state.EstimateSparseBytes(sparse);
            // Each item passes admission on its own, charged only with its own extra bytes, before
            // the slice is committed.
            var admitted = TryAdmitUnlocked(record.CollectionId, extraDense, extraSparse);
            if (admitted.IsError(out IError? admitError))
            {
                return Result.Error<BulkSlicePlan>(admitError!);
            }

            plan.AdmitCollectionId = record.CollectionId;
            plan.Frames.Add((VectorWalOp.UpsertPoint, VectorWalCodec.EncodeUpsertPoint(record, PayloadMapper.ToCells(document), ToSparseTerms(sparse))));
            plan.Ttl.Add((item.PointId, record.CollectionId));
        }

        return Result.Success(plan);
    }

    private Result CommitBulkSlice(BulkSlicePlan plan)
    {
        // EnterQuery and ExitQuery bracket the commit for the admitted collection. A slice with no
        // planned frames never reaches this point.
        if (plan.AdmitCollectionId is { } admitId)
        {
            _state.EnterQuery(admitId);
        }

        try
        {
            // All frames of the slice go to the WAL in one batch append before TTLs are stamped.
            var appended = AppendManyThenApply(plan.Frames);
            if (appended.IsError(out IError? batchError))
            {
                return Result.Error(batchError!);
            }

            for (var t = 0; t < plan.Ttl.Count; t++)
            {
                var tenanted = StampTenantTtlUnlocked(plan.Ttl[t].PointId, plan.Ttl[t].CollectionId);
                if (tenanted.IsError(out IError? tenantError))
                {
                    return Result.Error(tenantError!);
                }
            }

            return Result.Success();
        }
        finally
        {
            if (plan.AdmitCollectionId is { } exitId)
            {
                _state.ExitQuery(exitId);
            }
        }
    }

    private static VectorBulkUpsertOptions ValidateOptions(VectorBulkUpsertOptions options)
    {
        // Example: BatchSize 0 becomes 1, and AutoRelaxAnn is copied unchanged.
        var batchSize = Math.Max(1, options.BatchSize);
        var mdop = Math.Max(1, options.MaxDegreeOfParallelism);
        var inFlight = Math.Max(1, options.MaxInFlightBatches);
        return new VectorBulkUpsertOptions(batchSize, mdop, inFlight, options.AutoRelaxAnn);
    }

    /// <summary>
    /// Captures what an offline rebuild needs; TryPlanRebuild sets exactly one of HnswParameters
    /// and IvfParameters.
    /// </summary>
    private sealed class RebuildPlan
    {
        internal RebuildPlan(
            uint collectionId,
            string collectionName,
            IReadOnlyList<AnnExactCandidate> postings,
            AnnMetric metric,
            AnnHnswParameters? hnswParameters,
            AnnIvfParameters? ivfParameters,
            AnnPqParameters? pqParameters)
        {
            CollectionId = collectionId;
            CollectionName = collectionName;
            Postings = postings;
            Metric = metric;
            HnswParameters = hnswParameters;
            IvfParameters = ivfParameters;
            PqParameters = pqParameters;
        }

        internal uint CollectionId { get; }

        internal string CollectionName { get; }

        internal IReadOnlyList<AnnExactCandidate> Postings { get; }

        internal AnnMetric Metric { get; }

        internal AnnHnswParameters? HnswParameters { get; }

        internal AnnIvfParameters? IvfParameters { get; }

        internal AnnPqParameters? PqParameters { get; }
    }

    public Result TryScheduleAnnRebuild(string collectionName)
    {
        // Planning takes only the catalog read lock, and the new index is built from the postings
        // captured here.
        var planned = Read(() => TryPlanRebuild(collectionName));
        if (!planned.IsSuccess(out RebuildPlan? plan, out IError? planError))
        {
            return Result.Error(planError!);
        }

        using (_rebuildGate.EnterScope())
        {
            // _rebuildInFlight holds one collection id; a repeat request for the same collection
            // succeeds without starting a second build.
            if (_rebuildInFlight == plan!.CollectionId)
            {
                return Result.Success();
            }

            _rebuildInFlight = plan.CollectionId;
        }

        // The index is marked not ready before the background build starts. If that fails, the
        // in-flight slot is cleared and the error is returned.
        var relax = TryRelaxAnnIndex(collectionName);
        if (relax.IsError(out IError? relaxError))
        {
            using (_rebuildGate.EnterScope())
            {
                _rebuildInFlight = null;
            }

            return Result.Error(relaxError!);
        }

        _jobs.BeginBuild(plan!.CollectionId, collectionName, plan.Postings.Count);
        var token = _rebuildCts.Token;
        // The build task is not awaited; cancelling _rebuildCts stops it at its next check.
        _ = Task.Run(() => RunOfflineRebuild(plan, token), token);
        return Result.Success();
    }

    /// <summary>
    /// The caller must hold at least the catalog read lock.
    /// </summary>
    private Result<RebuildPlan> TryPlanRebuild(string collectionName)
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
        {
            return Result.Error<RebuildPlan>(resolveError!);
        }

        if (!_state.HasAnnConfigured(entry!.CollectionId))
        {
            return Result.Error<RebuildPlan>(VectorErrors.IndexNotReady(
                $"No ANN configured for '{collectionName}'. Hint: TryConfigureHnsw or TryConfigureIvf."));
        }

        var postings = _state.CollectCandidates(entry.CollectionId);
        if (_state.TryGetAnnHost(entry.CollectionId, out VectorCollectionAnnHost? annHost) && annHost is not null)
        {
            return Result.Success(new RebuildPlan(entry.CollectionId, collectionName, postings, annHost.Metric, annHost.Parameters, null, null));
        }

        // IVF is used only when there is no HNSW host.
        if (_state.TryGetIvfHost(entry.CollectionId, out VectorCollectionIvfHost? ivfHost) && ivfHost is not null)
        {
            return Result.Success(new RebuildPlan(
                entry.CollectionId,
                collectionName,
                postings,
                ivfHost.Metric,
                hnswParameters: null,
                ivfHost.IvfParameters,
                ivfHost.PqParameters));
        }

        return Result.Error<RebuildPlan>(VectorErrors.IndexNotReady(
            $"No ANN configured for '{collectionName}'. Hint: TryConfigureHnsw or TryConfigureIvf."));
    }

    private void RunOfflineRebuild(RebuildPlan plan, CancellationToken token)
    {
        try
        {
            // A token cancelled before the task starts skips the build, and the finally block
            // still clears the slot.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (plan.HnswParameters is not null)
            {
                RunOfflineHnsw(plan, token);
                return;
            }

            if (plan.IvfParameters is not null)
            {
                RunOfflineIvf(plan, token);
            }
        }
        finally
        {
            using (_rebuildGate.EnterScope())
            {
                // The slot is cleared only if it still names this collection, on every exit path.
                if (_rebuildInFlight == plan.CollectionId)
                {
                    _rebuildInFlight = null;
                }
            }
        }
    }

    private void RunOfflineHnsw(RebuildPlan plan, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return;
        }

        // Progress from the graph build goes straight to the job tracker.
        var index = new AnnHnswIndex(plan.Metric, plan.HnswParameters!);
        var built = index.TryBuildWithProgress(plan.Postings, (done, total) => _jobs.SetBuildProgress(plan.CollectionId, done, total));
        // A failed build or a cancellation leaves the index marked not ready with nothing
        // installed.
        if (built.IsError(out IError? buildError) || token.IsCancellationRequested)
        {
            return;
        }

        InstallStagedAndReady(plan, () => _state.StageHnswRebuild(plan.CollectionId, index));
    }

    private void RunOfflineIvf(RebuildPlan plan, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return;
        }

        // The host starts not ready; it is installed and marked ready only after the build below.
        var host = new VectorCollectionIvfHost(plan.Metric, plan.IvfParameters!, plan.PqParameters, ready: false);
        // Progress is reset to zero of the total before the IVF build starts.
        _jobs.SetBuildProgress(plan.CollectionId, 0, plan.Postings.Count);
        var built = host.RebuildWithProgress(plan.Postings, (done, total) => _jobs.SetBuildProgress(plan.CollectionId, done, total));
        if (built.IsError(out IError? buildError))
        {
            return;
        }

        InstallStagedAndReady(plan, () => _state.StageIvfRebuild(plan.CollectionId, host.Index!, host.Quantizer!));
    }

    private void InstallStagedAndReady(RebuildPlan plan, Action stage)
    {
        // The staged index and the ready flag are set under one catalog write lock. While
        // draining, Write refuses before stage runs, so the collection stays not ready.
        Write(() =>
        {
            stage();
            var ready = SetAnnReadyUnlocked(plan.CollectionName, ready: true);
            if (ready.IsSuccess())
            {
                _jobs.MarkReady(plan.CollectionId, plan.CollectionName);
            }

            return ready;
        });
    }
}
