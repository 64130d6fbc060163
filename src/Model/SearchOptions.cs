namespace BelvoNia.Model;

/// <summary>BM25 knobs: term-frequency saturation K1 and length normalization B.</summary>
public sealed class VectorBm25Parameters
{
    public static VectorBm25Parameters Default { get; } = new();

    public double K1 { get; init; } = 1.2;

    public double B { get; init; } = 0.75;
}

/// <summary>How hybrid search fuses its lanes and how many candidates each lane brings.</summary>
public sealed class VectorHybridOptions
{
    public static VectorHybridOptions Default { get; } = new();

    public VectorFusionKind Fusion { get; init; } = VectorFusionKind.Rrf;

    /// <summary>The k0 of reciprocal rank fusion: each lane adds 1 / (k0 + rank).</summary>
    public int RrfK { get; init; } = 60;

    public float DenseWeight { get; init; } = 1f;

    public float SparseWeight { get; init; } = 1f;

    public int CandidateLimit { get; init; } = 100;
}
