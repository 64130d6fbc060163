/*
 * Serves reads from one loaded database snapshot: listing collections and points, and exact
 * nearest-neighbour search over a named collection with an optional payload filter. At
 * construction, points with an empty dense vector are filled from per-collection embedding slab
 * files, but only when a file port and a primary path are given; otherwise the snapshot is kept as
 * passed. Each search first resolves a non-dropped collection by exact name. It then gathers
 * candidates by skipping points of other collections, points whose TTL has passed and points the
 * filter rejects, and hands them to the exact KNN routine. The rest of the file holds restore
 * options and port implementations that ignore every call.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Model;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// In-memory read-only view of a database snapshot.
/// </summary>
public sealed class BelvoNiaReadOnlyDatabase : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Assigned once in the constructor and only read afterwards; every public member reads from
    /// it.
    /// </summary>
    private readonly VectorPrimaryImage.Snapshot _snapshot;

    /// <summary>
    /// Set by Dispose and checked by ThrowIfDisposed; disposal releases nothing, and the snapshot
    /// stays referenced.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Builds the view without slab hydration, so stub points with empty vectors stay empty.
    /// </summary>
    internal BelvoNiaReadOnlyDatabase(VectorPrimaryImage.Snapshot snapshot)
        : this(snapshot, null, null)
    {
    }

    internal BelvoNiaReadOnlyDatabase(
        VectorPrimaryImage.Snapshot snapshot,
        IFileAccessPort? files,
        string? primaryPath)
    {
        // Hydration finishes before any member can be called, so every read sees the points with
        // the vectors the slabs supplied.
        _snapshot = HydrateStubsFromSlabs(snapshot, files, primaryPath);
    }

    /// <summary>Validated header from primary snapshot reload.</summary>
    public VectorFileHeader Header
    {
        get
        {
            ThrowIfDisposed();
            return _snapshot.Header;
        }
    }

    public int CollectionCount
    {
        get
        {
            ThrowIfDisposed();
            return _snapshot.Collections.Length;
        }
    }

    public int PointCount
    {
        get
        {
            ThrowIfDisposed();
            return _snapshot.Points.Length;
        }
    }

    public ImmutableArray<VectorCatalogEntry> Collections
    {
        get
        {
            ThrowIfDisposed();
            return _snapshot.Collections;
        }
    }

    public ImmutableArray<VectorPointRecord> Points
    {
        get
        {
            ThrowIfDisposed();
            return _snapshot.Points;
        }
    }

    /// <summary>
    /// Skips dropped entries and casts each remaining metric byte to an AnnMetric only after the
    /// catalog accepts it. The first invalid byte fails the whole call rather than omitting that
    /// one collection. The modality byte is cast without any check.
    /// </summary>
    public Result<IReadOnlyList<VectorCollectionView>> TryListCollections()
    {
        ThrowIfDisposed();

        var list = new List<VectorCollectionView>(_snapshot.Collections.Length);
        foreach (var entry in _snapshot.Collections.Where(e => !e.Dropped))
        {
            var metricValidation = AnnMetricCatalog.TryValidate((AnnMetric)entry.Metric);
            if (metricValidation.IsError(out var metricError))
            {
                return Result.Error<IReadOnlyList<VectorCollectionView>>(
                    VectorErrors.Format($"Collection '{entry.Name}' has invalid metric byte {entry.Metric}: {metricError!.Message}"));
            }

            list.Add(new VectorCollectionView(
                entry.CollectionId,
                entry.Name,
                entry.Dimensions,
                (AnnMetric)entry.Metric,
                (VectorModality)entry.Modality));
        }

        return Result.Success<IReadOnlyList<VectorCollectionView>>(list);
    }

    /// <summary>
    /// Returns the snapshot's point array as is, without the collection, TTL or filter checks that
    /// the search paths apply.
    /// </summary>
    public IReadOnlyList<VectorPointRecord> ListPoints()
    {
        ThrowIfDisposed();
        return _snapshot.Points;
    }

    /// <summary>
    /// Checks run in order: k, then the collection name, then candidate gathering, then the search.
    /// Each failure comes back as an error result, while a null query throws instead.
    /// </summary>
    public Result<ImmutableArray<VectorExactHit>> TrySearchExact(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter = null)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(query);

        if (k < 1)
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(
                VectorErrors.Argument("k must be ≥ 1. Hint: pass the desired neighbor count."));
        }

        var collectionResult = TryResolveCollection(collectionName);
        if (!collectionResult.IsSuccess(out var resolved, out var resolveError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(resolveError!);
        }

        var candidatesResult = TryCollectExactCandidates(resolved!, filter);
        if (!candidatesResult.IsSuccess(out var candidates, out var candError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(candError!);
        }

        // The metric comes from the catalog entry, so scores always follow the collection's own
        // metric.
        var searchResult = AnnExactKnn.TrySearch(query.AsSpan(), candidates!, (AnnMetric)resolved!.Metric, k);
        if (!searchResult.IsSuccess(out var hits, out var searchError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(searchError!);
        }

        var builder = ImmutableArray.CreateBuilder<VectorExactHit>(hits.Length);
        foreach (var h in hits)
        {
            builder.Add(new VectorExactHit(h.Id, h.Score));
        }

        return Result.Success<ImmutableArray<VectorExactHit>>(builder.ToImmutable());
    }

    /// <summary>
    /// Runs multiple exact KNN queries against the same collection and payload filter snapshot.
    /// Queries execute in parallel on the thread pool while preserving input order in the result batch.
    /// </summary>
    public Result<ImmutableArray<ImmutableArray<VectorExactHit>>> TrySearchExactBatch(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null)
    {
        ThrowIfDisposed();

        ArgumentNullException.ThrowIfNull(queries);

        // An empty batch succeeds before the collection is resolved, so an unknown name is not
        // reported for it.
        if (queries.Count == 0)
        {
            return Result.Success<ImmutableArray<ImmutableArray<VectorExactHit>>>(
                ImmutableArray<ImmutableArray<VectorExactHit>>.Empty);
        }

        var collectionResult = TryResolveCollection(collectionName);
        if (!collectionResult.IsSuccess(out var resolved, out var resolveError))
        {
            return Result.Error<ImmutableArray<ImmutableArray<VectorExactHit>>>(resolveError!);
        }

        // Candidates are gathered once and shared read-only by all queries, so every query sees
        // the same filter outcome and the same TTL cut-off.
        var candidatesResult = TryCollectExactCandidates(resolved!, filter);
        if (!candidatesResult.IsSuccess(out var candidates, out var candError))
        {
            return Result.Error<ImmutableArray<ImmutableArray<VectorExactHit>>>(candError!);
        }

        // Each iteration writes only its own slot, which keeps the output aligned with the input
        // order without locking.
        var results = new ImmutableArray<VectorExactHit>[queries.Count];
        // Holds the first search error only; the other iterations still run to completion.
        IError? fatal = null;
        var annMetric = (AnnMetric)resolved!.Metric;

        Parallel.For(
            0,
            queries.Count,
            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            i =>
            {
                // A null query throws inside the loop body, and Parallel.For surfaces it wrapped
                // in an AggregateException rather than as an error result.
                ArgumentNullException.ThrowIfNull(queries[i], nameof(queries));

                var searchResult = AnnExactKnn.TrySearch(
                    queries[i].AsSpan(),
                    candidates!,
                    annMetric,
                    k);

                if (!searchResult.IsSuccess(out var hits, out var searchError))
                {
                    // Stores the error only if none is stored yet, so when two queries fail, the
                    // one that reaches this line first wins.
                    Interlocked.CompareExchange(ref fatal, searchError, null);
                    return;
                }

                var builder = ImmutableArray.CreateBuilder<VectorExactHit>(hits.Length);
                foreach (var h in hits)
                {
                    builder.Add(new VectorExactHit(h.Id, h.Score));
                }

                results[i] = builder.ToImmutable();
            });

        // Any error discards every computed row, so a batch either returns all results or only the
        // error.
        if (fatal is not null)
        {
            return Result.Error<ImmutableArray<ImmutableArray<VectorExactHit>>>(fatal);
        }

        return Result.Success<ImmutableArray<ImmutableArray<VectorExactHit>>>(results.ToImmutableArray());
    }

    /// <summary>
    /// Matches the name ordinally and case-sensitively among non-dropped entries and returns the
    /// first match; for example, 'Docs' does not match 'docs'.
    /// </summary>
    private Result<VectorCatalogEntry> TryResolveCollection(string collectionName)
    {
        foreach (var entry in _snapshot.Collections.Where(e => !e.Dropped))
        {
            if (string.Equals(entry.Name, collectionName, StringComparison.Ordinal))
            {
                return Result.Success<VectorCatalogEntry>(entry);
            }
        }

        return Result.Error<VectorCatalogEntry>(VectorErrors.Collection(
            $"Unknown collection '{collectionName}'."));
    }

    private Result<List<AnnExactCandidate>> TryCollectExactCandidates(VectorCatalogEntry entry, PayloadFilter? filter)
    {
        // Expiry, payloads and schema are rebuilt from the snapshot on each call, so expiry is
        // judged against the clock at search time.
        var expired = ExpiredPointIds();
        var payloadMap = PayloadMap();
        var schema = SchemaFor(entry.CollectionId);
        var candidates = new List<AnnExactCandidate>();

        foreach (var p in _snapshot.Points)
        {
            if (p.CollectionId != entry.CollectionId)
            {
                continue;
            }

            if (expired.Contains(p.PointId))
            {
                continue;
            }

            if (filter is not null)
            {
                // A point without a payload row is tested against an empty document, so it passes
                // only filters that an empty document satisfies.
                var doc = payloadMap.GetValueOrDefault(p.PointId) ?? PayloadDocument.Empty;
                var matchResult = PayloadFilterEvaluator.TryMatch(filter, doc, schema);
                if (!matchResult.IsSuccess(out var matched, out var matchError))
                {
                    // A filter evaluation error aborts gathering for all candidates instead of
                    // skipping just this point.
                    return Result.Error<List<AnnExactCandidate>>(matchError!);
                }

                if (!matched)
                {
                    continue;
                }
            }

            // Stub points that received no vector from a slab are still added, with their empty
            // Dense array.
            candidates.Add(new AnnExactCandidate(p.PointId, p.Dense));
        }

        return Result.Success<List<AnnExactCandidate>>(candidates);
    }

    private HashSet<ulong> ExpiredPointIds()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var set = new HashSet<ulong>();
        foreach (var ttl in _snapshot.TtlEntries)
        {
            // A value of zero means no expiry; otherwise a point expires once the clock reaches
            // its time. For example, with now = 5000, an expiry of 5000 counts as expired and 5001
            // does not.
            if (ttl.ExpiresAtUnixMilliseconds > 0 && ttl.ExpiresAtUnixMilliseconds <= now)
            {
                set.Add(ttl.PointId);
            }
        }

        return set;
    }

    private Dictionary<ulong, PayloadDocument> PayloadMap()
    {
        var dict = new Dictionary<ulong, PayloadDocument>();
        foreach (var row in _snapshot.Payloads)
        {
            // A later row for the same point id replaces an earlier one.
            dict[row.PointId] = PayloadMapper.ToDocument(row.Cells);
        }

        return dict;
    }

    /// <summary>
    /// Collects only this collection's fields. The TryDefine result is discarded, so a field the
    /// schema refuses is left out without any error.
    /// </summary>
    private PayloadSchema SchemaFor(uint collectionId)
    {
        var schema = new PayloadSchema();
        foreach (var field in _snapshot.PayloadSchema)
        {
            if (field.CollectionId != collectionId)
            {
                continue;
            }

            _ = schema.TryDefine(field.FieldName, PayloadMapper.ToModel(field.Kind));
        }

        return schema;
    }

    /// <summary>
    /// Can be called repeatedly. Afterwards every other public member throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
    }

    /// <summary>
    /// Completes synchronously because disposal only sets the flag.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private static VectorPrimaryImage.Snapshot HydrateStubsFromSlabs(
        VectorPrimaryImage.Snapshot snapshot,
        IFileAccessPort? files,
        string? primaryPath)
    {
        // Without both a file port and a non-blank primary path, the snapshot is returned
        // unchanged and stub points keep their empty vectors.
        if (files is null || string.IsNullOrWhiteSpace(primaryPath))
        {
            return snapshot;
        }

        var needsHydration = false;
        // Stops at the first point with an empty vector. If there is none, the original snapshot
        // object is reused and no slab file is read.
        foreach (var point in snapshot.Points)
        {
            if (point.Dense.Length == 0)
            {
                needsHydration = true;
                break;
            }
        }

        if (!needsHydration)
        {
            return snapshot;
        }

        return WithHydratedStubs(snapshot, files, primaryPath);
    }

    private static VectorPrimaryImage.Snapshot WithHydratedStubs(
        VectorPrimaryImage.Snapshot snapshot,
        IFileAccessPort files,
        string primaryPath)
    {
        // Caches one slab per collection id for this rebuild, so each slab file is read at most
        // once, even when a collection has many stub points.
        var slabByCollection = new Dictionary<uint, VectorEmbeddingSlab>();
        var builder = ImmutableArray.CreateBuilder<VectorPointRecord>(snapshot.Points.Length);

        foreach (var point in snapshot.Points)
        {
            builder.Add(HydratePoint(point, files, primaryPath, slabByCollection));
        }

        // Only the point array is replaced; every other part of the snapshot is passed through in
        // the constructor's argument order.
        return new VectorPrimaryImage.Snapshot(
            snapshot.Header,
            snapshot.Collections,
            builder.ToImmutable(),
            snapshot.PayloadSchema,
            snapshot.Payloads,
            snapshot.IndexedFields,
            snapshot.HnswConfigs,
            snapshot.IvfConfigs,
            snapshot.SparsePoints,
            snapshot.Tenants,
            snapshot.TenantBindings,
            snapshot.DiskAnnConfigs,
            snapshot.TierConfigs,
            snapshot.TtlEntries);
    }

    private static VectorPointRecord HydratePoint(
        VectorPointRecord point,
        IFileAccessPort files,
        string primaryPath,
        Dictionary<uint, VectorEmbeddingSlab> slabByCollection)
    {
        // A point that already has a vector is kept as given, even if a slab also holds one for
        // it.
        if (point.Dense.Length != 0)
        {
            return point;
        }

        if (!slabByCollection.TryGetValue(point.CollectionId, out var slab))
        {
            slab = LoadSlab(files, primaryPath, point.CollectionId);
            slabByCollection[point.CollectionId] = slab;
        }

        // An empty slab, or a slab that does not list this point, leaves the stub unchanged with
        // its empty vector.
        if (slab.Count <= 0 || !slab.TryGetOffset(point.PointId, out _))
        {
            return point;
        }

        // Keeps the point's id and collection and takes the slab's vector for this point.
        return new VectorPointRecord(point.PointId, point.CollectionId, slab.CopyOf(point.PointId));
    }

    /// <summary>
    /// A missing slab file yields a new empty slab. HydratePoint treats it as having nothing to
    /// supply, and the cache stops the file from being checked again.
    /// </summary>
    private static VectorEmbeddingSlab LoadSlab(IFileAccessPort files, string primaryPath, uint collectionId)
    {
        var slab = new VectorEmbeddingSlab();
        var slabPath = VectorPaths.EmbeddingSlab(primaryPath, collectionId);
        if (files.FileExists(slabPath))
        {
            _ = slab.TryImport(files.ReadAllBytes(slabPath));
        }

        return slab;
    }
}

/// <summary>
/// Options for restoring a backup into live database paths.
/// </summary>
public sealed class BelvoNiaRestoreLiveOptions
{
    /// <summary>
    /// Stores both paths without checking them. Every other setting is an optional init property
    /// that stays at its default when not set, such as zero intervals and null ports.
    /// </summary>
    public BelvoNiaRestoreLiveOptions(string backupRootPath, string destinationDatabaseFilePath)
    {
        BackupRootPath = backupRootPath;
        DestinationDatabaseFilePath = destinationDatabaseFilePath;
    }

    public string BackupRootPath { get; }

    public string DestinationDatabaseFilePath { get; }

    public string? DestinationWalFilePath { get; init; }

    public string? CorrelationId { get; init; }

    public IVectorMetricsPort? Metrics { get; init; }

    public IVectorLogPort? Log { get; init; }

    public ISparseScorerPort? SparseScorer { get; init; }

    public TimeSpan TtlSweepInterval { get; init; }

    public double MaxSearchP95Milliseconds { get; init; }

    public IVectorRagEvalPort? RagEval { get; init; }

    public IVectorSnapshotShipPort? SnapshotShip { get; init; }

    public TimeSpan SnapshotShipInterval { get; init; }

    public string? SnapshotShipRoot { get; init; }

    public IVectorBudgetAlertPort? BudgetAlerts { get; init; }
}

/// <summary>
/// Default no-op metrics sink for offline readers or tests.
/// </summary>
public sealed class NullVectorMetricsPort : IVectorMetricsPort
{
    /// <summary>
    /// One shared instance serves every caller, since each method discards its arguments.
    /// </summary>
    public static NullVectorMetricsPort Instance { get; } = new();

    public void Inc(string name, long delta = 1L, params (string Key, string Value)[] tags)
    {
    }

    public void Observe(string name, double value, params (string Key, string Value)[] tags)
    {
    }

    public void Set(string name, double value, params (string Key, string Value)[] tags)
    {
    }
}

/// <summary>
/// Default no-op log sink.
/// </summary>
public sealed class NullVectorLogPort : IVectorLogPort
{
    public static NullVectorLogPort Instance { get; } = new();

    public void Write(VectorLogEvent entry)
    {
    }
}

/// <summary>
/// Default no-op eval recorder.
/// </summary>
public sealed class NullVectorRagEvalPort : IVectorRagEvalPort
{
    public static NullVectorRagEvalPort Instance { get; } = new();

    public void Record(string collectionName, ReadOnlySpan<float> query, ImmutableArray<VectorExactHit> hits, string? correlationId = null)
    {
    }
}

/// <summary>
/// Default no-op snapshot shipping port.
/// </summary>
public sealed class NullVectorSnapshotShipPort : IVectorSnapshotShipPort
{
    public static NullVectorSnapshotShipPort Instance { get; } = new();

    /// <summary>
    /// Always reports success, so callers carry on as if shipping had worked.
    /// </summary>
    public Result TryShip(string backupRootPath, string? correlationId = null) => Result.Success();
}

/// <summary>
/// Default no-op budget alert port.
/// </summary>
public sealed class NullVectorBudgetAlertPort : IVectorBudgetAlertPort
{
    public static NullVectorBudgetAlertPort Instance { get; } = new();

    public void OnBudgetExceeded(string tenantName, string dimension, string message)
    {
    }
}
