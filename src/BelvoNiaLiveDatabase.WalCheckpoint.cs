using Lorrovex.Ann;
using BelvoNia.Model;
using BelvoNia.Storage;
using Robotico.Result;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    /// <summary>WAL appends made since construction (a batch append counts once).</summary>
    public long WalAppendCount => Volatile.Read(ref _walAppendCount);

    public int CollectionCount => Read(() => _state.CollectionCount);

    public int PointCount => Read(() => _state.PointCount);

    private Result<IReadOnlyList<VectorCollectionView>> ListCollectionsUnlocked()
    {
        var views = new List<VectorCollectionView>(_state.CollectionCount);
        foreach (var entry in _state.Collections)
        {
            if (_state.IsDropped(entry.CollectionId))
            {
                continue;
            }

            views.Add(new VectorCollectionView(entry.CollectionId, entry.Name, entry.Dimensions, (AnnMetric)entry.Metric, (VectorModality)entry.Modality));
        }

        return Result.Success<IReadOnlyList<VectorCollectionView>>(views);
    }

    internal Result ReplayWalUnlocked()
    {
        // Replays the WAL on top of the seeded state. The cost mode is then copied from the
        // replayed state. A frame refused with MVT_OVERLOAD (a residency budget exceeded) has
        // already left its state change in place, the tier rewritten to Cold, as it did live, so
        // replay goes on.
        var replayed = VectorWal.Replay(_files, _walPath, (op, payload) =>
            _state.ApplyWal(op, payload) is var applied && applied.IsError(out var error) && error!.Code == "MVT_OVERLOAD"
                ? Result.Success()
                : applied);
        _costMode = _state.CostMode;
        return replayed;
    }
}
