/*
 * Wraps one collection's IVF index, plus a product quantizer that is trained after the coarse
 * build when PQ parameters are set. A Ready flag gates maintenance: while it is false, upserts and
 * deletes are no-ops, and a failed insert or PQ encode clears it instead of returning an error. In
 * residual mode the quantizer trains on and encodes each vector minus its assigned centroid, and
 * searches pass the same residual flag to the index. The memory estimate adds the quantizer's
 * bytes to the index's.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using Robotico.Result;
using Result = Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// Coarse-to-fine serving role over a predicate-visited window:
/// trained coarse centroids (IVF) with optional PQ codes on those posting slots. Coarse probe
/// re-ranks candidates with exact distance; optional PQ refines or overfetches the coarse leg.
/// </summary>
internal sealed class VectorCollectionIvfHost(
    AnnMetric metric,
    AnnIvfParameters ivfParameters,
    AnnPqParameters? pqParameters,
    bool ready)
{
    public AnnMetric Metric { get; } = metric;
    public AnnIvfParameters IvfParameters { get; } = ivfParameters;
    public AnnPqParameters? PqParameters { get; } = pqParameters;
    /// <summary>
    /// The index is built from the constructor arguments, while the quantizer stays null until a
    /// rebuild or Install sets it.
    /// </summary>
    public AnnIvfIndex Index { get; private set; } = new(metric, ivfParameters);
    public AnnProductQuantizer? Quantizer { get; private set; }
    public bool Ready { get; set; } = ready;

    /// <summary>Snapshot generation address-mapped behind this host (0 when embeddings are heap-bound).</summary>
    public nint MappedGeneration { get; set; }

    public Result.Result Rebuild(IReadOnlyList<AnnExactCandidate> postings)
    {
        return RebuildWithProgress(postings, progress: null);
    }

    public Result.Result RebuildWithProgress(
        IReadOnlyList<AnnExactCandidate> postings,
        Action<long, long>? progress)
    {
        // Progress is reported in three steps; with 10 postings that is 0/10, 5/10 after the
        // coarse build, then 10/10, and with one posting the middle step is Math.Max(1, 0) = 1,
        // giving 1/1.
        progress?.Invoke(0, postings.Count);
        // Cleared first so a failed build or training leaves no quantizer from the previous build;
        // Ready is left unchanged on either failure.
        Quantizer = null;
        var build = Index.TryBuild(postings);
        if (build.IsError(out var error))
        {
            return Result.Result.Error(error);
        }

        progress?.Invoke(Math.Max(1, postings.Count / 2), postings.Count);

        if (PqParameters is not null)
        {
            var quantized = BuildQuantizer(postings);
            if (quantized.IsError(out var quantError))
            {
                return Result.Result.Error(quantError);
            }
        }

        Ready = true;
        progress?.Invoke(postings.Count, postings.Count);
        return Result.Result.Success();
    }

    public void Install(AnnIvfIndex index, AnnProductQuantizer? quantizer, bool ready)
    {
        Index = index;
        Quantizer = quantizer;
        Ready = ready;
    }

    public void MarkStaleOnMutation() => Ready = false;

    public Result.Result MaintainUpsert(AnnExactCandidate posting)
    {
        if (!Ready)
        {
            return Result.Result.Success();
        }

        // A failed insert is not surfaced: callers get success and the host stays not-ready until
        // a rebuild or Install.
        var insert = Index.TryInsert(posting);
        if (insert.IsError(out _))
        {
            // Insert failed: degrade to not-ready.
            MarkStaleOnMutation();
            return Result.Result.Success();
        }

        // Codes are written only after a successful insert, because the posting slot lookup needs
        // the point to be present in the index.
        EncodePqIfPresent(posting);
        return Result.Result.Success();
    }

    public void MaintainDelete(ulong pointId)
    {
        if (!Ready)
        {
            return;
        }

        // Graph-less removal, no stale window.
        Index.TryRemove(pointId);
    }

    private void EncodePqIfPresent(AnnExactCandidate posting)
    {
        // Nothing is encoded without a quantizer or when the id has no posting slot in the index.
        if (Quantizer is null || !Index.TryGetPostingIndex(posting.Id, out var postingIndex))
        {
            return;
        }

        var dense = posting.DenseSpan;
        // A failed encode leaves the slot without codes, so the host goes stale as on a failed
        // insert.
        if (PqParameters?.Residual != true)
        {
            // This branch encodes the raw vector; it is also taken when PqParameters is null,
            // which can happen when Install supplied the quantizer.
            if (Quantizer.TryEncodeAt(postingIndex, dense).IsError(out _))
            {
                MarkStaleOnMutation();
            }

            return;
        }

        if (Quantizer.TryEncodeAt(postingIndex, ResidualAgainstAssigned(postingIndex, dense)).IsError(out _))
        {
            MarkStaleOnMutation();
        }
    }

    private float[] ResidualAgainstAssigned(int postingIndex, ReadOnlySpan<float> dense)
    {
        var residual = new float[dense.Length];
        // With no centroid or a length mismatch the raw vector is copied unchanged; otherwise
        // dense [3, 5] with centroid [1, 2] gives [2, 3].
        if (!Index.TryGetCentroid(postingIndex, out var centroid) || centroid.Length != dense.Length)
        {
            dense.CopyTo(residual);
            return residual;
        }

        for (var i = 0; i < dense.Length; i++)
        {
            residual[i] = dense[i] - centroid[i];
        }

        return residual;
    }

    public Result.Result<ImmutableArray<AnnExactHit>> TrySearch(
        ReadOnlySpan<float> query,
        int k,
        IReadOnlySet<ulong>? allowIds = null)
    {
        // Null PqParameters means non-residual search; a null Quantizer is passed through to the
        // index as well.
        var residual = PqParameters?.Residual ?? false;
        return Index.TrySearch(query, k, Quantizer, residual, allowIds);
    }

    public long EstimateMemoryBytes()
    {
        var bytes = Index.EstimateMemoryBytes();
        if (Quantizer is not null)
        {
            bytes += Quantizer.EstimateMemoryBytes();
        }

        return bytes;
    }

    public VectorIvfConfigEntry ToConfigEntry(uint collectionId)
    {
        var pq = PqParameters;
        return new VectorIvfConfigEntry(
            collectionId,
            IvfParameters.Nlist,
            IvfParameters.Nprobe,
            pq?.Subspaces ?? 0,
            pq?.CodebookSize ?? 0,
            pq?.Residual ?? false,
            Ready);
    }

    private Result.Result BuildQuantizer(IReadOnlyList<AnnExactCandidate> postings)
    {
        // Reached only from RebuildWithProgress after its null check, so the suppression holds.
        var pq = PqParameters!;
        var quantizer = new AnnProductQuantizer(Metric, pq);
        IReadOnlyList<AnnExactCandidate> source = postings;
        if (pq.Residual)
        {
            // Residual postings come from the coarse index just built, so they reflect the new
            // centroids.
            var residuals = Index.TryBuildResidualPostings();
            if (!residuals.IsSuccess(out var residualPostings, out var resError))
            {
                return Result.Result.Error(resError);
            }

            source = residualPostings;
        }

        var train = quantizer.TryBuild(source);
        if (train.IsError(out var error))
        {
            return Result.Result.Error(error);
        }

        // The new quantizer is assigned only after training succeeds, so a failed training leaves
        // Quantizer null.
        Quantizer = quantizer;
        return Result.Result.Success();
    }
}
