/*
 * Sparse and hybrid search. Sparse search scores stored sparse documents with the configured
 * scorer, BM25 unless another is supplied, using the collection's document count and average
 * length. A text overload tokenizes the query first. Hybrid search runs a dense lane and a sparse
 * lane under one admission, fuses them and can rerank the result. The public calls hold the
 * collection read lock and record latency, and the async variants run them on the thread pool.
 */
using System.Collections.Immutable;
using BelvoNia.Model;
using BelvoNia.Format;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    public Result<ImmutableArray<VectorExactHit>> TrySearchSparse(
        string collectionName,
        SparseVector query,
        int k,
        PayloadFilter? filter = null,
        VectorBm25Parameters? bm25 = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var result = ReadCollection(collectionName, () => SearchSparseUnlocked(collectionName, query, k, filter, bm25));
        ObserveSearch(started, collectionName);
        return result;
    }

    public Result<ImmutableArray<VectorExactHit>> TrySearchSparse(
        string collectionName,
        string query,
        int k,
        PayloadFilter? filter = null,
        VectorBm25Parameters? bm25 = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(VectorErrors.Argument("Query must contain a token. Hint: pass non-whitespace text."));
        }

        var terms = SparseVector.TryFromText(query);
        if (!terms.IsSuccess(out SparseVector? vector, out IError? textError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(textError!);
        }

        // A query that yields no terms returns no hits without looking up the collection, so an
        // unknown name is not reported in that case.
        return vector!.IsEmpty
            ? Result.Success(ImmutableArray<VectorExactHit>.Empty)
            : TrySearchSparse(collectionName, vector, k, filter, bm25);
    }

    /// <summary>
    /// dense + sparse lane fusion; an optional <paramref name="rerank"/> port re-scores the fused hits.
    /// </summary>
    public Result<ImmutableArray<VectorExactHit>> TrySearchHybrid(
        string collectionName,
        float[] denseQuery,
        SparseVector sparseQuery,
        int k,
        PayloadFilter? filter = null,
        VectorHybridOptions? options = null,
        IRerankPort? rerank = null)
    {
        ArgumentNullException.ThrowIfNull(denseQuery);
        ArgumentNullException.ThrowIfNull(sparseQuery);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var result = ReadCollection(collectionName, () =>
            SearchHybridUnlocked(collectionName, denseQuery, sparseQuery, k, filter, options ?? VectorHybridOptions.Default, rerank));
        ObserveSearch(started, collectionName);
        return result;
    }

    /// <summary>
    /// Cancellation is honoured only before the search starts.
    /// </summary>
    public Task<Result<ImmutableArray<VectorExactHit>>> TrySearchSparseAsync(
        string collectionName,
        SparseVector query,
        int k,
        PayloadFilter? filter = null,
        VectorBm25Parameters? bm25 = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return TrySearchSparse(collectionName, query, k, filter, bm25);
        }, cancellationToken);

    public Task<Result<ImmutableArray<VectorExactHit>>> TrySearchHybridAsync(
        string collectionName,
        float[] denseQuery,
        SparseVector sparseQuery,
        int k,
        PayloadFilter? filter = null,
        VectorHybridOptions? options = null,
        IRerankPort? rerank = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return TrySearchHybrid(collectionName, denseQuery, sparseQuery, k, filter, options, rerank);
        }, cancellationToken);

    private Result<ImmutableArray<VectorExactHit>> SearchSparseUnlocked(
        string collectionName,
        SparseVector query,
        int k,
        PayloadFilter? filter,
        VectorBm25Parameters? bm25,
        bool admit = true)
    {
        // k is checked before the collection is resolved, so a bad k is reported first.
        if (k < 1)
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(VectorErrors.Argument("k must be ≥ 1. Hint: pass the desired neighbor count."));
        }

        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(nameError!);
        }

        if (admit)
        {
            // Once admission is held, the method calls itself with admit false, so the search body
            // runs inside exactly one admission. That second call resolves the collection again.
            return WithAdmission(entry!.CollectionId, () => SearchSparseUnlocked(collectionName, query, k, filter, bm25, admit: false));
        }

        HashSet<ulong>? allow = null;
        if (filter is not null)
        {
            var ids = _state.TryMatchFilterIds(entry!.CollectionId, filter);
            if (!ids.IsSuccess(out List<ulong>? idList, out IError? matchError))
            {
                return Result.Error<ImmutableArray<VectorExactHit>>(matchError!);
            }

            allow = idList!.ToHashSet();
        }

        // Document count and average length come from the whole collection, not the filtered
        // subset, so a filter does not change the BM25 statistics.
        var documents = _state.CollectSparseDocuments(entry!.CollectionId, allow, query);
        return MapSparseHits(_sparseScorer.TryScore(
            query,
            documents,
            k,
            bm25,
            _state.SparseDocumentCount(entry.CollectionId),
            _state.SparseAverageLength(entry.CollectionId)));
    }

    private Result<ImmutableArray<VectorExactHit>> SearchHybridUnlocked(
        string collectionName,
        float[] denseQuery,
        SparseVector sparseQuery,
        int k,
        PayloadFilter? filter,
        VectorHybridOptions options,
        IRerankPort? rerank)
    {
        if (k < 1)
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(VectorErrors.Argument("k must be ≥ 1. Hint: pass the desired neighbor count."));
        }

        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? nameError))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(nameError!);
        }

        return WithAdmission(entry!.CollectionId, () =>
        {
            // Each lane fetches max(k, CandidateLimit) hits before fusion trims the result to k.
            // Example: k 10 with CandidateLimit 100 asks both lanes for 100 hits.
            var lane = Math.Max(k, options.CandidateLimit);
            // Cost-optimized mode uses an exact pre-filtered dense scan, and otherwise
            // SearchAnnUnlocked runs. Both run with admit false because admission is already held.
            var denseRun = _costMode == VectorCostMode.CostOptimized
                ? SearchExactUnlocked(collectionName, denseQuery, lane, filter, VectorFilterStrategy.PreFilter, admit: false)
                : SearchAnnUnlocked(collectionName, denseQuery, lane, filter, admit: false);
            if (!denseRun.IsSuccess(out var denseHits, out IError? denseError))
            {
                return Result.Error<ImmutableArray<VectorExactHit>>(denseError!);
            }

            // The sparse lane uses the same filter as the dense lane and passes no BM25 override.
            var sparseRun = SearchSparseUnlocked(collectionName, sparseQuery, lane, filter, bm25: null, admit: false);
            if (!sparseRun.IsSuccess(out var sparseHits, out IError? sparseError))
            {
                return Result.Error<ImmutableArray<VectorExactHit>>(sparseError!);
            }

            // Sparse lane hits are converted to the sparse hit type that fusion takes for its
            // second lane.
            var sparseScored = ToSparseHits(sparseHits);
            var fused = VectorHybridFusion.Fuse(denseHits, sparseScored, options, k);
            if (rerank is not null)
            {
                // The reranker's result replaces the fused list, and its errors are returned
                // unchanged.
                return rerank.TryRerank(denseQuery, sparseQuery, fused, k);
            }

            return Result.Success(fused);
        });
    }

    /// <summary>
    /// Both conversions keep the input order and copy point id and score unchanged.
    /// </summary>
    private static ImmutableArray<VectorSparseHit> ToSparseHits(ImmutableArray<VectorExactHit> hits)
    {
        var builder = ImmutableArray.CreateBuilder<VectorSparseHit>(hits.Length);
        foreach (var hit in hits)
        {
            builder.Add(new VectorSparseHit(hit.PointId, hit.Score));
        }

        return builder.ToImmutable();
    }

    private static Result<ImmutableArray<VectorExactHit>> MapSparseHits(Result<ImmutableArray<VectorSparseHit>> scored)
    {
        // A scorer error is passed through as the search error.
        if (!scored.IsSuccess(out ImmutableArray<VectorSparseHit> hits, out IError? error))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(error!);
        }

        var builder = ImmutableArray.CreateBuilder<VectorExactHit>(hits.Length);
        foreach (var hit in hits)
        {
            builder.Add(new VectorExactHit(hit.PointId, hit.Score));
        }

        return Result.Success(builder.ToImmutable());
    }
}
