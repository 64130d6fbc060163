/*
 * Holds the single-collection search primitives that callers reach after taking locks. These are
 * exact search with pre- or post-filtering, ANN search that honours residency and cost mode, and
 * the step that flips a collection's ANN ready flag through the WAL. Exact search scores
 * candidates from the live state with AnnExactKnn. ANN search is delegated to the query router,
 * which was built with SearchPreFilter. The admit flag lets callers that already hold admission
 * skip a second one.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Model;
using BelvoNia.Format;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    /// <summary>
    /// With admit false, the caller must already hold admission for this collection, as hybrid
    /// search does.
    /// </summary>
    private Result<ImmutableArray<VectorExactHit>> SearchExactUnlocked(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter,
        VectorFilterStrategy strategy,
        bool admit = true)
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(nameError!);
        }

        if (admit)
        {
            return WithAdmission(entry!.CollectionId, () => strategy == VectorFilterStrategy.PostFilter
                ? SearchPostFilter(entry, query, k, filter)
                : SearchPreFilter(entry, query, k, filter));
        }

        return strategy == VectorFilterStrategy.PostFilter
            ? SearchPostFilter(entry!, query, k, filter)
            : SearchPreFilter(entry!, query, k, filter);
    }

    private Result<ImmutableArray<VectorExactHit>> SearchPreFilter(VectorCatalogEntry entry, float[] query, int k, PayloadFilter? filter)
    {
        // The filter becomes an allow-list of point ids first, so only matching points are scored.
        var candidates = _state.TryResolveFilterCandidates(entry.CollectionId, filter);
        if (!candidates.IsSuccess(out HashSet<ulong>? allow, out IError? filterError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(filterError!);
        }

        IReadOnlyList<AnnExactCandidate> postings = _state.CollectCandidates(entry.CollectionId, allow);
        return RunExactKnn(query, postings, (AnnMetric)entry.Metric, k);
    }

    private Result<ImmutableArray<VectorExactHit>> SearchPostFilter(VectorCatalogEntry entry, float[] query, int k, PayloadFilter? filter)
    {
        IReadOnlyList<AnnExactCandidate> postings = _state.CollectCandidates(entry.CollectionId);
        // Every point is scored, because k is raised to the candidate count to get the full
        // ranking for filtering. Example: k = 5 over 1,000 points scores all 1,000, then keeps the
        // first five in score order that pass the filter.
        var knn = RunExactKnn(query, postings, (AnnMetric)entry.Metric, Math.Max(k, postings.Count));
        if (!knn.IsSuccess(out ImmutableArray<VectorExactHit> hits, out IError? knnError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(knnError!);
        }

        if (filter is null)
        {
            return Result.Success(hits.Take(k).ToImmutableArray());
        }

        var schema = _state.GetSchema(entry.CollectionId);
        var builder = ImmutableArray.CreateBuilder<VectorExactHit>(k);
        foreach (var hit in hits)
        {
            // Each payload is checked against the collection schema; a match error aborts the
            // whole search.
            var matched = PayloadFilterEvaluator.TryMatch(filter, _state.GetPayload(entry.CollectionId, hit.PointId), schema);
            if (!matched.IsSuccess(out var pass, out IError? matchError))
            {
                return Result.Error<ImmutableArray<VectorExactHit>>(matchError!);
            }

            if (!pass)
            {
                continue;
            }

            builder.Add(hit);
            if (builder.Count >= k)
            {
                break;
            }
        }

        // Fewer than k hits come back when too few points pass the filter.
        return Result.Success(builder.ToImmutable());
    }

    private Result SetAnnReadyUnlocked(string collectionName, bool ready)
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError))
        {
            return Result.Error(nameError!);
        }

        // A collection with no ANN configured cannot be marked ready or not ready.
        if (!_state.HasAnnConfigured(entry!.CollectionId))
        {
            return Result.Error(VectorErrors.IndexNotReady(
                $"No ANN configured for '{collectionName}'. Hint: TryConfigureHnsw or TryConfigureIvf."));
        }

        // Setting the flag to its current value writes no frame.
        if (_state.AnnReadyAlready(entry.CollectionId, ready))
        {
            return Result.Success();
        }

        var payload = VectorWalCodec.EncodeSetAnnReady(entry.CollectionId, ready);
        return AppendThenApply(VectorWalOp.SetAnnReady, payload);
    }

    private Result<ImmutableArray<VectorExactHit>> SearchAnnUnlocked(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter,
        bool admit = true)
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(nameError!);
        }

        if (admit)
        {
            return WithAdmission(entry!.CollectionId, () => SearchAnnAfterAdmit(collectionName, entry, query, k, filter));
        }

        return SearchAnnAfterAdmit(collectionName, entry!, query, k, filter);
    }

    private Result<ImmutableArray<VectorExactHit>> SearchAnnAfterAdmit(
        string collectionName,
        VectorCatalogEntry entry,
        float[] query,
        int k,
        PayloadFilter? filter)
    {
        // Residency is ensured before the cost-mode check, so even a cost-optimized search can
        // load the ANN index.
        var ensureResident = _state.TryEnsureAnnResidentForSearch(entry.CollectionId);
        if (ensureResident.IsError(out IError? residentError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(residentError!);
        }

        // In cost-optimized mode, a configured ANN index is bypassed in favour of an exact
        // pre-filtered scan.
        if (_costMode == VectorCostMode.CostOptimized)
        {
            return SearchPreFilter(entry, query, k, filter);
        }

        if (filter is not null)
        {
            return SearchFilteredAnnUnlocked(collectionName, entry, query, k, filter);
        }

        return SearchConfiguredAnnUnlocked(collectionName, entry, query, k);
    }

    private Result<ImmutableArray<VectorExactHit>> SearchConfiguredAnnUnlocked(string collectionName, VectorCatalogEntry entry, float[] query, int k)
    {
        return AnnRouter.SearchConfigured(collectionName, entry, query, k);
    }

    private Result<ImmutableArray<VectorExactHit>> SearchFilteredAnnUnlocked(
        string collectionName,
        VectorCatalogEntry entry,
        float[] query,
        int k,
        PayloadFilter filter)
    {
        return AnnRouter.SearchFiltered(collectionName, entry, query, k, filter);
    }

    private static Result<ImmutableArray<VectorExactHit>> RunExactKnn(
        float[] query,
        IReadOnlyList<AnnExactCandidate> candidates,
        AnnMetric metric,
        int k)
    {
        var scored = AnnExactKnn.TrySearch(query, candidates, metric, k);
        return VectorAnnQueryRouter.MapHits(scored);
    }
}
