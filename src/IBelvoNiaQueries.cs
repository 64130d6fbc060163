/*
 * Declares the read-only contract: listing collections, looking up points, and searching by exact
 * kNN, ANN routing, sparse BM25, hybrid, radius, minimum score and across collections. It also
 * exposes latency quantiles, memory estimates, HNSW statistics, index job state, tenant usage,
 * storage tier, cost mode, and a pinned read snapshot. Most searches return VectorExactHit arrays.
 * Batch searches return one inner array per query, and many searches have Task-returning forms
 * that accept a CancellationToken. An optional PayloadFilter is accepted by the single-collection
 * searches and the cross-collection search, but not by the lookups.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Lorrovex.Ann;
using BelvoNia.Model;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Explicit read-only entry points.
/// </summary>
public interface IBelvoNiaQueries
{
    /// <summary>
    /// The list holds one VectorCollectionView per collection, wrapped in a Result.
    /// </summary>
    Result<IReadOnlyList<VectorCollectionView>> TryListCollections();

    /// <summary>
    /// The point comes back through the out parameter, and the returned Result tells whether it
    /// holds a real value. The overload below adds a collection name.
    /// </summary>
    Result TryGet(ulong pointId, out VectorPointView point);

    /// <summary>Collection-scoped lookup.</summary>
    Result TryGet(ulong pointId, string collectionName, out VectorPointView point);

    /// <summary>
    /// Filter is optional; strategy defaults to PreFilter, the zero value of VectorFilterStrategy.
    /// </summary>
    Result<ImmutableArray<VectorExactHit>> TrySearchExact(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter = null,
        VectorFilterStrategy strategy = VectorFilterStrategy.PreFilter);

    /// <summary>
    /// Multi-query exact kNN over a collection.
    /// </summary>
    Result<ImmutableArray<ImmutableArray<VectorExactHit>>> TrySearchExactBatch(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null,
        VectorFilterStrategy strategy = VectorFilterStrategy.PreFilter);

    /// <summary>
    /// Multi-vector query routing.
    /// </summary>
    Result<ImmutableArray<ImmutableArray<VectorExactHit>>> TrySearchBatch(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null);

    /// <summary>
    /// Asynchronous form of TrySearchExactBatch with the same defaults, plus a token.
    /// </summary>
    Task<Result<ImmutableArray<ImmutableArray<VectorExactHit>>>> TrySearchExactBatchAsync(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null,
        VectorFilterStrategy strategy = VectorFilterStrategy.PreFilter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronous form of TrySearchBatch; it takes no filter strategy, and neither does the
    /// synchronous form.
    /// </summary>
    Task<Result<ImmutableArray<ImmutableArray<VectorExactHit>>>> TrySearchBatchAsync(
        string collectionName,
        IReadOnlyList<float[]> queries,
        int k,
        PayloadFilter? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronous form of TrySearch, also taking no filter strategy.
    /// </summary>
    Task<Result<ImmutableArray<VectorExactHit>>> TrySearchAsync(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// All three quantiles are returned in milliseconds as named tuple fields; the overloads below
    /// narrow the scope to one collection or one tenant.
    /// </summary>
    Result<(double p50Ms, double p95Ms, double p99Ms)> TryGetSearchLatencyQuantiles();

    /// <summary>
    /// Per-collection quantiles, in the same tuple shape as the unscoped overload.
    /// </summary>
    Result<(double p50Ms, double p95Ms, double p99Ms)> TryGetSearchLatencyQuantiles(string collectionName);

    /// <summary>
    /// Tenant-scoped quantiles, with a separate method name because its single string argument is a
    /// tenant, not a collection.
    /// </summary>
    Result<(double p50Ms, double p95Ms, double p99Ms)> TryGetTenantSearchLatencyQuantiles(string tenantName);

    /// <summary>
    /// Unlike TrySearchExact, this takes no strategy argument.
    /// </summary>
    Result<ImmutableArray<VectorExactHit>> TrySearch(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter = null);

    /// <summary>
    /// The estimate is returned as a long byte count for one collection;
    /// TryEstimateTotalResidentAnnBytes gives a total with no collection argument.
    /// </summary>
    Result<long> TryEstimateAnnMemoryBytes(string collectionName);

    /// <summary>
    /// On success the Result carries an AnnHnswGraphStats value for the named collection.
    /// </summary>
    Result<AnnHnswGraphStats> TryDescribeHnsw(string collectionName);

    /// <summary>
    /// The snapshot it returns belongs to the collection's index build job, whose states
    /// VectorIndexJobState lists.
    /// </summary>
    Result<VectorIndexJobSnapshot> TryGetIndexJob(string collectionName);

    /// <summary>
    /// BM25 parameters are optional; the overload below accepts raw text in place of a
    /// SparseVector.
    /// </summary>
    Result<ImmutableArray<VectorExactHit>> TrySearchSparse(
        string collectionName,
        SparseVector query,
        int k,
        PayloadFilter? filter = null,
        VectorBm25Parameters? bm25 = null);

    /// <summary>
    /// Tokenizes raw text and scores it as a sparse query.
    /// </summary>
    Result<ImmutableArray<VectorExactHit>> TrySearchSparse(
        string collectionName,
        string query,
        int k,
        PayloadFilter? filter = null,
        VectorBm25Parameters? bm25 = null);

    /// <summary>
    /// The dense and sparse queries are both required. Options and rerank are optional, and
    /// IRerankPort.TryRerank receives the same dense query, sparse query and k alongside the
    /// candidate pool.
    /// </summary>
    Result<ImmutableArray<VectorExactHit>> TrySearchHybrid(
        string collectionName,
        float[] denseQuery,
        SparseVector sparseQuery,
        int k,
        PayloadFilter? filter = null,
        VectorHybridOptions? options = null,
        IRerankPort? rerank = null);

    /// <summary>
    /// Asynchronous form of the SparseVector sparse search, taking the same optional filter and
    /// BM25 parameters.
    /// </summary>
    Task<Result<ImmutableArray<VectorExactHit>>> TrySearchSparseAsync(
        string collectionName,
        SparseVector query,
        int k,
        PayloadFilter? filter = null,
        VectorBm25Parameters? bm25 = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronous form of TrySearchHybrid with the same optional options and reranker, plus a
    /// token.
    /// </summary>
    Task<Result<ImmutableArray<VectorExactHit>>> TrySearchHybridAsync(
        string collectionName,
        float[] denseQuery,
        SparseVector sparseQuery,
        int k,
        PayloadFilter? filter = null,
        VectorHybridOptions? options = null,
        IRerankPort? rerank = null,
        CancellationToken cancellationToken = default);

    /// <summary>Per-tenant resource consumption.</summary>
    Result<TenantUsageSnapshot> TryGetTenantUsage(string tenantName);

    /// <summary>
    /// Returns a TenantUsageSnapshot for each tenant, in the same shape as the single-tenant lookup
    /// above.
    /// </summary>
    Result<IReadOnlyList<TenantUsageSnapshot>> TryListTenantUsage();

    /// <summary>
    /// Reads back the tier that TrySetCollectionTier on the mutation interface sets.
    /// </summary>
    Result<CollectionStorageTier> TryGetCollectionTier(string collectionName);

    /// <summary>
    /// Takes no collection name and returns a single long byte count.
    /// </summary>
    Result<long> TryEstimateTotalResidentAnnBytes();

    /// <summary>Radius search: exact hits whose distance is at or below <paramref name="radius"/>.</summary>
    Result<ImmutableArray<VectorExactHit>> TrySearchRadius(
        string collectionName,
        float[] query,
        float radius,
        PayloadFilter? filter = null,
        int? maxResults = null);

    /// <summary>Quality search: exact hits whose score passes the metric-aware threshold.</summary>
    Result<ImmutableArray<VectorExactHit>> TrySearchByMinScore(
        string collectionName,
        float[] query,
        float minScore,
        PayloadFilter? filter = null,
        int? maxResults = null);

    /// <summary>Cross-collection search with per-collection attribution.</summary>
    Result<ImmutableArray<VectorCrossCollectionHit>> TrySearchCrossCollection(
        IReadOnlyList<string> collectionNames,
        float[] query,
        int k,
        PayloadFilter? filter = null,
        string? tenantName = null);

    /// <summary>Reports the explicit cost mode.</summary>
    Result<VectorCostMode> TryGetCostMode();

    /// <summary>
    /// Pins a consistent point-in-time read snapshot for the caller.
    /// </summary>
    Result<IBelvoNiaExactSnapshot> TryPinReadSnapshot();
}
