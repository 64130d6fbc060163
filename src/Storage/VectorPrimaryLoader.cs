/*
 * Reads a primary file through IFileAccessPort and decodes it with VectorPrimaryImage.TryDecode. A
 * missing file becomes a NotFound error and other read failures become Io errors.
 */
using BelvoNia.Format;
using LorrovexWire.IO;
using Robotico.Result;

namespace BelvoNia.Storage;

/// <summary>Reads a primary (<c>.mvec</c>) image from disk; never touches the WAL.</summary>
internal static class VectorPrimaryLoader
{
    public static Result<VectorPrimaryImage.Snapshot> TryLoad(IFileAccessPort files, string primaryPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        byte[] bytes;
        try
        {
            if (!files.FileExists(primaryPath))
            {
                return Result.Error<VectorPrimaryImage.Snapshot>(VectorErrors.NotFound(
                    $"Primary not found: {primaryPath}. Hint: create the store with TryCreateLive first."));
            }

            // FileNotFoundException is caught as well, because the file can vanish between the
            // existence check and this read. That catch must come before the IOException filter,
            // since it derives from IOException.
            bytes = files.ReadAllBytes(primaryPath);
        }
        catch (FileNotFoundException)
        {
            return Result.Error<VectorPrimaryImage.Snapshot>(VectorErrors.NotFound(
                $"Primary not found: {primaryPath}. Hint: create the store with TryCreateLive first."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<VectorPrimaryImage.Snapshot>(VectorErrors.Io(
                $"Primary read failed for '{primaryPath}': {ex.Message} Hint: check the file is readable."));
        }

        return VectorPrimaryImage.TryDecode(bytes);
    }
}
