namespace BelvoNia;

/// <summary>
/// Overrides optional WAL path and observability ports when building a live database from a primary file path.
/// </summary>
public sealed class BelvoNiaCreateLiveOptions(string databaseFilePath)
{
    /// <summary>Primary database file.</summary>
    public string DatabaseFilePath { get; } = databaseFilePath;

    /// <summary>Absolute or relative WAL sidecar path; null uses the default.</summary>
    public string? WalFilePath { get; init; }

    /// <summary>Optional metrics sink for automatic instrumentation.</summary>
    public IVectorMetricsPort? Metrics { get; init; }

    /// <summary>Optional structured log sink.</summary>
    public IVectorLogPort? Log { get; init; }

    /// <summary>Optional sparse scorer hook; null by default.</summary>
    public ISparseScorerPort? SparseScorer { get; init; }

    /// <summary>
    /// Interval between background TTL sweeps. Defaults to <c>TimeSpan.Zero</c>.
    /// </summary>
    public TimeSpan TtlSweepInterval { get; init; }

    /// <summary>
    /// Search p95 latency ceiling in milliseconds. Defaults to <c>0</c>.
    /// </summary>
    public double MaxSearchP95Milliseconds { get; init; }

    /// <summary>
    /// Optional sink for recorded retrieval events (<see cref="RagEvalRecord"/>); null by default.
    /// </summary>
    public IVectorRagEvalPort? RagEval { get; init; }

    /// <summary>
    /// Optional snapshot ship sink; null by default.
    /// </summary>
    public IVectorSnapshotShipPort? SnapshotShip { get; init; }

    /// <summary>
    /// Cadence between background snapshot ships. Defaults to <c>TimeSpan.Zero</c>.
    /// </summary>
    public TimeSpan SnapshotShipInterval { get; init; }

    /// <summary>
    /// Optional path-prefix hint for snapshot ships.
    /// </summary>
    public string? SnapshotShipRoot { get; init; }

    /// <summary>
    /// Optional callback surface that receives a notification when a collection
    /// crosses its tenant's configured byte budget. Null by default.
    /// </summary>
    public IVectorBudgetAlertPort? BudgetAlerts { get; init; }
}
