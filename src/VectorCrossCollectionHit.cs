namespace BelvoNia;

/// <summary>
/// One ranked point from a catalog-wide exact search.
/// </summary>
public readonly struct VectorCrossCollectionHit
{
    /// <summary>
    /// Score meaning follows the metric of the collection that produced the hit. The name is not
    /// validated.
    /// </summary>
    public VectorCrossCollectionHit(string collectionName, ulong pointId, float score)
    {
        CollectionName = collectionName;
        PointId = pointId;
        Score = score;
    }

    public string CollectionName { get; }
    public ulong PointId { get; }
    public float Score { get; }
}
