namespace BelvoNia;

/// <summary>
/// Canonical <c>.vdb</c> sidecars.
/// </summary>
public static partial class VectorPaths
{
    /// <summary>Default WAL suffix appended to <c>.vdb</c>.</summary>
    public const string DefaultWalSuffix = ".wal";

    /// <summary>Resolves WAL sidecar path.</summary>
    public static string ResolveWalPath(string databaseFilePath, string? walFilePath) =>
        string.IsNullOrWhiteSpace(walFilePath) ? databaseFilePath + DefaultWalSuffix : walFilePath;

    /// <summary>HNSW graph sidecar path.</summary>
    public static string HnswGraph(string databaseFilePath, uint collectionId) =>
        $"{databaseFilePath}.hnsw.{collectionId}";

    /// <summary>DiskANN graph sidecar path.</summary>
    public static string DiskAnnGraph(string databaseFilePath, uint collectionId) =>
        $"{databaseFilePath}.diskann.{collectionId}";

    /// <summary>Embedding slab sidecar path.</summary>
    public static string EmbeddingSlab(string databaseFilePath, uint collectionId) =>
        $"{databaseFilePath}.slab.{collectionId}";

    /// <summary>Persisted payload index sidecar path.</summary>
    public static string PayloadIndex(string databaseFilePath, uint collectionId, string field) =>
        $"{databaseFilePath}.pidx.{collectionId}.{SanitizeField(field)}";
}
