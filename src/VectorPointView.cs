using BelvoNia.Model;

namespace BelvoNia;

/// <summary>Point record with resolved payload (upsert argument).</summary>
public sealed class VectorPointView
{
    /// <summary>Creates a payload-resolved point.</summary>
    public VectorPointView(ulong pointId, uint collectionId, float[] dense, PayloadDocument payload, SparseVector? sparse = null)
    {
        PointId = pointId;
        CollectionId = collectionId;
        // The array is stored by reference, so later writes by the caller change this view.
        Dense = dense;
        Payload = payload;
        // A null sparse argument becomes the empty vector, so Sparse is never null.
        Sparse = sparse ?? SparseVector.Empty;
    }

    /// <summary>Stable point identity.</summary>
    public ulong PointId { get; }

    /// <summary>Owning collection.</summary>
    public uint CollectionId { get; }

    /// <summary>Dense embedding slice.</summary>
    public float[] Dense { get; }

    /// <summary>Resolved payload dictionary.</summary>
    public PayloadDocument Payload { get; }

    /// <summary>Optional sparse lexical signal used for hybrid fusion.</summary>
    public SparseVector Sparse { get; }
}
