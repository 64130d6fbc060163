/*
 * Immutable point-in-time record of store health that only copies its constructor arguments and
 * computes nothing. Status is stored as given and is not checked against the three values named in
 * its summary.
 */
namespace BelvoNia;

/// <summary>
/// Point-in-time store health for probes and metrics.
/// </summary>
public sealed class VectorHealthSnapshot
{
    public VectorHealthSnapshot(
        bool open,
        bool draining,
        int collectionCount,
        int pointCount,
        bool walPresent,
        long? lastBackupUnixMilliseconds,
        string status)
    {
        Open = open;
        Draining = draining;
        CollectionCount = collectionCount;
        PointCount = pointCount;
        WalPresent = walPresent;
        LastBackupUnixMilliseconds = lastBackupUnixMilliseconds;
        Status = status;
    }

    public bool Open { get; }

    public bool Draining { get; }

    public int CollectionCount { get; }

    public int PointCount { get; }

    public bool WalPresent { get; }

    public long? LastBackupUnixMilliseconds { get; }

    /// <summary>healthy, degraded, or draining.</summary>
    public string Status { get; }
}
