/*
 * Merges a dense and a sparse ranked hit list into one top-k list. Any Fusion value other than
 * Weighted uses reciprocal rank fusion, where only a hit's position counts. Weighted fusion scales
 * each list by its highest score and adds the weighted results. Both paths sum contributions per
 * point id, then share the same ordering and cut.
 */
using System.Collections.Immutable;
using BelvoNia.Model;

namespace BelvoNia;

internal static class VectorHybridFusion
{
    internal static ImmutableArray<VectorExactHit> Fuse(
        ImmutableArray<VectorExactHit> dense,
        ImmutableArray<VectorSparseHit> sparse,
        VectorHybridOptions options,
        int k)
    {
        return options.Fusion == VectorFusionKind.Weighted
            ? FuseWeighted(dense, sparse, options, k)
            : FuseRrf(dense, sparse, options.RrfK, k);
    }

    private static ImmutableArray<VectorExactHit> FuseRrf(
        ImmutableArray<VectorExactHit> dense,
        ImmutableArray<VectorSparseHit> sparse,
        int rrfK,
        int k)
    {
        // Clamped to 1 so every denominator stays positive.
        var k0 = Math.Max(1, rrfK);
        var scores = new Dictionary<ulong, float>();

        for (var i = 0; i < dense.Length; i++)
        {
            var id = dense[i].PointId;
            // Rank i adds 1/(k0+i+1). Example: with RrfK 60, a point at dense rank 0 and sparse
            // rank 2 scores 1/61 + 1/63, about 0.0323.
            scores[id] = scores.GetValueOrDefault(id) + 1f / (k0 + i + 1);
        }

        for (var i = 0; i < sparse.Length; i++)
        {
            var id = sparse[i].PointId;
            scores[id] = scores.GetValueOrDefault(id) + 1f / (k0 + i + 1);
        }

        return SelectTop(scores, k);
    }

    private static ImmutableArray<VectorExactHit> FuseWeighted(
        ImmutableArray<VectorExactHit> dense,
        ImmutableArray<VectorSparseHit> sparse,
        VectorHybridOptions options,
        int k)
    {
        var maxDense = MaxDense(dense);
        var maxSparse = MaxSparse(sparse);
        var scores = new Dictionary<ulong, float>();

        foreach (var hit in dense)
        {
            // Example: dense scores 0.8 and 0.4 normalize to 1 and 0.5 before DenseWeight is
            // applied.
            var normalized = maxDense > 0f ? hit.Score / maxDense : 0f;
            scores[hit.PointId] = scores.GetValueOrDefault(hit.PointId) + options.DenseWeight * normalized;
        }

        foreach (var hit in sparse)
        {
            var normalized = maxSparse > 0f ? hit.Score / maxSparse : 0f;
            scores[hit.PointId] = scores.GetValueOrDefault(hit.PointId) + options.SparseWeight * normalized;
        }

        return SelectTop(scores, k);
    }

    private static float MaxDense(ImmutableArray<VectorExactHit> hits)
    {
        // The maximum starts at 0, so a list with no positive score returns 0 and every hit in it
        // contributes 0.
        var max = 0f;
        foreach (var hit in hits)
        {
            max = Math.Max(max, hit.Score);
        }

        return max;
    }

    private static float MaxSparse(ImmutableArray<VectorSparseHit> hits)
    {
        var max = 0f;
        foreach (var hit in hits)
        {
            max = Math.Max(max, hit.Score);
        }

        return max;
    }

    /// <summary>
    /// Sorts by descending score, then by ascending id so ties are deterministic, and returns at
    /// most k hits.
    /// </summary>
    private static ImmutableArray<VectorExactHit> SelectTop(Dictionary<ulong, float> scores, int k)
    {
        var ordered = scores.ToList();
        ordered.Sort((a, b) =>
        {
            var cmp = b.Value.CompareTo(a.Value);
            return cmp != 0 ? cmp : a.Key.CompareTo(b.Key);
        });

        var take = Math.Min(k, ordered.Count);
        var builder = ImmutableArray.CreateBuilder<VectorExactHit>(take);
        for (var i = 0; i < take; i++)
        {
            builder.Add(new VectorExactHit(ordered[i].Key, ordered[i].Value));
        }

        return builder.ToImmutable();
    }
}
