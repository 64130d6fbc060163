using System.Collections.Immutable;

namespace BelvoNia;

/// <summary>Immutable layout of shard collections on disk.</summary>
public sealed class VectorShardLayout
{
    /// <summary>Creates a layout from collection triples.</summary>
    public VectorShardLayout(ImmutableArray<(uint CollectionId, string Name, int PointCount)> collections) =>
        Collections = collections;

    /// <summary>Shard collections in creation order.</summary>
    public ImmutableArray<(uint CollectionId, string Name, int PointCount)> Collections { get; }
}
