/*
 * Writes, reads and restores backup bundles: a folder holding copies of the primary, its WAL, the
 * sidecar files the primary's image names, and a text manifest. TryWriteBundle decodes the live
 * primary so it can name the sidecars, copies the data files, and then writes the manifest through
 * VectorBackupManifestCodec. TryReadBundle decodes the manifest, rejects relative paths that leave
 * the folder, and loads the bundle primary to prove it decodes. The paths it returns feed
 * TryMaterializeRestore, which copies everything to the destination. All file access goes through
 * IFileAccessPort.
 */
using System.Globalization;
using System.Text;
using BelvoNia.Format;
using LorrovexWire.IO;
using Robotico.Result;

namespace BelvoNia.Storage;

/// <summary>What a backup bundle holds: counts at backup time and the bundle-relative file names.</summary>
public sealed class VectorBackupManifest
{
    /// <summary>
    /// Stores the values as given, without checks. TryDecode validates the version and both
    /// relative paths before it builds one, but Encode writes whatever the instance holds.
    /// </summary>
    public VectorBackupManifest(int formatVersion, long createdUnixMilliseconds, ulong collectionCount, ulong pointCount,
        string primaryRelativePath, string walRelativePath)
    {
        FormatVersion = formatVersion;
        CreatedUnixMilliseconds = createdUnixMilliseconds;
        CollectionCount = collectionCount;
        PointCount = pointCount;
        PrimaryRelativePath = primaryRelativePath;
        WalRelativePath = walRelativePath;
    }

    public int FormatVersion { get; }

    public long CreatedUnixMilliseconds { get; }

    public ulong CollectionCount { get; }

    public ulong PointCount { get; }

    public string PrimaryRelativePath { get; }

    public string WalRelativePath { get; }
}

/// <summary>Paths inside a backup bundle folder.</summary>
internal static class VectorBackupPaths
{
    /// <summary>
    /// The name is fixed at the bundle root. TryReadBundle refuses any folder that lacks it.
    /// </summary>
    public const string ManifestFileName = "backup.manifest";

    /// <summary>
    /// Path.Combine returns the second argument alone when it is rooted, so keeping files inside
    /// the root depends on the relative name not being rooted.
    /// </summary>
    public static string Combine(string root, string relative) => Path.Combine(root, relative);
}

/// <summary>
/// <c>backup.manifest</c> as UTF-8 text, one <c>key=value</c> per line: format, created_unix_ms,
/// collections, points, primary, wal.
/// </summary>
internal static class VectorBackupManifestCodec
{
    /// <summary>
    /// TryDecode rejects every other version, even when all the keys parse.
    /// </summary>
    private const int SupportedFormatVersion = 1;

    public static byte[] Encode(VectorBackupManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Invariant culture writes the numbers as plain digits, which the invariant TryParse calls
        // in TryDecode read back. Each pair ends in a bare newline, for example format=1 followed
        // by created_unix_ms=.
        var text = string.Create(CultureInfo.InvariantCulture,
            $"format={manifest.FormatVersion}\ncreated_unix_ms={manifest.CreatedUnixMilliseconds}\n" +
            $"collections={manifest.CollectionCount}\npoints={manifest.PointCount}\n" +
            $"primary={manifest.PrimaryRelativePath}\nwal={manifest.WalRelativePath}\n");
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>Unknown keys are ignored; a missing key, a bad number or an unsafe relative path is a Backup error.</summary>
    public static Result<VectorBackupManifest> TryDecode(ReadOnlySpan<byte> bytes)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // A line with no '=' is skipped, and so is one that starts with '='. A repeated key keeps
        // its last value.
        foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n'))
        {
            var separator = line.IndexOf('=');
            if (separator > 0)
            {
                // Keys are trimmed, but values only lose a trailing '\r', so CRLF text decodes
                // too. For example, "wal=store.wal\r" gives key "wal" and value "store.wal".
                // Spaces after '=' stay in the value.
                values[line[..separator].Trim()] = line[(separator + 1)..].TrimEnd('\r');
            }
        }

        // The chain stops at the first missing or unparsable key. A negative count fails the ulong
        // parse and lands here, while a negative created_unix_ms is accepted.
        if (!values.TryGetValue("format", out var format) ||
            !int.TryParse(format, NumberStyles.Integer, CultureInfo.InvariantCulture, out var formatVersion) ||
            !values.TryGetValue("created_unix_ms", out var created) ||
            !long.TryParse(created, NumberStyles.Integer, CultureInfo.InvariantCulture, out var createdMs) ||
            !values.TryGetValue("collections", out var collections) ||
            !ulong.TryParse(collections, NumberStyles.Integer, CultureInfo.InvariantCulture, out var collectionCount) ||
            !values.TryGetValue("points", out var points) ||
            !ulong.TryParse(points, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pointCount) ||
            !values.TryGetValue("primary", out var primary) ||
            !values.TryGetValue("wal", out var wal))
        {
            return Result.Error<VectorBackupManifest>(VectorErrors.Backup(
                "Backup manifest is incomplete or garbled. Hint: take a new backup with TryBackup."));
        }

        // The version is compared only after it parses, so a garbled format value gets the
        // incomplete-manifest error instead.
        if (formatVersion != SupportedFormatVersion)
        {
            return Result.Error<VectorBackupManifest>(VectorErrors.Backup(
                $"Backup manifest format {formatVersion} is not supported (expected {SupportedFormatVersion}). Hint: restore with the version that wrote it."));
        }

        if (!IsSafeRelative(primary) || !IsSafeRelative(wal))
        {
            return Result.Error<VectorBackupManifest>(VectorErrors.Backup(
                "Backup manifest names a file outside the bundle. Hint: primary and wal must be plain relative names."));
        }

        return Result.Success(new VectorBackupManifest(formatVersion, createdMs, collectionCount, pointCount, primary, wal));
    }

    /// <summary>
    /// Both separators are split on whatever the OS, and only a segment exactly equal to ".." is
    /// refused. So "sub/store.mvec" and "a..b" pass, while "sub/../x", "/x" and " " fail.
    /// </summary>
    private static bool IsSafeRelative(string relative) =>
        !string.IsNullOrWhiteSpace(relative) &&
        !Path.IsPathRooted(relative) &&
        !relative.Split('/', '\\').Contains("..");
}

/// <summary>
/// A backup is a folder holding the primary, the WAL, the primary's sidecars (embedding slabs,
/// HNSW/DiskANN graphs, payload indexes) and <c>backup.manifest</c>, which is written last.
/// </summary>
internal static class VectorBackupBundle
{
    /// <summary>Copies the live primary, its WAL (empty when missing) and sidecars into the bundle folder.</summary>
    public static Result TryWriteBundle(IFileAccessPort files, string backupRootPath, string primaryPath, string walPath,
        VectorBackupManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(manifest);
        try
        {
            // The primary must exist. A missing WAL is allowed and becomes an empty file below.
            if (!files.FileExists(primaryPath))
            {
                return Result.Error(VectorErrors.Backup($"Primary not found: {primaryPath}. Hint: checkpoint the store before a backup."));
            }

            var primary = files.ReadAllBytes(primaryPath);
            // The primary is decoded to list its sidecars, and also to refuse a primary that does
            // not decode before anything is written to the bundle.
            var decoded = VectorPrimaryImage.TryDecode(primary);
            if (!decoded.IsSuccess(out var image, out var decodeError))
            {
                return Result.Error(decodeError);
            }

            var bundlePrimary = VectorBackupPaths.Combine(backupRootPath, manifest.PrimaryRelativePath);
            // The bytes written are the same ones just decoded, so the bundle primary matches the
            // sidecar list taken from it.
            files.WriteAllBytesAtomic(bundlePrimary, primary);
            // A missing WAL is stored as an empty file, so every finished bundle has a wal file.
            var wal = files.FileExists(walPath) ? files.ReadAllBytes(walPath) : [];
            files.WriteAllBytesAtomic(VectorBackupPaths.Combine(backupRootPath, manifest.WalRelativePath), wal);
            // Sidecar names are derived from the bundle primary path, so they sit beside it the
            // same way they sit beside the live primary.
            CopySidecars(files, image, primaryPath, bundlePrimary);
            // Last, so a folder with a manifest always holds complete data files.
            files.WriteAllBytesAtomic(
                VectorBackupPaths.Combine(backupRootPath, VectorBackupPaths.ManifestFileName),
                VectorBackupManifestCodec.Encode(manifest));
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.Backup($"Backup to '{backupRootPath}' failed: {ex.Message} Hint: check the folder is writable."));
        }
    }

    /// <summary>
    /// Reads and checks the manifest, and checks the bundle primary decodes. Returns the manifest
    /// and the bundle's primary and WAL paths.
    /// </summary>
    public static Result<(VectorBackupManifest Manifest, string Primary, string Wal)> TryReadBundle(IFileAccessPort files,
        string backupRootPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        var manifestPath = VectorBackupPaths.Combine(backupRootPath, VectorBackupPaths.ManifestFileName);
        byte[] manifestBytes;
        try
        {
            if (!files.FileExists(manifestPath))
            {
                return Result.Error<(VectorBackupManifest, string, string)>(VectorErrors.Backup(
                    $"No {VectorBackupPaths.ManifestFileName} in '{backupRootPath}'. Hint: pass a folder written by TryBackup."));
            }

            // The manifest is read in full. Decoding happens after the try, since it does no IO.
            manifestBytes = files.ReadAllBytes(manifestPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<(VectorBackupManifest, string, string)>(VectorErrors.Backup(
                $"Backup manifest read failed for '{manifestPath}': {ex.Message} Hint: check the folder is readable."));
        }

        var decoded = VectorBackupManifestCodec.TryDecode(manifestBytes);
        if (!decoded.IsSuccess(out var manifest, out var manifestError))
        {
            return Result.Error<(VectorBackupManifest, string, string)>(manifestError);
        }

        var primary = VectorBackupPaths.Combine(backupRootPath, manifest.PrimaryRelativePath);
        // The loaded image is used only as a check; just its error is kept. The WAL is not checked
        // here, and TryMaterializeRestore treats a missing one as empty.
        var loaded = VectorPrimaryLoader.TryLoad(files, primary);
        if (loaded.IsError(out var loadError))
        {
            return Result.Error<(VectorBackupManifest, string, string)>(loadError);
        }

        // Both returned paths are the bundle root combined with the manifest's relative names,
        // ready to pass to TryMaterializeRestore.
        return Result.Success((manifest, primary, VectorBackupPaths.Combine(backupRootPath, manifest.WalRelativePath)));
    }

    /// <summary>
    /// Writes the bundle's sidecars, WAL (empty when missing) and, last, primary to the destination.
    /// A destination sidecar the bundle lacks is deleted, so no stale file is picked up on open.
    /// </summary>
    public static Result TryMaterializeRestore(IFileAccessPort files, string bundlePrimaryPath, string bundleWalPath,
        string destinationPrimaryPath, string destinationWalPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        try
        {
            var primary = files.ReadAllBytes(bundlePrimaryPath);
            // A primary that does not decode returns here, before any destination file is touched.
            var decoded = VectorPrimaryImage.TryDecode(primary);
            if (!decoded.IsSuccess(out var image, out var decodeError))
            {
                return Result.Error(decodeError);
            }

            // Sidecars and the WAL overwrite the destination first. If a later step fails, the
            // destination primary is still the earlier one.
            CopySidecars(files, image, bundlePrimaryPath, destinationPrimaryPath);
            var wal = files.FileExists(bundleWalPath) ? files.ReadAllBytes(bundleWalPath) : [];
            files.WriteAllBytesAtomic(destinationWalPath, wal);
            // The destination primary is written only after the sidecars and WAL it will be opened
            // with are in place.
            files.WriteAllBytesAtomic(destinationPrimaryPath, primary);
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Restore failures are reported as Io errors, while backup write failures are reported
            // as Backup errors.
            return Result.Error(VectorErrors.Io($"Restore to '{destinationPrimaryPath}' failed: {ex.Message} Hint: check the bundle is complete and the destination writable."));
        }
    }

    /// <summary>
    /// The port cannot list folders, so the sidecars are named from the image: per collection the
    /// slab and both graphs, per indexed field the payload index.
    /// </summary>
    private static void CopySidecars(IFileAccessPort files, VectorPrimaryImage.Snapshot image, string fromPrimary, string toPrimary)
    {
        // All three sidecar kinds are tried for every collection. The ones missing from the source
        // are deleted at the target.
        foreach (var collection in image.Collections)
        {
            var id = collection.CollectionId;
            Copy(p => VectorPaths.EmbeddingSlab(p, id));
            Copy(p => VectorPaths.HnswGraph(p, id));
            Copy(p => VectorPaths.DiskAnnGraph(p, id));
        }

        // Each pair gives one payload index file, keyed by collection and field.
        foreach (var (collectionId, field) in image.IndexedFields)
        {
            Copy(p => VectorPaths.PayloadIndex(p, collectionId, field));
        }

        // Each sidecar is read whole into memory and written atomically. A missing source deletes
        // the target, which also clears leftovers from an earlier backup in the same folder.
        void Copy(Func<string, string> sidecar)
        {
            var source = sidecar(fromPrimary);
            var target = sidecar(toPrimary);
            if (files.FileExists(source))
            {
                files.WriteAllBytesAtomic(target, files.ReadAllBytes(source));
            }
            else
            {
                files.DeleteFileIfExists(target);
            }
        }
    }
}
