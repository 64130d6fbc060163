using BelvoNia.Model;

namespace BelvoNia;

/// <summary>
/// Per-collection cold-start lifecycle state (lives under the collection
/// write lock). Cold/Mapping are reported as Warming in the public tier vocabulary.
/// </summary>
internal sealed class VectorCollectionTierState
{
    /// <summary>
    /// Defaults: Hot tier, unlimited budget, lazy warmup. Mutate only while holding the
    /// collection's write lock.
    /// </summary>
    public VectorCollectionTierState(CollectionStorageTier tier = CollectionStorageTier.Hot,
        CollectionMemoryBudget? budget = null, AnnWarmupPolicy warmup = AnnWarmupPolicy.DemandDriven)
    {
        Tier = tier;
        // With no budget given, the collection gets an unlimited budget.
        Budget = budget ?? CollectionMemoryBudget.Unlimited;
        WarmupPolicy = warmup;
    }

    public CollectionStorageTier Tier { get; set; }
    public CollectionMemoryBudget Budget { get; set; }
    public AnnWarmupPolicy WarmupPolicy { get; set; }
}
