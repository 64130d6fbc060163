using System.Collections.Immutable;

namespace BelvoNia.Format;

/// <summary>
/// A registered collection; Metric and Modality are the enums' byte values. A dropped collection
/// keeps its row, marked Dropped, so ids stay stable across checkpoints.
/// </summary>
public sealed record VectorCatalogEntry(uint CollectionId, string Name, uint Dimensions, byte Metric, byte Modality)
{
    public bool Dropped { get; init; }
}

/// <summary>A point's dense row.</summary>
public sealed record VectorPointRecord(ulong PointId, uint CollectionId, float[] Dense);

/// <summary>What the loader validated at the start of a primary.</summary>
public sealed class VectorFileHeader(string magic, int formatVersion, ImmutableArray<int> sectionCounts)
{
    public string Magic { get; } = magic;

    public int FormatVersion { get; } = formatVersion;

    /// <summary>Rows in each section, in section order.</summary>
    public ImmutableArray<int> SectionCounts { get; } = sectionCounts;
}

/// <summary>A point's payload cells; CollectionId is null in images written before collections.</summary>
internal sealed record VectorPayloadRecord(ulong PointId, ImmutableArray<VectorPayloadCell> Cells, uint? CollectionId);

internal sealed record VectorPayloadSchemaEntry(uint CollectionId, string FieldName, VectorPayloadKind Kind);

internal sealed record VectorSparsePointRecord(ulong PointId, ImmutableArray<(string Term, float Weight)> Terms, uint? CollectionId);

/// <summary>A point's expiry; 0 or less means none.</summary>
internal sealed record VectorTtlEntry(ulong PointId, long ExpiresAtUnixMilliseconds, uint? CollectionId);

internal sealed record VectorHnswConfigEntry(uint CollectionId, int M, int EfConstruction, int EfSearch, bool Ready,
    bool ExtendCandidates, bool ExtendPrune, bool KeepPrunedConnections);

internal sealed record VectorIvfConfigEntry(uint CollectionId, int Nlist, int Nprobe, int Subspaces, int CodebookSize,
    bool Residual, bool Ready)
{
    public bool HasPq => Subspaces > 0;
}

internal sealed record VectorDiskAnnConfigEntry(uint CollectionId, int MaxDegree, float Alpha, int BeamWidth,
    int Subspaces, int CodebookSize, bool Ready)
{
    public bool HasPq => Subspaces > 0;
}

internal sealed record VectorTierConfigEntry(uint CollectionId, byte Tier, long MaxAnnResidentBytes, byte WarmupPolicy);

internal sealed record VectorTenantEntry(uint TenantId, string Name, long MaxRamBytes, double MaxQps,
    long MaxStorageBytes, long DefaultTtlMilliseconds, int MaxConcurrentOps);
