using System.Collections.Immutable;
using System.Diagnostics;
using BelvoNia.Format;
using BelvoNia.Model;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Tenant registry beside VectorCollectionCatalog: ids, unique names, budgets, collection
/// bindings and admission. Queries run in parallel under read locks, so every member takes the
/// catalog's own lock.
/// </summary>
internal sealed class VectorTenantCatalog
{
    private readonly object _gate = new();
    private readonly Dictionary<uint, TenantState> _tenants = [];
    private readonly Dictionary<string, uint> _nameToId = new(StringComparer.Ordinal);
    private readonly Dictionary<uint, uint> _bindings = [];
    private uint _nextId;

    public IEnumerable<uint> TenantIds
    {
        get
        {
            lock (_gate)
            {
                return [.. _tenants.Keys];
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _tenants.Clear();
            _nameToId.Clear();
            _bindings.Clear();
            _nextId = 0;
        }
    }

    /// <summary>Loads the rows of a primary image without checks, like VectorCollectionCatalog.Seed.</summary>
    public void Seed(ImmutableArray<VectorTenantEntry> tenants, ImmutableArray<(uint CollectionId, uint TenantId)> bindings)
    {
        lock (_gate)
        {
            foreach (var row in tenants)
            {
                // Rows were validated when written; one that no longer validates falls back to
                // unlimited rather than failing the open.
                var created = TenantBudgets.TryCreate(row.MaxRamBytes, row.MaxQps, row.MaxStorageBytes, row.DefaultTtlMilliseconds, row.MaxConcurrentOps);
                var budgets = created.IsSuccess(out var valid, out _) ? valid : TenantBudgets.Unlimited;
                AddUnlocked(row.TenantId, row.Name, budgets);
            }

            foreach (var (collectionId, tenantId) in bindings)
            {
                _bindings[collectionId] = tenantId;
            }
        }
    }

    /// <summary>Checks the name is free and returns the id the tenant will get.</summary>
    public Result<uint> TryPlanRegister(TenantName name, TenantBudgets budgets)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(budgets);
        lock (_gate)
        {
            return _nameToId.ContainsKey(name.Value)
                ? Result.Error<uint>(VectorErrors.Tenant($"Tenant '{name.Value}' already exists. Hint: pick another name or use TrySetTenantBudgets."))
                : Result.Success(_nextId);
        }
    }

    public Result TryPlanSetBudgets(string tenantName, TenantBudgets budgets)
    {
        ArgumentNullException.ThrowIfNull(budgets);
        return TryResolveTenantId(tenantName, out _) ? Result.Success() : UnknownTenant(tenantName);
    }

    public Result TryPlanBind(uint collectionId, string tenantName) =>
        TryResolveTenantId(tenantName, out _) ? Result.Success() : UnknownTenant(tenantName);

    /// <summary>Replaying the same id and name again only refreshes the budgets.</summary>
    public Result ApplyRegister(uint tenantId, string name, TenantBudgets budgets)
    {
        ArgumentNullException.ThrowIfNull(budgets);
        lock (_gate)
        {
            var idTaken = _tenants.TryGetValue(tenantId, out var existing);
            var nameTaken = _nameToId.TryGetValue(name, out var owner);
            if ((idTaken && existing!.Name != name) || (nameTaken && owner != tenantId))
            {
                return Result.Error(VectorErrors.Tenant(
                    $"RegisterTenant '{name}' id={tenantId} clashes with an existing tenant. Hint: the WAL and primary disagree; restore from a backup."));
            }

            if (idTaken)
            {
                existing!.Budgets = budgets;
                return Result.Success();
            }

            AddUnlocked(tenantId, name, budgets);
            return Result.Success();
        }
    }

    public Result ApplySetBudgets(uint tenantId, TenantBudgets budgets)
    {
        ArgumentNullException.ThrowIfNull(budgets);
        lock (_gate)
        {
            if (!_tenants.TryGetValue(tenantId, out var tenant))
            {
                return Result.Error(VectorErrors.Tenant($"Unknown tenant_id {tenantId}. Hint: register the tenant first."));
            }

            tenant.Budgets = budgets;
            return Result.Success();
        }
    }

    /// <summary>Binds the collection to the tenant, replacing any earlier binding.</summary>
    public Result ApplyBind(uint collectionId, uint tenantId)
    {
        lock (_gate)
        {
            if (!_tenants.ContainsKey(tenantId))
            {
                return Result.Error(VectorErrors.Tenant($"Unknown tenant_id {tenantId}. Hint: register the tenant first."));
            }

            _bindings[collectionId] = tenantId;
            return Result.Success();
        }
    }

    /// <summary>Names are matched ordinally after trimming, as TenantName stores them.</summary>
    public bool TryResolveTenantId(string tenantName, out uint tenantId)
    {
        tenantId = 0;
        if (string.IsNullOrWhiteSpace(tenantName))
        {
            return false;
        }

        lock (_gate)
        {
            return _nameToId.TryGetValue(tenantName.Trim(), out tenantId);
        }
    }

    /// <summary>False for an unknown id; the outs are then an empty name and unlimited budgets.</summary>
    public bool TryGetRecord(uint tenantId, out string name, out TenantBudgets budgets)
    {
        lock (_gate)
        {
            if (_tenants.TryGetValue(tenantId, out var tenant))
            {
                name = tenant.Name;
                budgets = tenant.Budgets;
                return true;
            }
        }

        name = string.Empty;
        budgets = TenantBudgets.Unlimited;
        return false;
    }

    public bool TryGetTenantForCollection(uint collectionId, out uint tenantId)
    {
        lock (_gate)
        {
            return _bindings.TryGetValue(collectionId, out tenantId);
        }
    }

    public bool IsBoundToTenant(uint collectionId, string tenantName) =>
        TryResolveTenantId(tenantName, out var tenantId) &&
        TryGetTenantForCollection(collectionId, out var bound) &&
        bound == tenantId;

    /// <summary>Collection ids bound to the tenant, in id order.</summary>
    public IEnumerable<uint> CollectionsForTenant(uint tenantId)
    {
        lock (_gate)
        {
            return _bindings.Where(kv => kv.Value == tenantId).Select(kv => kv.Key).Order().ToArray();
        }
    }

    /// <summary>
    /// Admits one operation on the collection. An unbound collection always passes. The bound
    /// tenant refuses with an Overload error when the projected RAM or storage would pass its
    /// budget, when MaxConcurrentOps operations are already in flight, or when MaxQps operations
    /// were admitted in the last second (0 = unlimited). Admissions and refusals are counted.
    /// </summary>
    public Result TryAdmit(uint collectionId, long projectedRamBytes, long projectedStorageBytes)
    {
        lock (_gate)
        {
            if (!_bindings.TryGetValue(collectionId, out var tenantId) || !_tenants.TryGetValue(tenantId, out var tenant))
            {
                return Result.Success();
            }

            var budgets = tenant.Budgets;
            var now = Stopwatch.GetTimestamp();
            while (tenant.Window.Count > 0 && now - tenant.Window.Peek() >= Stopwatch.Frequency)
            {
                tenant.Window.Dequeue();
            }

            var reason =
                budgets.MaxRamBytes > 0 && projectedRamBytes > budgets.MaxRamBytes
                    ? $"RAM {projectedRamBytes} bytes would pass MaxRamBytes {budgets.MaxRamBytes}"
                : budgets.MaxStorageBytes > 0 && projectedStorageBytes > budgets.MaxStorageBytes
                    ? $"storage {projectedStorageBytes} bytes would pass MaxStorageBytes {budgets.MaxStorageBytes}"
                : budgets.MaxConcurrentOps > 0 && tenant.InFlight >= budgets.MaxConcurrentOps
                    ? $"{tenant.InFlight} operations in flight reach MaxConcurrentOps {budgets.MaxConcurrentOps}"
                : budgets.MaxQps > 0 && tenant.Window.Count >= budgets.MaxQps
                    ? $"{tenant.Window.Count} operations in the last second reach MaxQps {budgets.MaxQps}"
                : null;
            if (reason is not null)
            {
                tenant.Rejected++;
                return Result.Error(VectorErrors.Overload(
                    $"Tenant '{tenant.Name}' refused an operation: {reason}. Hint: raise the tenant budgets or retry later."));
            }

            tenant.Admitted++;
            if (budgets.MaxQps > 0)
            {
                tenant.Window.Enqueue(now);
            }

            return Result.Success();
        }
    }

    public void EnterQuery(uint collectionId)
    {
        lock (_gate)
        {
            if (TryGetBoundUnlocked(collectionId, out var tenant))
            {
                tenant.InFlight++;
            }
        }
    }

    public void ExitQuery(uint collectionId)
    {
        lock (_gate)
        {
            if (TryGetBoundUnlocked(collectionId, out var tenant) && tenant.InFlight > 0)
            {
                tenant.InFlight--;
            }
        }
    }

    public ImmutableArray<VectorTenantEntry> SnapshotTenants()
    {
        lock (_gate)
        {
            return [.. _tenants.OrderBy(kv => kv.Key).Select(kv => new VectorTenantEntry(
                kv.Key,
                kv.Value.Name,
                kv.Value.Budgets.MaxRamBytes,
                kv.Value.Budgets.MaxQps,
                kv.Value.Budgets.MaxStorageBytes,
                kv.Value.Budgets.DefaultTtlMilliseconds,
                kv.Value.Budgets.MaxConcurrentOps))];
        }
    }

    public ImmutableArray<(uint CollectionId, uint TenantId)> SnapshotBindings()
    {
        lock (_gate)
        {
            return [.. _bindings.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value))];
        }
    }

    /// <summary>Admitted and refused operations since the tenant was loaded; zeros for an unknown id.</summary>
    public (long TotalQuery, long RejectedQuery) SnapshotCounters(uint tenantId)
    {
        lock (_gate)
        {
            return _tenants.TryGetValue(tenantId, out var tenant) ? (tenant.Admitted, tenant.Rejected) : (0L, 0L);
        }
    }

    private void AddUnlocked(uint tenantId, string name, TenantBudgets budgets)
    {
        _tenants[tenantId] = new TenantState(name, budgets);
        _nameToId[name] = tenantId;
        // Ids are handed out in order and never reused.
        _nextId = Math.Max(_nextId, tenantId + 1);
    }

    private bool TryGetBoundUnlocked(uint collectionId, out TenantState tenant)
    {
        tenant = null!;
        return _bindings.TryGetValue(collectionId, out var tenantId) && _tenants.TryGetValue(tenantId, out tenant!);
    }

    private static Result UnknownTenant(string tenantName) =>
        Result.Error(VectorErrors.Tenant($"Unknown tenant '{tenantName}'. Hint: TryRegisterTenant first."));

    /// <summary>A tenant's row plus its live admission state.</summary>
    private sealed class TenantState(string name, TenantBudgets budgets)
    {
        public string Name { get; } = name;

        public TenantBudgets Budgets { get; set; } = budgets;

        public int InFlight { get; set; }

        public long Admitted { get; set; }

        public long Rejected { get; set; }

        /// <summary>Timestamps of operations admitted in the last second, oldest first.</summary>
        public Queue<long> Window { get; } = new();
    }
}
