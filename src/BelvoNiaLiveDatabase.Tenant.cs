/*
 * Registers tenants, sets their budgets, binds collections to them and reports usage; the changes
 * are written as WAL frames under the catalog write lock. The file also holds admission control.
 * Before a search or write touches a collection, TryAdmitUnlocked can shed load when the global
 * search p95 exceeds the configured cap, then applies the tenant's quotas. Either a latency shed
 * or a tenant overload raises a budget alert. WithAdmission wraps work between EnterQuery and
 * ExitQuery calls on the live state.
 */
using BelvoNia.Format;
using BelvoNia.Model;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    public Result<uint> TryRegisterTenant(string name, TenantBudgets? budgets = null)
    {
        var nameResolved = TenantName.TryCreate(name);
        if (!nameResolved.IsSuccess(out var tenantName, out IError? nameError))
        {
            return Result.Error<uint>(nameError!);
        }

        // A null budget means Unlimited. A given budget is rebuilt through TryCreate, so its
        // values are validated again.
        var resolvedBudgets = budgets is null
            ? Result.Success(TenantBudgets.Unlimited)
            : TenantBudgets.TryCreate(budgets.MaxRamBytes, budgets.MaxQps, budgets.MaxStorageBytes, budgets.DefaultTtlMilliseconds, budgets.MaxConcurrentOps);
        if (!resolvedBudgets.IsSuccess(out var resolved, out IError? budgetError))
        {
            return Result.Error<uint>(budgetError!);
        }

        return Write(() =>
        {
            // The tenant id comes from planning and is returned once the frame is applied.
            var planned = _state.TryPlanRegisterTenant(tenantName!, resolved!);
            if (!planned.IsSuccess(out uint tenantId, out IError? planError))
            {
                return Result.Error<uint>(planError!);
            }

            var payload = VectorWalCodec.EncodeRegisterTenant(
                tenantId,
                tenantName!.Value,
                resolved!.MaxRamBytes,
                resolved.MaxQps,
                resolved.MaxStorageBytes,
                resolved.DefaultTtlMilliseconds,
                resolved.MaxConcurrentOps);
            return AppendThenApply(VectorWalOp.RegisterTenant, payload, () => Result.Success(tenantId));
        });
    }

    public Result TrySetTenantBudgets(string tenantName, TenantBudgets budgets)
    {
        ArgumentNullException.ThrowIfNull(budgets);
        var resolvedBudgets = TenantBudgets.TryCreate(budgets.MaxRamBytes, budgets.MaxQps, budgets.MaxStorageBytes, budgets.DefaultTtlMilliseconds, budgets.MaxConcurrentOps);
        if (!resolvedBudgets.IsSuccess(out var resolved, out IError? budgetError))
        {
            return Result.Error(budgetError!);
        }

        return Write(() =>
        {
            var planned = _state.TryPlanSetTenantBudgets(tenantName, resolved!);
            if (planned.IsError(out IError? planError))
            {
                return Result.Error(planError!);
            }

            if (!_state.TryResolveTenantId(tenantName, out uint tenantId))
            {
                return Result.Error(VectorErrors.Tenant($"Unknown tenant '{tenantName}'."));
            }

            // Unchanged budgets write no frame.
            if (_state.TenantBudgetsMatch(tenantId, resolved!))
            {
                return Result.Success();
            }

            var payload = VectorWalCodec.EncodeSetTenantBudgets(
                tenantId,
                resolved!.MaxRamBytes,
                resolved.MaxQps,
                resolved.MaxStorageBytes,
                resolved.DefaultTtlMilliseconds,
                resolved.MaxConcurrentOps);
            return AppendThenApply(VectorWalOp.SetTenantBudgets, payload);
        });
    }

    public Result TryBindCollectionTenant(string collectionName, string tenantName)
    {
        return Write(() =>
        {
            var planned = _state.TryPlanBindCollectionTenant(collectionName, tenantName);
            if (planned.IsError(out IError? planError))
            {
                return Result.Error(planError!);
            }

            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            if (!_state.TryResolveTenantId(tenantName, out uint tenantId))
            {
                return Result.Error(VectorErrors.Tenant($"Unknown tenant '{tenantName}'."));
            }

            // Binding a collection to the tenant it already has is a no-op.
            if (_state.CollectionAlreadyBoundTo(entry!.CollectionId, tenantId))
            {
                return Result.Success();
            }

            var payload = VectorWalCodec.EncodeBindCollectionTenant(entry.CollectionId, tenantId);
            return AppendThenApply(VectorWalOp.BindCollectionTenant, payload);
        });
    }

    public Result<TenantUsageSnapshot> TryGetTenantUsage(string tenantName) => Read(() => _state.TryGetTenantUsage(tenantName));

    public Result<IReadOnlyList<TenantUsageSnapshot>> TryListTenantUsage() => Read(() => _state.TryListTenantUsage());

    /// <summary>
    /// latency shedding against the global search p95 cap, then tenant quota admission.
    /// </summary>
    private Result TryAdmitUnlocked(uint collectionId, long extraDenseBytes = 0L, long extraSparseBytes = 0L)
    {
        // A cap of zero or less turns latency shedding off.
        if (_maxSearchP95Milliseconds > 0d)
        {
            var (_, p95, _) = _searchLatency.GlobalQuantiles();
            // Example: a cap of 50 ms and a global p95 of 62.3 ms refuses the operation with
            // Overload. Upserts are shed too, because UpsertUnlocked and bulk planning call this
            // method.
            if (p95 > _maxSearchP95Milliseconds)
            {
                _metrics.Inc("belvonia_latency_shed_total", 1, []);
                var message = $"Search p95 {p95:0.#} ms exceeds admission cap {_maxSearchP95Milliseconds} ms. Hint: raise MaxSearchP95Milliseconds or reduce load.";
                RaiseBudgetAlert(collectionId, "latency", message);
                return Result.Error(VectorErrors.Overload(message));
            }
        }

        var budget = _state.TryAdmitCollection(collectionId, extraDenseBytes, extraSparseBytes);
        // Only an MVT_OVERLOAD refusal raises a tenant alert; other admission errors are returned
        // without one.
        if (budget.IsError(out IError? error) && error!.Code == "MVT_OVERLOAD")
        {
            RaiseBudgetAlert(collectionId, "tenant", error.Message);
        }

        return budget;
    }

    private void RaiseBudgetAlert(uint collectionId, string dimension, string message)
    {
        if (!_state.TryGetTenantNameForCollection(collectionId, out var tenant) || tenant is null)
        {
            // Collections with no tenant are reported under the name _unbound.
            tenant = "_unbound";
        }

        _budgetAlerts.OnBudgetExceeded(tenant, dimension, message);
    }

    private Result WithAdmission(uint collectionId, Func<Result> body, long extraDenseBytes = 0L, long extraSparseBytes = 0L)
    {
        var admitted = TryAdmitUnlocked(collectionId, extraDenseBytes, extraSparseBytes);
        if (admitted.IsError(out IError? error))
        {
            return Result.Error(error!);
        }

        // EnterQuery runs only after admission succeeds, and ExitQuery runs in finally, so the two
        // calls pair up even when the body throws.
        _state.EnterQuery(collectionId);
        try
        {
            return body();
        }
        finally
        {
            _state.ExitQuery(collectionId);
        }
    }

    private Result<T> WithAdmission<T>(uint collectionId, Func<Result<T>> body, long extraDenseBytes = 0L, long extraSparseBytes = 0L)
    {
        var admitted = TryAdmitUnlocked(collectionId, extraDenseBytes, extraSparseBytes);
        if (admitted.IsError(out IError? error))
        {
            return Result.Error<T>(error!);
        }

        _state.EnterQuery(collectionId);
        try
        {
            return body();
        }
        finally
        {
            _state.ExitQuery(collectionId);
        }
    }
}
