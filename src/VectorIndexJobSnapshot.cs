/*
 * Immutable copy of one collection's index job, built from a tracked job or as an idle
 * placeholder. Percent is computed on each read: 250 of 1000 gives 25, Completed above Total is
 * capped at 100, and a Total of 0 gives 0 without dividing.
 */
namespace BelvoNia;

/// <summary>
/// Point-in-time index job status for progress UIs and HTTP polls.
/// </summary>
public sealed class VectorIndexJobSnapshot
{
    public VectorIndexJobSnapshot(
        string collectionName,
        uint collectionId,
        VectorIndexJobState state,
        long completed,
        long total,
        double? etaSeconds,
        bool backpressureActive,
        int inFlightBatches,
        DateTimeOffset updatedUtc)
    {
        CollectionName = collectionName;
        CollectionId = collectionId;
        State = state;
        Completed = completed;
        Total = total;
        EtaSeconds = etaSeconds;
        BackpressureActive = backpressureActive;
        InFlightBatches = inFlightBatches;
        UpdatedUtc = updatedUtc;
    }

    public string CollectionName { get; }

    public uint CollectionId { get; }

    public VectorIndexJobState State { get; }

    public long Completed { get; }

    public long Total { get; }

    /// <summary>0–100 when total is known; otherwise 0.</summary>
    public double Percent => Total > 0 ? Math.Min(100d, Completed * 100d / Total) : 0d;

    /// <summary>Projected seconds remaining, or null.</summary>
    public double? EtaSeconds { get; }

    public bool BackpressureActive { get; }

    /// <summary>
    /// Holds the count from the last backpressure report, or 0 if none was made.
    /// </summary>
    public int InFlightBatches { get; }

    public DateTimeOffset UpdatedUtc { get; }
}
