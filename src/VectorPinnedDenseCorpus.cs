namespace BelvoNia;

/// <summary>Dense slabs, their dimensions and the points that reference them.</summary>
internal readonly struct VectorPinnedDenseCorpus
{
    /// <summary>
    /// The three collections are held by reference, so changes made by the caller remain visible
    /// through this struct.
    /// </summary>
    public VectorPinnedDenseCorpus(Dictionary<uint, float[]> slabs, Dictionary<uint, int> dimensions, List<(ulong, uint, int)> points)
    {
        Slabs = slabs;
        Dimensions = dimensions;
        Points = points;
    }

    public Dictionary<uint, float[]> Slabs { get; }

    public Dictionary<uint, int> Dimensions { get; }

    public List<(ulong, uint, int)> Points { get; }
}
