/*
 * Helpers for threshold searches. An ANN attempt over-fetches from a ready HNSW graph and keeps
 * the hits inside the radius. An exact scan scores every candidate. A metric-specific test decides
 * what lies within the radius, and a stable descending sort orders the results.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    private bool TrySearchRadiusAnn(
        VectorCatalogEntry entry,
        float[] query,
        float radius,
        PayloadFilter? filter,
        int? maxResults,
        out Result<ImmutableArray<VectorExactHit>> hits)
    {
        hits = default!;
        // The ANN path is used only without a filter, with a positive maxResults and with a ready
        // HNSW host. Otherwise it returns false, which sends the caller to the exact scan.
        if (filter is not null || maxResults is not > 0 ||
            !_state.TryGetAnnHost(entry.CollectionId, out VectorCollectionAnnHost? host) ||
            host is null || !host.Ready)
        {
            return false;
        }

        // At least 16 neighbours are fetched. Example: maxResults 5 asks the graph for 16 and
        // keeps up to 5 within the radius.
        var overshoot = Math.Max(maxResults.Value, 16);
        var knn = VectorAnnQueryRouter.MapHits(
            host.Index.TrySearch(query, overshoot, host.Parameters.EfSearch));
        // A failed graph search also returns false, so the exact scan runs instead of reporting
        // the error.
        if (!knn.IsSuccess(out ImmutableArray<VectorExactHit> candidates, out _))
        {
            return false;
        }

        var collected = ImmutableArray.CreateBuilder<VectorExactHit>();
        foreach (var hit in candidates)
        {
            if (WithinRadius((AnnMetric)entry.Metric, hit.Score, radius))
            {
                collected.Add(hit);
                if (collected.Count >= maxResults.Value)
                {
                    break;
                }
            }
        }

        hits = Result.Success(SortHitsDesc(collected));
        return true;
    }

    private Result<ImmutableArray<VectorExactHit>> SearchRadiusExact(
        VectorCatalogEntry entry,
        float[] query,
        float radius,
        PayloadFilter? filter,
        int? maxResults)
    {
        var candidates = _state.TryResolveFilterCandidates(entry.CollectionId, filter);
        if (!candidates.IsSuccess(out HashSet<ulong>? allow, out IError? filterError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(filterError!);
        }

        var postings = _state.CollectCandidates(entry.CollectionId, allow);
        // No maxResults means no cap.
        var cap = maxResults ?? int.MaxValue;
        var builder = ImmutableArray.CreateBuilder<VectorExactHit>();
        var metric = (AnnMetric)entry.Metric;
        foreach (var candidate in postings)
        {
            var score = AnnDistance.TryScore(metric, query, candidate.Dense);
            if (!score.IsSuccess(out float s, out IError? scoreError))
            {
                return Result.Error<ImmutableArray<VectorExactHit>>(scoreError!);
            }

            if (!WithinRadius(metric, s, radius))
            {
                continue;
            }

            builder.Add(new VectorExactHit(candidate.Id, s));
        }

        // The cap keeps the best hits, so it is applied after sorting.
        return Result.Success(SortHitsDesc(builder).Take(cap).ToImmutableArray());
    }

    private static bool WithinRadius(AnnMetric metric, float score, float radius)
    {
        // Cosine scores are treated as similarities, so 1 - score is the distance. L2 scores are
        // treated as negated distances, so -score is the distance. Example: cosine score 0.9 with
        // radius 0.15 passes, since 0.1 <= 0.15. Any other metric never passes.
        return metric switch
        {
            AnnMetric.Cosine => 1f - score <= radius,
            AnnMetric.L2 => -score <= radius,
            _ => false,
        };
    }

    private static ImmutableArray<VectorExactHit> SortHitsDesc(ImmutableArray<VectorExactHit>.Builder builder)
    {
        var hits = builder.ToArray();
        // Ties on score are broken by ascending point id, so results are stable.
        Array.Sort(hits, (a, b) =>
        {
            var scoreCmp = b.Score.CompareTo(a.Score);
            return scoreCmp != 0 ? scoreCmp : a.PointId.CompareTo(b.PointId);
        });

        return ImmutableArray.Create(hits);
    }
}
