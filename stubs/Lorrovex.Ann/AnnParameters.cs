// Stand-in for the Lorrovex.Ann package, which no registry serves: the validated settings of its
// indexes.
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>HNSW settings: links per layer, beam widths and neighbour-selection switches.</summary>
public sealed class AnnHnswParameters
{
    private AnnHnswParameters(int m, int efConstruction, int efSearch, bool extendCandidates, bool extendPrune, bool keepPrunedConnections)
    {
        M = m;
        EfConstruction = efConstruction;
        EfSearch = efSearch;
        ExtendCandidates = extendCandidates;
        ExtendPrune = extendPrune;
        KeepPrunedConnections = keepPrunedConnections;
    }

    public static AnnHnswParameters Default { get; } = new(16, 200, 64, false, true, false);

    /// <summary>Links per node on the upper layers; layer 0 keeps twice as many.</summary>
    public int M { get; }

    public int EfConstruction { get; }

    public int EfSearch { get; }

    /// <summary>Selection also considers the candidates' own neighbours.</summary>
    public bool ExtendCandidates { get; }

    /// <summary>Selection prunes candidates closer to a chosen neighbour than to the node.</summary>
    public bool ExtendPrune { get; }

    /// <summary>Pruned candidates fill the remaining links.</summary>
    public bool KeepPrunedConnections { get; }

    public static Result<AnnHnswParameters> TryCreate(int m, int efConstruction, int efSearch,
        bool extendCandidates, bool extendPrune, bool keepPrunedConnections)
    {
        if (m < 1 || efConstruction < 1 || efSearch < 1)
        {
            return Result.Error<AnnHnswParameters>(AnnErrors.Argument(
                $"HNSW sizes must be positive (m={m}, efConstruction={efConstruction}, efSearch={efSearch})."));
        }

        return Result.Success(new AnnHnswParameters(m, efConstruction, efSearch, extendCandidates, extendPrune, keepPrunedConnections));
    }
}

/// <summary>IVF settings: coarse lists built and lists probed per query.</summary>
public sealed class AnnIvfParameters
{
    private AnnIvfParameters(int nlist, int nprobe)
    {
        Nlist = nlist;
        Nprobe = nprobe;
    }

    public static AnnIvfParameters Default { get; } = new(64, 8);

    public int Nlist { get; }

    public int Nprobe { get; }

    public static Result<AnnIvfParameters> TryCreate(int nlist, int nprobe)
    {
        if (nlist < 1 || nprobe < 1)
        {
            return Result.Error<AnnIvfParameters>(AnnErrors.Argument($"IVF sizes must be positive (nlist={nlist}, nprobe={nprobe})."));
        }

        return Result.Success(new AnnIvfParameters(nlist, nprobe));
    }
}

/// <summary>Product-quantization settings: equal subspaces, each with its own codebook.</summary>
public sealed class AnnPqParameters
{
    /// <summary>Codes are stored as one byte per subspace.</summary>
    public const int MaxCodebookSize = 256;

    private AnnPqParameters(int subspaces, int codebookSize, bool residual)
    {
        Subspaces = subspaces;
        CodebookSize = codebookSize;
        Residual = residual;
    }

    public int Subspaces { get; }

    public int CodebookSize { get; }

    /// <summary>Codes quantize the vector minus its coarse centroid.</summary>
    public bool Residual { get; }

    public static Result<AnnPqParameters> TryCreate(int subspaces, int codebookSize, bool residual)
    {
        if (subspaces < 1 || codebookSize < 1 || codebookSize > MaxCodebookSize)
        {
            return Result.Error<AnnPqParameters>(AnnErrors.Argument(
                $"PQ needs subspaces >= 1 and codebookSize in 1..{MaxCodebookSize} (got {subspaces}, {codebookSize})."));
        }

        return Result.Success(new AnnPqParameters(subspaces, codebookSize, residual));
    }
}

/// <summary>DiskANN (Vamana) settings: graph degree, pruning slack and search list size.</summary>
public sealed class AnnDiskAnnParameters
{
    private AnnDiskAnnParameters(int maxDegree, float alpha, int beamWidth)
    {
        MaxDegree = maxDegree;
        Alpha = alpha;
        BeamWidth = beamWidth;
    }

    public static AnnDiskAnnParameters Default { get; } = new(32, 1.2f, 64);

    public int MaxDegree { get; }

    public float Alpha { get; }

    public int BeamWidth { get; }

    public static Result<AnnDiskAnnParameters> TryCreate(int maxDegree, float alpha, int beamWidth)
    {
        if (maxDegree < 1 || beamWidth < 1 || !(alpha >= 1f) || float.IsInfinity(alpha))
        {
            return Result.Error<AnnDiskAnnParameters>(AnnErrors.Argument(
                $"DiskANN needs positive sizes and alpha >= 1 (maxDegree={maxDegree}, alpha={alpha}, beamWidth={beamWidth})."));
        }

        return Result.Success(new AnnDiskAnnParameters(maxDegree, alpha, beamWidth));
    }
}
