using LorrovexWire.IO;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Store cold collection embedding blobs in slab files derived from the primary database path.
/// </summary>
internal sealed class FileVectorColdObjectStore
{
    private readonly IFileAccessPort _files;
    private readonly string _primaryPath;

    /// <summary>
    /// Binds storage to the given file path port and primary database path.
    /// </summary>
    public FileVectorColdObjectStore(IFileAccessPort files, string primaryPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryPath);
        _files = files;
        _primaryPath = primaryPath;
    }

    /// <summary>
    /// Path of the cold slab file for a collection.
    /// </summary>
    public string SlabKey(uint collectionId) => VectorPaths.EmbeddingSlab(_primaryPath, collectionId);

    /// <summary>
    /// Replace the cold blob for a collection.
    /// </summary>
    public Result PutSlab(uint collectionId, ReadOnlyMemory<byte> blob)
    {
        // Only IO and access failures become a WAL IO error result; any other exception still
        // propagates to the caller.
        try
        {
            // Atomic write means readers see either the old slab or the new one, never a partly
            // written blob.
            _files.WriteAllBytesAtomic(SlabKey(collectionId), blob);
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.WalIo(ex.Message));
        }
    }

    /// <summary>
    /// Load a cold blob or return not found.
    /// </summary>
    public Result<byte[]> TryGetSlab(uint collectionId)
    {
        string key = SlabKey(collectionId);
        // Missing slab is reported as not found rather than an IO error, so callers can tell an
        // evicted or never-written blob from a read failure.
        if (!_files.FileExists(key))
        {
            return Result.Error<byte[]>(VectorErrors.NotFound(
                "Cold object '" + key + "' is missing. Hint: evict after a checkpoint or keep Warm."));
        }

        // The file can still vanish or be locked between the existence check and the read; that
        // case surfaces here as a WAL IO error.
        try
        {
            return Result.Success(_files.ReadAllBytes(key));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<byte[]>(VectorErrors.WalIo(ex.Message));
        }
    }

    /// <summary>
    /// Delete a cold blob when present.
    /// </summary>
    public Result DeleteSlab(uint collectionId)
    {
        try
        {
            // Deleting an absent slab succeeds, so repeated deletes are harmless.
            _files.DeleteFileIfExists(SlabKey(collectionId));
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.WalIo(ex.Message));
        }
    }
}
