using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Backup seam: a consumer plugs an object-store shipper (S3/MinIO/Azure) that ships the on-disk
/// snapshot at <paramref name="backupRootPath"/> to the provider's object store.
/// </summary>
public interface IVectorSnapshotShipPort
{
    /// <summary>
    /// Takes a root path of an on-disk snapshot; failure comes back through the Result, not an
    /// exception.
    /// </summary>
    Result TryShip(string backupRootPath, string? correlationId = null);
}
