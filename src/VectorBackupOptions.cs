/*
 * Immutable settings for one backup run: a required root path plus optional correlation id, ship
 * port, collection and tenant names, and a versioned flag.
 */
namespace BelvoNia;

/// <summary>Options for a vector backup run.</summary>
public sealed class VectorBackupOptions
{
    public VectorBackupOptions(string backupRootPath)
    {
        BackupRootPath = backupRootPath;
    }

    public string BackupRootPath { get; }

    public string? CorrelationId { get; init; }

    public IVectorSnapshotShipPort? Ship { get; init; }

    public string? CollectionName { get; init; }

    public string? TenantName { get; init; }

    public bool Versioned { get; init; }
}
