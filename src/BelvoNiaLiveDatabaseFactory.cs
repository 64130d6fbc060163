/*
 * Builds BelvoNiaLiveDatabase and BelvoNiaReadOnlyDatabase instances over an IFileAccessPort, and
 * uses PhysicalFileAccess when no port is passed. Create writes an encoded empty primary image,
 * empties the WAL and opens it for append. Open loads the primary, opens the WAL, applies session
 * settings and then replays the WAL. Restore reads a backup bundle, writes its primary and WAL to
 * the destination and then goes through the same open path. Failures come back as Result errors,
 * while a null options argument throws ArgumentNullException.
 */
using BelvoNia.Storage;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>Factory for creating, opening and restoring `.mvec` stores, live or read-only.</summary>
public static class BelvoNiaLiveDatabaseFactory
{
    /// <summary>Loads the latest committed primary snapshot without mutating disk.</summary>
    public static Result<BelvoNiaReadOnlyDatabase> TryOpenReadOnly(
        BelvoNiaOpenLiveOptions options,
        IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var files = fileAccess ?? new PhysicalFileAccess();
        // There is no path validation or existence check here; both are left to
        // VectorPrimaryLoader. No WAL is opened or replayed, so the read-only view holds only what
        // the primary file contains.
        var snapshot = VectorPrimaryLoader.TryLoad(files, options.DatabaseFilePath);
        if (!snapshot.IsSuccess(out var loaded, out var error))
        {
            return Result.Error<BelvoNiaReadOnlyDatabase>(error);
        }

        return Result.Success(new BelvoNiaReadOnlyDatabase(loaded, files, options.DatabaseFilePath));
    }

    /// <summary>Creates a new empty store (primary + WAL) and opens it in-process.</summary>
    public static Result<BelvoNiaLiveDatabase> TryCreateLive(
        BelvoNiaCreateLiveOptions options,
        IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before any file access, so an invalid path never reaches the port.
        var pathOk = VectorPathRules.TryValidateDatabasePath(options.DatabaseFilePath);
        if (pathOk.IsError(out var pathError))
        {
            return Result.Error<BelvoNiaLiveDatabase>(pathError);
        }

        var files = fileAccess ?? new PhysicalFileAccess();
        // Create refuses an existing primary instead of overwriting it. Only the primary path is
        // checked, not the WAL path.
        if (files.FileExists(options.DatabaseFilePath))
        {
            return Result.Error<BelvoNiaLiveDatabase>(
                VectorErrors.FileExists(
                    $"Vector store already exists: {options.DatabaseFilePath}. Hint: open with TryOpenLive or delete the file."));
        }

        // A null WalFilePath is resolved from the database path, so the primary and its log stay
        // paired without the caller naming both.
        var walPath = VectorPaths.ResolveWalPath(options.DatabaseFilePath, options.WalFilePath);
        // The primary starts as an encoded image with zero catalog entries and zero point records,
        // so the store begins with no collections.
        var emptyImage = Format.VectorPrimaryImage.TryEncode(
            Array.Empty<Format.VectorCatalogEntry>(),
            Array.Empty<Format.VectorPointRecord>());
        if (!emptyImage.IsSuccess(out var imageBytes, out var encodeError))
        {
            return Result.Error<BelvoNiaLiveDatabase>(encodeError);
        }

        try
        {
            // Only IOException and UnauthorizedAccessException are turned into Io errors; any
            // other exception from the port propagates to the caller.
            files.WriteAllBytesAtomic(options.DatabaseFilePath, imageBytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error<BelvoNiaLiveDatabase>(VectorErrors.Io(exception.Message));
        }

        // The WAL is emptied after the primary is written, so records left in an existing file at
        // walPath cannot be replayed onto the new empty image.
        var truncate = VectorWal.Truncate(files, walPath);
        if (truncate.IsError(out var truncateError))
        {
            return Result.Error<BelvoNiaLiveDatabase>(truncateError);
        }

        // Append mode is opened only after truncation, and the opened handle is passed to the live
        // database below.
        var wal = VectorWal.OpenAppend(files, walPath);
        if (!wal.IsSuccess(out var openedWal, out var walError))
        {
            return Result.Error<BelvoNiaLiveDatabase>(walError);
        }

        // CreateEmpty takes the already opened WAL. Unlike TryOpenLive, no replay runs here,
        // because the log was just emptied.
        var live = BelvoNiaLiveDatabase.CreateEmpty(
            files,
            options.DatabaseFilePath,
            walPath,
            openedWal,
            options.Metrics,
            options.Log,
            options.SparseScorer,
            options.TtlSweepInterval);

        return BindCreatedSession(live, options);
    }

    /// <summary>Opens an existing live store, replays its WAL, and supports writer operations.</summary>
    public static Result<BelvoNiaLiveDatabase> TryOpenLive(
        BelvoNiaOpenLiveOptions options,
        IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var pathOk = VectorPathRules.TryValidateDatabasePath(options.DatabaseFilePath);
        if (pathOk.IsError(out var pathError))
        {
            return Result.Error<BelvoNiaLiveDatabase>(pathError);
        }

        var files = fileAccess ?? new PhysicalFileAccess();
        if (!files.FileExists(options.DatabaseFilePath))
        {
            return Result.Error<BelvoNiaLiveDatabase>(
                VectorErrors.NotFound($"Primary not found: {options.DatabaseFilePath}. Hint: TryCreateLive or write a V1 image."));
        }

        // The primary is loaded before the WAL is opened, so an unreadable primary fails without
        // touching the log.
        var snapshot = VectorPrimaryLoader.TryLoad(files, options.DatabaseFilePath);
        if (!snapshot.IsSuccess(out var loaded, out var loadError))
        {
            return Result.Error<BelvoNiaLiveDatabase>(loadError);
        }

        var walPath = VectorPaths.ResolveWalPath(options.DatabaseFilePath, options.WalFilePath);
        var wal = VectorWal.OpenAppend(files, walPath);
        if (!wal.IsSuccess(out var openedWal, out var walError))
        {
            return Result.Error<BelvoNiaLiveDatabase>(walError);
        }

        var live = BelvoNiaLiveDatabase.CreateFromSnapshot(
            files,
            options.DatabaseFilePath,
            walPath,
            openedWal,
            loaded,
            options.Metrics,
            options.Log,
            options.SparseScorer,
            options.TtlSweepInterval);

        // Session settings are applied before ReplayWalUnlocked, so they are already in place
        // while the log is replayed.
        live.ConfigureSession(
            options.MaxSearchP95Milliseconds,
            options.RagEval,
            options.SnapshotShip,
            options.SnapshotShipInterval,
            options.SnapshotShipRoot,
            options.BudgetAlerts);

        // If replay fails, the database is disposed and only the error is returned, so callers
        // never get an instance with a partly applied WAL. Only this failure increments
        // belvonia_open_failures_total; the earlier failures return without a metric.
        var replay = live.ReplayWalUnlocked();
        if (replay.IsError(out var replayError))
        {
            options.Metrics?.Inc("belvonia_open_failures_total");
            live.Dispose();
            return Result.Error<BelvoNiaLiveDatabase>(replayError);
        }

        options.Metrics?.Inc("belvonia_opens_total", 1, ("mode", "open"));
        options.Log?.Write(new VectorLogEvent("info", $"Opened live store at '{options.DatabaseFilePath}'.", operation: "open"));
        return Result.Success<BelvoNiaLiveDatabase>(live);
    }

    /// <summary>Creates an in-process volatile store for tests and smoke (default in-memory file port).</summary>
    public static Result<BelvoNiaLiveDatabase> TryCreateInMemory(
        string? name = null,
        IVectorMetricsPort? metrics = null,
        IVectorLogPort? log = null,
        ISparseScorerPort? sparseScorer = null,
        IVectorRagEvalPort? ragEval = null)
    {
        // Each call gets its own InMemoryFileAccessPort, so two in-memory stores never see each
        // other's files, even when they share a name.
        var activeFiles = new InMemoryFileAccessPort();
        // A null or blank name becomes /memory/ plus a 32-digit hex GUID plus .mvec. Otherwise
        // .mvec is appended unless the name already ends with it, compared case-sensitively:
        // "docs" gives "docs.mvec", and "docs.MVEC" gives "docs.MVEC.mvec".
        var databasePath = string.IsNullOrWhiteSpace(name)
            ? $"/memory/{Guid.NewGuid():N}.mvec"
            : name.EndsWith(".mvec", StringComparison.Ordinal)
                ? name
                : name + ".mvec";

        // Only metrics, log, sparse scorer and RAG eval are set; every other create option keeps
        // its default.
        return TryCreateLive(
            new BelvoNiaCreateLiveOptions(databasePath)
            {
                Metrics = metrics,
                Log = log,
                SparseScorer = sparseScorer,
                RagEval = ragEval
            },
            activeFiles);
    }

    /// <summary>Reads a backup manifest without materializing restore files.</summary>
    public static Result<VectorBackupManifest> TryReadBackupManifest(
        string backupRootPath,
        IFileAccessPort? fileAccess = null)
    {
        // A blank root is rejected before any file access.
        if (string.IsNullOrWhiteSpace(backupRootPath))
        {
            return Result.Error<VectorBackupManifest>(
                VectorErrors.Path("Backup root path is empty. Hint: pass the bundle directory."));
        }

        var files = fileAccess ?? new PhysicalFileAccess();
        // TryReadBundle reads the whole bundle, but only its manifest is returned and nothing is
        // written.
        var bundle = VectorBackupBundle.TryReadBundle(files, backupRootPath);
        if (!bundle.IsSuccess(out var contents, out var error))
        {
            return Result.Error<VectorBackupManifest>(error);
        }

        return Result.Success(contents.Manifest);
    }

    /// <summary>Restores a backup to a destination store and opens it as a live database.</summary>
    public static Result<BelvoNiaLiveDatabase> TryRestoreLive(
        BelvoNiaRestoreLiveOptions options,
        IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // These two early checks return plain errors without going through FailRestore, so they
        // add no restore-failure metric or log entry.
        if (string.IsNullOrWhiteSpace(options.BackupRootPath))
        {
            return Result.Error<BelvoNiaLiveDatabase>(
                VectorErrors.Path("Backup root path is empty. Hint: pass the bundle directory."));
        }

        var pathOk = VectorPathRules.TryValidateDatabasePath(options.DestinationDatabaseFilePath);
        if (pathOk.IsError(out var pathError))
        {
            return Result.Error<BelvoNiaLiveDatabase>(pathError);
        }

        var files = fileAccess ?? new PhysicalFileAccess();
        var bundle = VectorBackupBundle.TryReadBundle(files, options.BackupRootPath);
        if (!bundle.IsSuccess(out var contents, out var bundleError))
        {
            return FailRestore(options, bundleError);
        }

        var destWal = VectorPaths.ResolveWalPath(
            options.DestinationDatabaseFilePath,
            options.DestinationWalFilePath);

        // Materialization writes the bundle's primary and WAL to the destination paths, and the
        // open that follows replays that WAL like any other open.
        var materialized = VectorBackupBundle.TryMaterializeRestore(
            files,
            contents.Primary,
            contents.Wal,
            options.DestinationDatabaseFilePath,
            destWal);
        if (materialized.IsError(out var materializeError))
        {
            return FailRestore(options, materializeError);
        }

        return OpenRestoredLive(options, files, destWal, contents.Manifest);
    }

    /// <summary>
    /// Opens the materialized files through TryOpenLive, with every restore option copied across,
    /// so a restored store gets the same load, session setup and replay as a normal open.
    /// TryOpenLive logs and counts its own open, so a successful restore records both an open and a
    /// restore. A replay failure counts in both the open and the restore failure metrics.
    /// </summary>
    private static Result<BelvoNiaLiveDatabase> OpenRestoredLive(
        BelvoNiaRestoreLiveOptions options,
        IFileAccessPort files,
        string destWal,
        VectorBackupManifest manifest)
    {
        var open = TryOpenLive(
            new BelvoNiaOpenLiveOptions(options.DestinationDatabaseFilePath)
            {
                WalFilePath = destWal,
                Metrics = options.Metrics,
                Log = options.Log,
                SparseScorer = options.SparseScorer,
                TtlSweepInterval = options.TtlSweepInterval,
                MaxSearchP95Milliseconds = options.MaxSearchP95Milliseconds,
                RagEval = options.RagEval,
                SnapshotShip = options.SnapshotShip,
                SnapshotShipInterval = options.SnapshotShipInterval,
                SnapshotShipRoot = options.SnapshotShipRoot,
                BudgetAlerts = options.BudgetAlerts
            },
            files);
        if (!open.IsSuccess(out var live, out var openError))
        {
            return FailRestore(options, openError);
        }

        options.Metrics?.Inc("belvonia_restores_total");
        options.Log?.Write(new VectorLogEvent(
            "info",
            $"Restored backup from '{options.BackupRootPath}' to '{options.DestinationDatabaseFilePath}' " +
            $"(collections={manifest.CollectionCount}, points={manifest.PointCount}).",
            options.CorrelationId,
            "restore"));
        return Result.Success(live);
    }

    /// <summary>
    /// This is the shared failure exit for restore. It counts belvonia_restore_failures_total, logs
    /// the error message with the correlation id, and returns the same error unchanged.
    /// </summary>
    private static Result<BelvoNiaLiveDatabase> FailRestore(
        BelvoNiaRestoreLiveOptions options,
        IError error)
    {
        options.Metrics?.Inc("belvonia_restore_failures_total");
        options.Log?.Write(new VectorLogEvent(
            "error",
            error.Message,
            options.CorrelationId,
            "restore"));
        return Result.Error<BelvoNiaLiveDatabase>(error);
    }

    /// <summary>
    /// Applies the same session configuration that TryOpenLive uses to a freshly created store,
    /// then logs and counts it. The count goes under belvonia_opens_total with mode "create", so
    /// creates and opens share one metric name.
    /// </summary>
    private static Result<BelvoNiaLiveDatabase> BindCreatedSession(
        BelvoNiaLiveDatabase db,
        BelvoNiaCreateLiveOptions options)
    {
        db.ConfigureSession(
            options.MaxSearchP95Milliseconds,
            options.RagEval,
            options.SnapshotShip,
            options.SnapshotShipInterval,
            options.SnapshotShipRoot,
            options.BudgetAlerts);
        options.Log?.Write(new VectorLogEvent("info", $"Created live store at '{options.DatabaseFilePath}'.", operation: "create"));
        options.Metrics?.Inc("belvonia_opens_total", 1, ("mode", "create"));
        return Result.Success<BelvoNiaLiveDatabase>(db);
    }
}
