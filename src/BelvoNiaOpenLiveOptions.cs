using LorrovexWire.IO;

namespace BelvoNia;

/// <summary>Opens an existing <c>.mvec</c> and replays its WAL.</summary>
public sealed class BelvoNiaOpenLiveOptions
{
    /// <summary>Initializes options with the primary database path.</summary>
    public BelvoNiaOpenLiveOptions(string databaseFilePath)
    {
        // The path is stored as given; validation happens when a factory opens or creates the
        // store.
        DatabaseFilePath = databaseFilePath;
    }

    /// <summary>Database root file path (e.g. <c>stores/corpus.mvec</c>).</summary>
    public string DatabaseFilePath { get; }

    /// <summary>Optional explicit WAL path (null selects <c>{database}.wal</c>).</summary>
    public string? WalFilePath { get; init; }

    /// <summary>Optional metrics sink (open/search/replay).</summary>
    public IVectorMetricsPort? Metrics { get; init; }

    /// <summary>Optional structured log sink.</summary>
    public IVectorLogPort? Log { get; init; }

    /// <summary>Optional sparse scorer port; defaults to the built-in BM25 scorer.</summary>
    public ISparseScorerPort? SparseScorer { get; init; }

    /// <summary>Optional TTL GC interval while open (zero disables background GC).</summary>
    public TimeSpan TtlSweepInterval { get; init; }

    /// <summary>Search p95 latency ceiling in ms (0 = disabled).</summary>
    public double MaxSearchP95Milliseconds { get; init; }

    /// <summary>Optional bounded RAG eval sink.</summary>
    public IVectorRagEvalPort? RagEval { get; init; }

    /// <summary>Optional snapshot ship strategy; wired after primary publish.</summary>
    public IVectorSnapshotShipPort? SnapshotShip { get; init; }

    /// <summary>Minimum interval between snapshot ships (zero = every successful checkpoint).</summary>
    public TimeSpan SnapshotShipInterval { get; init; }

    /// <summary>Root directory for backup bundles used by ship/recovery.</summary>
    public string? SnapshotShipRoot { get; init; }

    /// <summary>Optional error-budget alert sink.</summary>
    public IVectorBudgetAlertPort? BudgetAlerts { get; init; }
}
