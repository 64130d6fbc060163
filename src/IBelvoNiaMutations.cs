/*
 * Declares the write-side contract: registering and dropping collections, defining payload fields
 * and indexes, configuring the HNSW, IVF and DiskANN indexes, setting storage tier and memory,
 * upserting and deleting points, checkpointing, managing tenants and point expiry, and setting the
 * cost mode. Every member reports its outcome as a Result from Robotico.Result, and some carry a
 * value on success. Most members address a collection by its string name, and points by a
 * caller-supplied ulong id. IBelvoNiaWriteSession inherits all of these members and adds TryCommit
 * and buffered writes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lorrovex.Ann;
using BelvoNia.Model;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Explicit, named entry points for <b>single, already-sequenced</b> storage mutations and control-plane changes.
/// </summary>
public interface IBelvoNiaMutations
{
    /// <summary>
    /// On success the Result carries a uint. When modality is omitted the collection is registered
    /// as Dense; dimensions and metric have the same types that IVectorizerPort.TryVectorize
    /// receives.
    /// </summary>
    Result<uint> TryRegisterCollection(
        string name,
        uint dimensions,
        AnnMetric metric,
        VectorModality modality = VectorModality.Dense);

    Result TryDropCollection(string name);

    Result TryDefinePayloadField(string collectionName, string fieldName, PayloadFieldKind kind);

    Result TryCreatePayloadIndex(string collectionName, string fieldName);

    /// <summary>
    /// Passing null, which is the default, leaves the choice of HNSW parameters to the
    /// implementation.
    /// </summary>
    Result TryConfigureHnsw(string collectionName, AnnHnswParameters? parameters = null);

    /// <summary>
    /// IVF and DiskANN both accept an optional AnnPqParameters beside their own parameters, and
    /// each of these defaults to null.
    /// </summary>
    Result TryConfigureIvf(string collectionName, AnnIvfParameters? ivfParameters = null, AnnPqParameters? pqParameters = null);

    Result TryConfigureDiskAnn(string collectionName, AnnDiskAnnParameters? parameters = null, AnnPqParameters? pqParameters = null);

    /// <summary>
    /// The warmup policy is optional, so a tier can be set without naming one.
    /// </summary>
    Result TrySetCollectionTier(string collectionName, CollectionStorageTier tier, AnnWarmupPolicy? warmup = null);

    Result TrySetCollectionMemoryBudget(string collectionName, CollectionMemoryBudget budget);

    Result TryWarmCollection(string collectionName);

    Result TryEvictCollection(string collectionName);

    Result TryRelaxAnnIndex(string collectionName);

    Result TryRebuildAnnIndex(string collectionName);

    Result TryScheduleAnnRebuild(string collectionName);

    /// <summary>
    /// The dense array is required, while the payload and the sparse vector may each be omitted.
    /// </summary>
    Result TryUpsert(
        ulong pointId,
        string collectionName,
        float[] dense,
        PayloadDocument? payload = null,
        SparseVector? sparse = null);

    /// <summary>
    /// Text overload: it takes a string in place of the dense array and has no sparse argument.
    /// </summary>
    Result TryUpsertText(
        ulong pointId,
        string collectionName,
        string text,
        PayloadDocument? payload = null);

    /// <summary>
    /// All four batch variants take the same item list and optional options and return a
    /// VectorBulkUpsertResult; they differ only in parallelism and in being synchronous or
    /// asynchronous.
    /// </summary>
    Result<VectorBulkUpsertResult> TryUpsertBatch(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions? options = null);

    /// <summary>
    /// Bulk upsert with options-driven parallelism.
    /// </summary>
    Result<VectorBulkUpsertResult> TryUpsertBatchParallel(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions? options = null);

    /// <summary>
    /// Asynchronous form of TryUpsertBatch; the token is the only extra argument.
    /// </summary>
    Task<Result<VectorBulkUpsertResult>> TryUpsertBatchAsync(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronous form of TryUpsertBatchParallel, which also accepts cancellation.
    /// </summary>
    Task<Result<VectorBulkUpsertResult>> TryUpsertBatchParallelAsync(
        string collectionName,
        IReadOnlyList<VectorBulkUpsertItem> items,
        VectorBulkUpsertOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no collection name; the overload below limits the delete to a single collection.
    /// </summary>
    Result TryDelete(ulong pointId);

    /// <summary>Collection-scoped delete; this overload scopes to <paramref name="collectionName"/>.</summary>
    Result TryDelete(ulong pointId, string collectionName);

    /// <summary>Payload-driven bulk delete within a collection.</summary>
    Result<int> TryDeleteByFilter(string collectionName, PayloadFilter filter);

    /// <summary>
    /// Takes no arguments, so a checkpoint is not scoped to any single collection.
    /// </summary>
    Result TryCheckpoint();

    /// <summary>
    /// Budgets are optional at registration and can be set later with TrySetTenantBudgets; on
    /// success the Result carries a uint.
    /// </summary>
    Result<uint> TryRegisterTenant(string name, TenantBudgets? budgets = null);

    Result TrySetTenantBudgets(string tenantName, TenantBudgets budgets);

    /// <summary>
    /// Both sides are named by string rather than by the uint values returned at registration.
    /// </summary>
    Result TryBindCollectionTenant(string collectionName, string tenantName);

    /// <summary>Sets the expiry bound to a point.</summary>
    Result TrySetPointExpiry(ulong pointId, long expiresAtUnixMilliseconds);

    /// <summary>
    /// Collection-scoped form of the expiry setter, taking the same Unix-millisecond long.
    /// </summary>
    Result TrySetPointExpiry(ulong pointId, string collectionName, long expiresAtUnixMilliseconds);

    /// <summary>Delete every point whose expiry is at or before <paramref name="nowUnixMilliseconds" />; returns count.</summary>
    Result<int> TrySweepExpired(long? nowUnixMilliseconds = null);

    /// <summary>
    /// The mode set here is the one TryGetCostMode on the query interface reports.
    /// </summary>
    Result TrySetCostMode(VectorCostMode mode);

    /// <summary>
    /// Upsert with request-time vectorization through the supplied <paramref name="vectorizer"/>.
    /// </summary>
    Result TryUpsertVectorized(
        ulong pointId,
        string collectionName,
        string content,
        IVectorizerPort vectorizer,
        PayloadDocument? payload = null,
        SparseVector? sparse = null,
        long? expiresAtUnixMilliseconds = null);
}
