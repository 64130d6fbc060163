using System.Threading;

namespace BelvoNia;

/// <summary>Thread-safe in-memory sink for tenant budget alerts.</summary>
public sealed class InMemoryVectorBudgetAlertPort : IVectorBudgetAlertPort
{
    /// <summary>
    /// Every read and write of the list goes through this lock; Snapshot copies under it so callers
    /// never enumerate the live list.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<(string, string, string)> _alerts = [];

    /// <inheritdoc />
    public void OnBudgetExceeded(string tenantName, string dimension, string message)
    {
        using (_gate.EnterScope())
        {
            _alerts.Add((tenantName, dimension, message));
        }
    }

    /// <summary>Copies retained alerts in arrival order.</summary>
    public IReadOnlyList<(string, string, string)> Snapshot()
    {
        using (_gate.EnterScope())
        {
            return [.. _alerts];
        }
    }
}
