/*
 * Configures DiskANN, storage tier, warm-up policy and the ANN memory budget per collection. Each
 * change is one WAL frame, written under the catalog write lock after planning and a no-op check.
 * Warm and evict are shorthands for setting a tier with a fixed warm-up policy. The tier and
 * resident-size queries read the live state under the catalog read lock.
 */
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Model;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    public Result TryConfigureDiskAnn(string collectionName, AnnDiskAnnParameters? parameters = null, AnnPqParameters? pqParameters = null)
    {
        var knobs = parameters ?? AnnDiskAnnParameters.Default;
        return Write(() =>
        {
            var planned = _state.TryPlanConfigureDiskAnn(collectionName, knobs, pqParameters);
            if (planned.IsError(out IError? planError))
            {
                return Result.Error(planError!);
            }

            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            // The no-op shortcut applies only when no PQ is requested; a request with PQ
            // parameters always writes a frame.
            if (pqParameters is null &&
                _state.TryGetDiskAnnHost(entry!.CollectionId, out VectorCollectionDiskAnnHost? existing) &&
                DiskAnnConfigureMatches(existing, knobs))
            {
                return Result.Success();
            }

            // Without PQ parameters, zero subspaces and zero codebook size are encoded.
            var payload = VectorWalCodec.EncodeConfigureDiskAnn(
                entry!.CollectionId,
                knobs.MaxDegree,
                knobs.Alpha,
                knobs.BeamWidth,
                pqParameters?.Subspaces ?? 0,
                pqParameters?.CodebookSize ?? 0);
            return AppendThenApply(VectorWalOp.ConfigureDiskAnn, payload);
        });
    }

    public Result TrySetCollectionTier(
        string collectionName,
        CollectionStorageTier tier,
        AnnWarmupPolicy? warmup = null) => Write(() =>
    {
        // Without a warm-up policy, DemandDriven is used, and that policy takes part in the no-op
        // comparison.
        var effectiveWarmup = warmup ?? AnnWarmupPolicy.DemandDriven;
        var planned = _state.TryPlanSetTier(collectionName, tier, effectiveWarmup);
        if (planned.IsError(out IError? planError))
        {
            return Result.Error(planError!);
        }

        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
        {
            return Result.Error(resolveError!);
        }

        // The same tier and warm-up policy writes nothing.
        if (_state.CollectionTierMatches(entry!.CollectionId, tier, effectiveWarmup))
        {
            return Result.Success();
        }

        var payload = VectorWalCodec.EncodeSetCollectionTier(entry.CollectionId, (byte)tier, (byte)effectiveWarmup);
        return AppendThenApply(VectorWalOp.SetCollectionTier, payload);
    });

    public Result TrySetCollectionMemoryBudget(string collectionName, CollectionMemoryBudget budget)
    {
        ArgumentNullException.ThrowIfNull(budget);
        // The budget is rebuilt through TryCreate, so its value is validated before the lock is
        // taken.
        var resolvedBudget = CollectionMemoryBudget.TryCreate(budget.MaxAnnResidentBytes);
        if (!resolvedBudget.IsSuccess(out var effective, out IError? budgetError))
        {
            return Result.Error(budgetError!);
        }

        return Write(() =>
        {
            var planned = _state.TryPlanSetMemoryBudget(collectionName, effective!);
            if (planned.IsError(out IError? planError))
            {
                return Result.Error(planError!);
            }

            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            if (_state.CollectionMemoryBudgetMatches(entry!.CollectionId, effective!.MaxAnnResidentBytes))
            {
                return Result.Success();
            }

            var payload = VectorWalCodec.EncodeSetCollectionMemoryBudget(entry.CollectionId, effective.MaxAnnResidentBytes);
            return AppendThenApply(VectorWalOp.SetCollectionMemoryBudget, payload);
        });
    }

    /// <summary>
    /// Matches only a ready host without PQ whose degree, alpha and beam width equal the request.
    /// Alpha is compared with float Equals.
    /// </summary>
    private static bool DiskAnnConfigureMatches(VectorCollectionDiskAnnHost? host, AnnDiskAnnParameters knobs)
    {
        return host is not null &&
            host.Ready &&
            host.PqParameters is null &&
            host.Parameters.MaxDegree == knobs.MaxDegree &&
            host.Parameters.Alpha.Equals(knobs.Alpha) &&
            host.Parameters.BeamWidth == knobs.BeamWidth;
    }

    /// <summary>
    /// Sets the Warm tier with the Eager warm-up policy, so it writes a frame whenever either
    /// setting differs from the current one.
    /// </summary>
    public Result TryWarmCollection(string collectionName) =>
        TrySetCollectionTier(collectionName, CollectionStorageTier.Warm, AnnWarmupPolicy.Eager);

    /// <summary>
    /// Sets the Cold tier with the DemandDriven warm-up policy.
    /// </summary>
    public Result TryEvictCollection(string collectionName) =>
        TrySetCollectionTier(collectionName, CollectionStorageTier.Cold, AnnWarmupPolicy.DemandDriven);

    public Result<CollectionStorageTier> TryGetCollectionTier(string collectionName) => Read(() =>
    {
        // The tier is resolved by name in the live state; an unknown name returns that lookup's
        // error.
        var resolved = _state.TryGetCollectionTier(collectionName, out var tier);
        return resolved.IsError(out IError? error)
            ? Result.Error<CollectionStorageTier>(error!)
            : Result.Success(tier);
    });

    public Result<long> TryEstimateTotalResidentAnnBytes() => Read(() =>
        Result.Success(_state.EstimateTotalResidentAnnBytes()));
}
