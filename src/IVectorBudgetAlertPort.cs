namespace BelvoNia;

/// <summary>
/// Receives a notification when a budget is exceeded.
/// </summary>
public interface IVectorBudgetAlertPort
{
    /// <summary>
    /// Dimension is a string, so the set of budget dimensions is not fixed by the type.
    /// </summary>
    void OnBudgetExceeded(string tenantName, string dimension, string message);
}
