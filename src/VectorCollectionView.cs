using Lorrovex.Ann;
using BelvoNia.Model;

namespace BelvoNia;

/// <summary>
/// Shard-shaped read surface for a registered vector collection.
/// A collection is the unit of ingest, ANN serving, introspection, and future shard assignment.
/// </summary>
public sealed class VectorCollectionView
{
    /// <summary>
    /// Values are stored as given. Dimensions and name are not checked against the catalog.
    /// </summary>
    public VectorCollectionView(
        uint collectionId,
        string name,
        uint dimensions,
        AnnMetric metric,
        VectorModality modality = VectorModality.Dense)
    {
        CollectionId = collectionId;
        Name = name;
        Dimensions = dimensions;
        Metric = metric;
        Modality = modality;
    }

    public uint CollectionId { get; }
    public string Name { get; }
    public uint Dimensions { get; }
    public AnnMetric Metric { get; }
    public VectorModality Modality { get; }
}
