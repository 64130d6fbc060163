/*
 * Declares the database's state and builds it. Factories create an empty state, or seed one from a
 * snapshot and restore or rebuild its ANN indexes. The private constructor wires storage, ports
 * and the ANN router, and gives null ports null-object or default implementations. Two optional
 * background loops, the TTL sweeper and the snapshot shipper, run on periodic timers and stop when
 * _rebuildCts is cancelled.
 */
using System.Globalization;
using BelvoNia.Format;
using BelvoNia.Model;
using BelvoNia.Storage;
using LorrovexWire.IO;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    private readonly IFileAccessPort _files;
    private readonly string _primaryPath;
    private readonly string _walPath;
    private readonly VectorLiveState _state;
    private readonly IVectorMetricsPort _metrics;
    private readonly IVectorLogPort _log;
    private readonly ISparseScorerPort _sparseScorer;
    private readonly TimeSpan _ttlSweepInterval;
    private VectorWal _wal;
    private long _walAppendCount;
    /// <summary>
    /// _disposeGate makes Dispose run once; _disposed is the flag that ThrowIfDisposed checks.
    /// </summary>
    private int _disposeGate;
    private bool _disposed;
    /// <summary>
    /// Id of the collection whose offline ANN rebuild is running, guarded by _rebuildGate.
    /// </summary>
    private uint? _rebuildInFlight;
    private bool _draining;
    private long? _lastBackupUnixMilliseconds;
    private VectorCostMode _costMode;
    private Task? _ttlLoop;
    private Task? _shipLoop;
    private double _maxSearchP95Milliseconds;
    private TimeSpan _snapshotShipInterval;
    private string? _snapshotShipRoot;
    private VectorAnnQueryRouter? _annRouter;
    /// <summary>
    /// Cached HNSW query snapshot for one collection. TrySearch reads it without locks, and every
    /// write wrapper clears it.
    /// </summary>
    private volatile PublishedHnsw? _publishedHnsw;

    private readonly VectorIndexJobTracker _jobs = new();
    private readonly VectorCollectionLockTable _locks = new();
    private readonly Lock _rebuildGate = new();
    private readonly VectorSearchLatencyLedger _searchLatency = new();
    /// <summary>
    /// One token source cancels the TTL loop, the snapshot shipper and offline rebuilds together.
    /// </summary>
    private CancellationTokenSource _rebuildCts = new();
    private IVectorRagEvalPort _ragEval = NullVectorRagEvalPort.Instance;
    private IVectorSnapshotShipPort _snapshotShip = NullVectorSnapshotShipPort.Instance;
    private IVectorBudgetAlertPort _budgetAlerts = NullVectorBudgetAlertPort.Instance;

    internal static BelvoNiaLiveDatabase CreateEmpty(
        IFileAccessPort files,
        string primaryPath,
        string walPath,
        VectorWal wal,
        IVectorMetricsPort? metrics = null,
        IVectorLogPort? log = null,
        ISparseScorerPort? sparseScorer = null,
        TimeSpan? ttlSweepInterval = null) =>
        new(files, primaryPath, walPath, wal, new VectorLiveState(), metrics, log, sparseScorer, ttlSweepInterval);

    internal static BelvoNiaLiveDatabase CreateFromSnapshot(
        IFileAccessPort files,
        string primaryPath,
        string walPath,
        VectorWal wal,
        VectorPrimaryImage.Snapshot snapshot,
        IVectorMetricsPort? metrics = null,
        IVectorLogPort? log = null,
        ISparseScorerPort? sparseScorer = null,
        TimeSpan? ttlSweepInterval = null)
    {
        var state = new VectorLiveState();
        state.SeedFrom(snapshot);
        // This factory does not replay the WAL.
        state.TryRestoreOrRebuildAnn(files, primaryPath);
        return new BelvoNiaLiveDatabase(files, primaryPath, walPath, wal, state, metrics, log, sparseScorer, ttlSweepInterval);
    }

    private BelvoNiaLiveDatabase(
        IFileAccessPort files,
        string primaryPath,
        string walPath,
        VectorWal wal,
        VectorLiveState state,
        IVectorMetricsPort? metrics = null,
        IVectorLogPort? log = null,
        ISparseScorerPort? sparseScorer = null,
        TimeSpan? ttlSweepInterval = null)
    {
        _files = files;
        _primaryPath = primaryPath;
        _walPath = walPath;
        _wal = wal;
        _state = state;
        _metrics = metrics ?? NullVectorMetricsPort.Instance;
        _log = log ?? NullVectorLogPort.Instance;
        _sparseScorer = sparseScorer ?? new VectorBm25SparseScorer();
        _ttlSweepInterval = ttlSweepInterval ?? TimeSpan.Zero;
        _state.BindStorage(files, primaryPath);
        _annRouter = new VectorAnnQueryRouter(_state, SearchPreFilter);
        // Only the TTL sweeper starts here; the snapshot shipper starts from ConfigureSession.
        StartTtlSweeper();
    }

    private void StartTtlSweeper()
    {
        // A zero or negative interval, which is the default, disables sweeping.
        if (_ttlSweepInterval <= TimeSpan.Zero)
        {
            return;
        }

        var token = _rebuildCts.Token;
        _ttlLoop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(_ttlSweepInterval);
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // Sweep results are discarded; each tick runs TrySweepExpired under the catalog
                // write lock.
                _ = TrySweepExpired();
            }
        }, token);
    }

    private void StartSnapshotShipper()
    {
        if (_snapshotShipInterval <= TimeSpan.Zero || string.IsNullOrWhiteSpace(_snapshotShipRoot))
        {
            return;
        }

        var token = _rebuildCts.Token;
        var root = _snapshotShipRoot;
        _shipLoop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(_snapshotShipInterval);
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // Each shipment goes to a subdirectory named by the current Unix milliseconds.
                var target = Path.Combine(root, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
                // The backup goes through TryBackup, so it takes the same lock and is allowed
                // while draining.
                _ = TryBackup(new VectorBackupOptions(target) { Ship = _snapshotShip });
            }
        }, token);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
