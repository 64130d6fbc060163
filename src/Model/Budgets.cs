/*
 * Resource limits for tenants and for one collection's ANN index, where 0 stands for no limit.
 * TenantBudgets can only come from Unlimited or TryCreate, and TryCreate rejects bad input with an
 * argument error in a Result, not with an exception.
 */
using Robotico.Result;

namespace BelvoNia.Model;

/// <summary>A tenant's limits; 0 means unlimited (for the TTL: no default expiry).</summary>
public sealed class TenantBudgets
{
    /// <summary>
    /// Private so that outside Unlimited every TenantBudgets passes through the checks in
    /// TryCreate.
    /// </summary>
    private TenantBudgets(long maxRamBytes, double maxQps, long maxStorageBytes, long defaultTtlMilliseconds, int maxConcurrentOps)
    {
        MaxRamBytes = maxRamBytes;
        MaxQps = maxQps;
        MaxStorageBytes = maxStorageBytes;
        DefaultTtlMilliseconds = defaultTtlMilliseconds;
        MaxConcurrentOps = maxConcurrentOps;
    }

    public static TenantBudgets Unlimited { get; } = new(0, 0, 0, 0, 0);

    public long MaxRamBytes { get; }

    public double MaxQps { get; }

    public long MaxStorageBytes { get; }

    public long DefaultTtlMilliseconds { get; }

    public int MaxConcurrentOps { get; }

    public static Result<TenantBudgets> TryCreate(long maxRamBytes, double maxQps, long maxStorageBytes,
        long defaultTtlMilliseconds, int maxConcurrentOps)
    {
        // The long and int limits only need a sign check. The QPS also needs IsFinite, because NaN
        // compares false with every number and would pass the < 0 test alone. Example: maxQps =
        // double.PositiveInfinity fails IsFinite and returns the argument error, and
        // maxConcurrentOps = -1 fails the sign check.
        if (maxRamBytes < 0 || maxStorageBytes < 0 || defaultTtlMilliseconds < 0 || maxConcurrentOps < 0
            || !double.IsFinite(maxQps) || maxQps < 0)
        {
            return Result.Error<TenantBudgets>(VectorErrors.Argument(
                "Tenant budgets must be finite and not negative. Hint: 0 means unlimited."));
        }

        return Result.Success(new TenantBudgets(maxRamBytes, maxQps, maxStorageBytes, defaultTtlMilliseconds, maxConcurrentOps));
    }
}

/// <summary>How many bytes a collection's ANN index may keep resident; 0 means unlimited.</summary>
public sealed class CollectionMemoryBudget
{
    public CollectionMemoryBudget(long maxAnnResidentBytes) => MaxAnnResidentBytes = maxAnnResidentBytes;

    public static CollectionMemoryBudget Unlimited { get; } = new(0);

    public long MaxAnnResidentBytes { get; }

    /// <summary>
    /// Zero passes and means unlimited, and only a negative byte count is refused.
    /// </summary>
    public static Result<CollectionMemoryBudget> TryCreate(long maxAnnResidentBytes) =>
        maxAnnResidentBytes < 0
            ? Result.Error<CollectionMemoryBudget>(VectorErrors.Argument(
                $"Memory budget {maxAnnResidentBytes} is negative. Hint: 0 means unlimited."))
            : Result.Success(new CollectionMemoryBudget(maxAnnResidentBytes));
}
