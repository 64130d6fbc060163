namespace BelvoNia;

/// <summary>
/// Batching and parallel apply knobs for bulk ingest. Defaults preserve the
/// historical sequential per-point apply loop when <see cref="MaxDegreeOfParallelism"/> = 1.
/// </summary>
public sealed class VectorBulkUpsertOptions
{
    /// <summary>
    /// Shared instance: batch size 1024, one partition, four in-flight batches, ANN relaxation on.
    /// </summary>
    public static VectorBulkUpsertOptions Default { get; } = new();

    /// <summary>Maximum items applied per batch (Weaviate object-batch-style bound).</summary>
    public int BatchSize { get; }

    /// <summary>
    /// Vertical partitions for parallel apply across disjoint <c>pointId</c> modulo buckets.
    /// <c>1</c> = exact legacy sequential apply order.
    /// </summary>
    public int MaxDegreeOfParallelism { get; }

    /// <summary>Backpressure bound on queued batches (Milvus realtime write pattern).</summary>
    public int MaxInFlightBatches { get; }

    /// <summary>
    /// When <see langword="true"/>, wide enqueue batches temporarily relax HNSW <c>ef</c> then
    /// restore for queries (ACORN-style navigation relaxation).
    /// </summary>
    public bool AutoRelaxAnn { get; }

    /// <summary>
    /// Values are stored as given with no range checks. Callers must pass positive counts.
    /// </summary>
    public VectorBulkUpsertOptions(
        int batchSize = 1024,
        int maxDegreeOfParallelism = 1,
        int maxInFlightBatches = 4,
        bool autoRelaxAnn = true)
    {
        BatchSize = batchSize;
        MaxDegreeOfParallelism = maxDegreeOfParallelism;
        MaxInFlightBatches = maxInFlightBatches;
        AutoRelaxAnn = autoRelaxAnn;
    }
}
