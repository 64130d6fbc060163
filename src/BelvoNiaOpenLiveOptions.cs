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

    /// <summary>Optional metrics sink for T02 emission (open/search/replay).</summary>
    public IVectorMetricsPort? Metrics { get; init; }

    /// <summary>Optional structured log sink.</summary>
    public IVectorLogPort? Log { get; init; }

    /// <summary>Optional sparse scorer port (T05); defaults to 02-enhanced BM25.</summary>
    public ISparseScorerPort? SparseScorer { get; init; }

    /// <summary>Optional TTL GC interval while open (zero disables background GC).</summary>
    public TimeSpan TtlSweepInterval { get; init; }

    /// <summary>T02 SLA: p95 search latency ceiling in ms (0 = disabled).</summary>
    public double MaxSearchP95Milliseconds { get; init; }

    /// <summary>Optional bounded RAG eval sink (T05).</summary>
    public IVectorRagEvalPort? RagEval { get; init; }

    /// <summary>Optional snapshot ship strategy (T03); wired after primary publish.</summary>
    public IVectorSnapshotShipPort? SnapshotShip { get; init; }

    /// <summary>Minimum interval between snapshot ships (zero = every successful checkpoint).</summary>
    public TimeSpan SnapshotShipInterval { get; init; }

    /// <summary>Root directory for T06 backup bundles used by ship/recovery.</summary>
    public string? SnapshotShipRoot { get; init; }

    /// <summary>Optional error-budget alert sink (T02).</summary>
    public IVectorBudgetAlertPort? BudgetAlerts { get; init; }
}
