using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using Robotico.Result;
using Result = Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// DiskANN/Vamana serving role. Graph may commit while raw posting tables
/// are hot; pointer-sweep eviction follows steady writes without blocking foreground commits.
/// Cold restart installs a near-free stub and defers bulk map proportional to graph bytes only.
/// </summary>
internal sealed class VectorCollectionDiskAnnHost(
    AnnMetric metric,
    AnnDiskAnnParameters parameters,
    AnnPqParameters? pqParameters,
    bool ready)
{
    public AnnMetric Metric { get; } = metric;
    public AnnDiskAnnParameters Parameters { get; } = parameters;
    public AnnPqParameters? PqParameters { get; } = pqParameters;
    public AnnDiskAnnIndex Index { get; private set; } = new(metric, parameters);
    public bool Ready { get; set; } = ready;

    public Result.Result Rebuild(IReadOnlyList<AnnExactCandidate> postings)
    {
        // Builds embeddings from the postings themselves. Ready is set only when the build
        // succeeds.
        var build = Index.TryBuild(postings, new AnnPostingEmbeddingSource(postings));
        if (build.IsError(out var error))
        {
            return Result.Result.Error(error);
        }

        Ready = true;
        return Result.Result.Success();
    }

    public void Install(AnnDiskAnnIndex index, bool ready)
    {
        Index = index;
        Ready = ready;
    }

    public void MarkStaleOnMutation() => Ready = false;

    public Result.Result MaintainUpsert(
        ulong pointId,
        IAnnEmbeddingSource source,
        int dimensions)
    {
        if (!Ready)
        {
            return Result.Result.Success();
        }

        // A failed insert marks the host stale but still returns success, so ingest is not
        // aborted. The index is expected to be rebuilt before it serves again.
        var insert = Index.TryInsert(pointId, dimensions, source);
        if (insert.IsError(out _))
        {
            MarkStaleOnMutation();
        }

        return Result.Result.Success();
    }

    public void MaintainDelete(ulong pointId)
    {
        if (!Ready)
        {
            return;
        }

        Index.TryRemove(pointId);
    }

    /// <summary>
    /// Cold pointer-sweep hook: drops adjacency and vector spans while keeping
    /// the durable graph blob available for faster warm repopulate than full rebuild.
    /// </summary>
    public void EvictToCold()
    {
        // Index.Clear followed by Ready = false means later maintenance calls are skipped until
        // the index is installed or rebuilt.
        Index.Clear();
        Ready = false;
    }

    /// <summary>
    /// Mild-cool hook under high water while graph remains resident.
    /// </summary>
    public void DemoteToWarm()
    {
        // Drops only vectors; the graph stays. Calling this when vectors are already gone does
        // nothing.
        if (Index.VectorsResident)
        {
            Index.DropVectors();
        }
    }

    public Result.Result<ImmutableArray<AnnExactHit>> TrySearch(
        ReadOnlySpan<float> query,
        int k,
        IAnnEmbeddingSource source,
        IReadOnlySet<ulong>? allowIds = null)
    {
        // Does not check Ready. Callers must gate searches on it.
        return Index.TrySearch(query, k, source, null, allowIds);
    }

    public long EstimateMemoryBytes() => Index.EstimateMemoryBytes();

    /// <summary>
    /// Once vectors are dropped, only the graph's bytes count as resident.
    /// </summary>
    public long EstimateResidentBytes()
    {
        return Index.VectorsResident
            ? EstimateMemoryBytes()
            : Index.EstimateGraphBytes();
    }

    public VectorDiskAnnConfigEntry ToConfigEntry(uint collectionId)
    {
        return new VectorDiskAnnConfigEntry(
            collectionId,
            Parameters.MaxDegree,
            Parameters.Alpha,
            Parameters.BeamWidth,
            PqParameters?.Subspaces ?? 0,
            PqParameters?.CodebookSize ?? 0,
            Ready);
    }
}
