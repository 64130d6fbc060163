namespace BelvoNia;

/// <summary>
/// Outcome of <see cref="IBelvoNiaMutations.TryUpsertBatch"/> on an engine-backed
/// ingest queue. Rejections surface backpressure; collection errors abort the command.
/// </summary>
public sealed class VectorBulkUpsertResult
{
    /// <summary>
    /// Plain record of counts. The type does not require accepted plus rejected to equal the input
    /// size.
    /// </summary>
    public VectorBulkUpsertResult(int accepted, int rejectedBackpressure, int batchesApplied)
    {
        Accepted = accepted;
        RejectedBackpressure = rejectedBackpressure;
        BatchesApplied = batchesApplied;
    }

    public int Accepted { get; }
    public int RejectedBackpressure { get; }
    public int BatchesApplied { get; }
}
