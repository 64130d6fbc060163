namespace BelvoNia;

/// <summary>
/// Dense kNN result: point id with a higher-is-better score.
/// </summary>
public readonly struct VectorExactHit
{
    public VectorExactHit(ulong pointId, float score)
    {
        PointId = pointId;
        Score = score;
    }

    /// <summary>Point id.</summary>
    public ulong PointId { get; }

    /// <summary>Cosine, inner product, or negative L2 depending on distance metric.</summary>
    public float Score { get; }
}
