/*
 * Stores the cost mode that search paths read to choose exact scans over ANN graphs, and offers an
 * upsert that embeds text before storing it. The mode reads as CostOptimized whenever the live
 * state says so. Otherwise it comes from the _costMode field, which is updated only after the
 * SetCostMode frame is applied.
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
    /// <summary>
    /// Runs under WriteBypassDrain, so the mode can be changed while the database is draining.
    /// </summary>
    public Result TrySetCostMode(VectorCostMode mode) => WriteBypassDrain(() =>
    {
        if (!Enum.IsDefined(mode))
        {
            return Result.Error(VectorErrors.Argument($"Unknown cost mode {(byte)mode}. Hint: LatencyOptimized or CostOptimized."));
        }

        // Example: state CostOptimized with field LatencyOptimized gives CostOptimized, so asking
        // for CostOptimized again writes nothing.
        var current = _state.CostMode == VectorCostMode.CostOptimized ? VectorCostMode.CostOptimized : _costMode;
        if (current == mode)
        {
            return Result.Success();
        }

        var payload = VectorWalCodec.EncodeSetCostMode((byte)mode);
        var applied = AppendThenApply(VectorWalOp.SetCostMode, payload);
        if (applied.IsError(out IError? error))
        {
            return Result.Error(error!);
        }

        _costMode = mode;
        _metrics.Set("belvonia_cost_mode", (int)mode, []);
        return Result.Success();
    });

    public Result<VectorCostMode> TryGetCostMode() => Read(() =>
        Result.Success(_state.CostMode == VectorCostMode.CostOptimized ? VectorCostMode.CostOptimized : _costMode));

    /// <summary>embeds <paramref name="content"/> with registered shape, then delegates to <see cref="TryUpsert"/> (+ optional expiry).</summary>
    public Result TryUpsertVectorized(
        ulong pointId,
        string collectionName,
        string content,
        IVectorizerPort vectorizer,
        PayloadDocument? payload = null,
        SparseVector? sparse = null,
        long? expiresAtUnixMilliseconds = null)
    {
        // Each of the three steps below takes its own lock, so resolving, upserting and setting
        // the expiry are not one atomic change. A failed expiry leaves the upserted point stored.
        ArgumentNullException.ThrowIfNull(vectorizer);
        ArgumentNullException.ThrowIfNull(content);
        var resolved = Read(() => _state.TryResolveCollection(collectionName));
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
        {
            return Result.Error(resolveError!);
        }

        // The vectorizer runs with no lock held and receives the collection's dimensions and
        // metric.
        var embedded = vectorizer.TryVectorize(content, entry!.Dimensions, (AnnMetric)entry.Metric);
        if (!embedded.IsSuccess(out float[]? dense, out IError? embedError))
        {
            return Result.Error(embedError!);
        }

        var upserted = TryUpsert(pointId, collectionName, dense!, payload, sparse);
        if (upserted.IsError(out IError? upsertError))
        {
            return Result.Error(upsertError!);
        }

        return !expiresAtUnixMilliseconds.HasValue
            ? Result.Success()
            : TrySetPointExpiry(pointId, collectionName, expiresAtUnixMilliseconds.Value);
    }
}
