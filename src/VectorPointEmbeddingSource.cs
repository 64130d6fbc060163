/*
 * Copies one point's dense embedding into a caller's buffer for the ANN layer and reports failures
 * as error results. The point must exist in the shared live state and belong to the configured
 * collection.
 */
using Lorrovex.Ann;
using BelvoNia.Format;
using Robotico.Result;
using RoboticoResult = Robotico.Result.Result;

namespace BelvoNia;

internal sealed class VectorPointEmbeddingSource : IAnnEmbeddingSource
{
    private readonly VectorLiveState _state;
    private readonly uint _collectionId;

    public VectorPointEmbeddingSource(VectorLiveState state, uint collectionId)
    {
        _state = state;
        _collectionId = collectionId;
    }

    public RoboticoResult TryCopyDense(ulong id, Span<float> destination)
    {
        var point = _state.TryGet(id);
        if (!point.IsSuccess(out var record, out var error))
            return RoboticoResult.Error(error);

        if (record.CollectionId != _collectionId)
            return RoboticoResult.Error(AnnErrors.Argument($"Point {id} is not in collection_id {_collectionId}."));

        // The live state's own copy is tried first. The record's Dense array is only a fallback,
        // and only on that path is its length checked against the buffer.
        if (_state.TryCopyDense(_collectionId, id, destination))
            return RoboticoResult.Success();

        if (record.Dense.Length != destination.Length)
            return RoboticoResult.Error(AnnErrors.Dimension($"Point {id} dims {record.Dense.Length} != buffer {destination.Length}."));

        record.Dense.CopyTo(destination);
        return RoboticoResult.Success();
    }
}
