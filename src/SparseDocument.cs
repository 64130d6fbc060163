using BelvoNia.Model;

namespace BelvoNia;

/// <summary>A point id paired with its sparse vector.</summary>
public readonly struct SparseDocument
{
    /// <summary>
    /// Stores the id and the sparse vector as given.
    /// </summary>
    public SparseDocument(ulong pointId, SparseVector sparse)
    {
        PointId = pointId;
        Sparse = sparse;
    }

    public ulong PointId { get; }

    public SparseVector Sparse { get; }
}
