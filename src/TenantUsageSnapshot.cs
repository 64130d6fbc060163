/*
 * Holds one tenant's usage figures and configured limits as read-only values fixed at
 * construction, so a caller can pass the whole record around without it changing.
 */
namespace BelvoNia;

/// <summary>Per-tenant usage figures together with the tenant's configured limits.</summary>
public sealed class TenantUsageSnapshot
{
    /// <summary>
    /// Usage figures and limits are stored as given. Nothing checks usage against the limits.
    /// </summary>
    public TenantUsageSnapshot(
        string tenantName,
        uint tenantId,
        long pointCount,
        long estimatedRamBytes,
        long estimatedStorageBytes,
        long admittedOps,
        long overloadRejects,
        double maxQps,
        long maxRamBytes,
        long maxStorageBytes)
    {
        // No argument is checked here, so a null name or a negative count reaches the properties
        // unchanged.
        TenantName = tenantName;
        TenantId = tenantId;
        PointCount = pointCount;
        EstimatedRamBytes = estimatedRamBytes;
        EstimatedStorageBytes = estimatedStorageBytes;
        AdmittedOps = admittedOps;
        OverloadRejects = overloadRejects;
        MaxQps = maxQps;
        MaxRamBytes = maxRamBytes;
        MaxStorageBytes = maxStorageBytes;
    }

    public string TenantName { get; }

    public uint TenantId { get; }

    public long PointCount { get; }

    public long EstimatedRamBytes { get; }

    public long EstimatedStorageBytes { get; }

    public long AdmittedOps { get; }

    public long OverloadRejects { get; }

    /// <summary>
    /// Unlike the other limits, this one is a double, so a fractional rate passes through as given.
    /// </summary>
    public double MaxQps { get; }

    public long MaxRamBytes { get; }

    public long MaxStorageBytes { get; }
}
