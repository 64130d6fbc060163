/*
 * Holds one point's id, dense vector and optional payload and sparse vector, storing the given
 * references as-is without copying or validation.
 */
using BelvoNia.Model;

namespace BelvoNia;

/// <summary>
/// One dense+payload+sparse slice for <see cref="IBelvoNiaMutations.TryUpsertBatch"/>.
/// </summary>
public sealed class VectorBulkUpsertItem
{
    public VectorBulkUpsertItem(
        ulong pointId,
        float[] dense,
        PayloadDocument? payload = null,
        SparseVector? sparse = null)
    {
        PointId = pointId;
        Dense = dense;
        Payload = payload;
        Sparse = sparse;
    }

    public ulong PointId { get; }
    public float[] Dense { get; }
    public PayloadDocument? Payload { get; }
    public SparseVector? Sparse { get; }
}
