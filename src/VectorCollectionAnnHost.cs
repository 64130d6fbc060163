/*
 * Holds one collection's HNSW index with its metric, parameters and a Ready flag that gates
 * incremental maintenance. Rebuild and RebuildWithProgress build the index from postings and set
 * Ready only on success, while Install swaps in an existing index with a chosen flag. While Ready
 * is false, upserts and deletes are skipped and report success, so the index stays out of date
 * until it is rebuilt or installed again.
 */
using Lorrovex.Ann;
using BelvoNia.Format;
using Robotico.Result;
using Result = Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// Dense-HNSW serving role: owns one collection index plus ready
/// state. Lorrovex's DiskANN/quantized roles share the same host shape at their lanes.
/// </summary>
internal sealed class VectorCollectionAnnHost
{
    /// <summary>
    /// Creates a fresh empty index from the same metric and parameters.
    /// </summary>
    public VectorCollectionAnnHost(
        AnnMetric metric,
        AnnHnswParameters parameters,
        bool ready)
        : this(metric, parameters, new AnnHnswIndex(metric, parameters), ready)
    {
    }

    public VectorCollectionAnnHost(
        AnnMetric metric,
        AnnHnswParameters parameters,
        AnnHnswIndex index,
        bool ready)
    {
        Metric = metric;
        Parameters = parameters;
        Index = index;
        Ready = ready;
    }

    public AnnMetric Metric { get; }
    public AnnHnswParameters Parameters { get; }
    public AnnHnswIndex Index { get; private set; }
    public bool Ready { get; set; }

    public Result.Result Rebuild(IReadOnlyList<AnnExactCandidate> postings)
    {
        return RebuildWithProgress(postings, progress: null);
    }

    public Result.Result RebuildWithProgress(
        IReadOnlyList<AnnExactCandidate> postings,
        Action<long, long>? progress)
    {
        // On failure the error is returned and Ready keeps whatever value it had.
        var build = Index.TryBuildWithProgress(postings, progress);
        if (build.IsError(out var error))
        {
            return Result.Result.Error(error);
        }

        Ready = true;
        return Result.Result.Success();
    }

    public void Install(AnnHnswIndex index, bool ready)
    {
        Index = index;
        Ready = ready;
    }

    /// <summary>
    /// When not ready this is a successful no-op; otherwise the result of TryInsert is returned
    /// unchanged.
    /// </summary>
    public Result.Result MaintainUpsert(ulong pointId, float[] dense)
    {
        if (!Ready)
        {
            return Result.Result.Success();
        }

        return Index.TryInsert(pointId, dense);
    }

    public Result.Result MaintainUpsertAtOffset(ulong pointId, int embeddingOffset)
    {
        if (!Ready)
        {
            return Result.Result.Success();
        }

        return Index.TryInsertAtOffset(pointId, embeddingOffset);
    }

    public void MaintainDelete(ulong pointId)
    {
        if (!Ready)
        {
            return;
        }

        // The result of TryRemove is ignored.
        Index.TryRemove(pointId);
    }

    public long EstimateMemoryBytes() => Index.EstimateMemoryBytes();

    /// <summary>
    /// Copies the HNSW parameters and the current Ready flag into a persisted config entry for this
    /// collection id.
    /// </summary>
    public VectorHnswConfigEntry ToConfigEntry(uint collectionId)
    {
        return new VectorHnswConfigEntry(
            collectionId,
            Parameters.M,
            Parameters.EfConstruction,
            Parameters.EfSearch,
            Ready,
            Parameters.ExtendCandidates,
            Parameters.ExtendPrune,
            Parameters.KeepPrunedConnections);
    }
}
