namespace BelvoNia.Format;

/// <summary>WAL operation codes. Frames are replayed from disk, so a value is never changed or reused.</summary>
internal enum VectorWalOp : byte
{
    RegisterCollection = 1,
    UpsertPoint = 2,
    DeletePoint = 3,
    DefinePayloadField = 4,
    CreatePayloadIndex = 5,
    ConfigureHnsw = 6,
    SetAnnReady = 7,
    ConfigureIvf = 8,
    RegisterTenant = 9,
    SetTenantBudgets = 10,
    BindCollectionTenant = 11,
    ConfigureDiskAnn = 12,
    SetCollectionTier = 13,
    SetCollectionMemoryBudget = 14,
    SetPointExpiry = 15,
    DropCollection = 16,
    DeletePoints = 17,
    SetCostMode = 18,
}

/// <summary>Wire kind of a payload cell; equal to PayloadFieldKind member for member.</summary>
internal enum VectorPayloadKind : byte
{
    Utf8 = 1,
    Int64 = 2,
    Double = 3,
    Boolean = 4,
    DateTimeUnixMilliseconds = 5,
    Utf8Array = 6,
    Int64Array = 7,
}

/// <summary>Constants of the primary file format.</summary>
internal static class VectorFormatConstants
{
    /// <summary>ASCII magic at offset 0 of every primary.</summary>
    public const string PrimaryMagicAscii = "MISHVECT1";

    /// <summary>Fixed header size; sections start right after it.</summary>
    public const int HeaderByteLength = 512;

    public const int FormatVersion = 1;

    /// <summary>Sections written after the header, in TryEncode's parameter order.</summary>
    public const int SectionCount = 13;
}
