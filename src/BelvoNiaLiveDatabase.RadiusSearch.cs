/*
 * Public threshold searches: TrySearchRadius keeps points within a distance, and
 * TrySearchByMinScore keeps points at or above a raw score. Both validate the threshold, run under
 * the collection read lock with admission, and record latency whether or not the search succeeds.
 * Radius search tries the HNSW graph first and falls back to an exact scan. Min-score search
 * always scans exactly.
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
    /// <summary>
    /// returns points whose dense distance to <paramref name="query"/> is at most
    /// <paramref name="radius"/>. Cosine / L2 only; InnerProduct is rejected.
    /// HNSW path re-sorts overshoot then trims to radius.
    /// </summary>
    public Result<ImmutableArray<VectorExactHit>> TrySearchRadius(
        string collectionName,
        float[] query,
        float radius,
        PayloadFilter? filter = null,
        int? maxResults = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        // NaN, infinite and negative radii are refused. Zero is allowed and keeps only points at
        // distance zero or less.
        if (radius < 0f || float.IsNaN(radius) || float.IsInfinity(radius))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(VectorErrors.Argument(
                "Radius must be a finite non-negative distance. Hint: use L2 metres/units or Cosine (1-sim)."));
        }

        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        // The read lock is taken on the named collection, and latency is recorded under that name
        // even for an unknown collection.
        var result = ReadCollection(collectionName, () => SearchRadiusUnlocked(collectionName, query, radius, filter, maxResults));
        ObserveSearch(started, collectionName);
        return result;
    }

    /// <summary>
    /// higher-is-better ann score threshold: keeps scores ≥ <paramref name="minScore"/>.
    /// </summary>
    public Result<ImmutableArray<VectorExactHit>> TrySearchByMinScore(
        string collectionName,
        float[] query,
        float minScore,
        PayloadFilter? filter = null,
        int? maxResults = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Any finite value is allowed, including a negative one.
        if (float.IsNaN(minScore) || float.IsInfinity(minScore))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(VectorErrors.Argument("minScore must be a finite Ann score (higher is better)."));
        }

        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var result = ReadCollection(collectionName, () => SearchMinScoreUnlocked(collectionName, query, minScore, filter, maxResults));
        ObserveSearch(started, collectionName);
        return result;
    }

    private Result<ImmutableArray<VectorExactHit>> SearchRadiusUnlocked(
        string collectionName,
        float[] query,
        float radius,
        PayloadFilter? filter,
        int? maxResults)
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(nameError!);
        }

        // The radius test has no distance form for inner-product scores, so radius search is
        // refused for that metric.
        if (entry!.Metric == (byte)AnnMetric.InnerProduct)
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(VectorErrors.Argument(
                "Radius search is undefined for InnerProduct. Hint: use TrySearchByMinScore."));
        }

        return WithAdmission(entry.CollectionId, () =>
        {
            // The ANN attempt and the exact fallback run inside the same admission.
            if (TrySearchRadiusAnn(entry, query, radius, filter, maxResults, out var annHits))
            {
                return annHits;
            }

            return SearchRadiusExact(entry, query, radius, filter, maxResults);
        });
    }

    /// <summary>
    /// Scans linearly, sorts the hits, then keeps the best maxResults.
    /// </summary>
    private Result<ImmutableArray<VectorExactHit>> SearchMinScoreUnlocked(
        string collectionName,
        float[] query,
        float minScore,
        PayloadFilter? filter,
        int? maxResults)
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(nameError!);
        }

        return WithAdmission(entry!.CollectionId, () =>
        {
            var candidates = _state.TryResolveFilterCandidates(entry.CollectionId, filter);
            if (!candidates.IsSuccess(out HashSet<ulong>? allow, out IError? filterError))
            {
                return Result.Error<ImmutableArray<VectorExactHit>>(filterError!);
            }

            // Candidates come from the filter's allow-list, and every one is scored even when
            // maxResults is small.
            var postings = _state.CollectCandidates(entry.CollectionId, allow);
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

                // Scores below minScore are dropped; equal scores are kept.
                if (s < minScore)
                {
                    continue;
                }

                builder.Add(new VectorExactHit(candidate.Id, s));
            }

            // Example: maxResults 3 with eight passing points sorts all eight and returns the top
            // three; maxResults 0 returns nothing.
            return Result.Success(SortHitsDesc(builder).Take(cap).ToImmutableArray());
        });
    }
}
