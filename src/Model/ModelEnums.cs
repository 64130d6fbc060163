namespace BelvoNia.Model;

/// <summary>Where a collection's ANN index lives. Stored as a byte; values never change.</summary>
public enum CollectionStorageTier : byte
{
    /// <summary>Resident and ready.</summary>
    Hot = 0,

    /// <summary>Resident, warmed back from Cold.</summary>
    Warm = 1,

    /// <summary>Resident bytes freed; rebuilt on warmup.</summary>
    Cold = 2,
}

/// <summary>How a Cold collection comes back. Stored as a byte; values never change.</summary>
public enum AnnWarmupPolicy : byte
{
    /// <summary>The first search that needs the index builds it back.</summary>
    DemandDriven = 0,

    /// <summary>Only an explicit warm builds it back; searches fail until then.</summary>
    Eager = 1,
}

/// <summary>Declared kind of a payload field; equal to VectorPayloadKind member for member.</summary>
public enum PayloadFieldKind : byte
{
    Utf8String = 1,
    Int64 = 2,
    Double = 3,
    Boolean = 4,
    DateTimeUnixMilliseconds = 5,
    Utf8StringArray = 6,
    Int64Array = 7,
}

/// <summary>Whether searches may use ANN indexes (latency) or always go exact (cost).</summary>
public enum VectorCostMode : int
{
    LatencyOptimized = 0,
    CostOptimized = 1,
}

/// <summary>What a collection holds. Stored as a byte; values never change.</summary>
public enum VectorModality : byte
{
    Unknown = 0,
    Dense = 1,
    Sparse = 2,
}

/// <summary>How hybrid search fuses its dense and sparse lanes.</summary>
public enum VectorFusionKind
{
    /// <summary>Reciprocal rank fusion.</summary>
    Rrf = 0,

    /// <summary>Weighted sum of the lanes' scores.</summary>
    Weighted = 1,
}
