/*
 * Turns a full store state into one byte array and back. TryEncode writes the fixed header, then
 * hands each section's rows to a per-section lambda that writes fields through the shared
 * WireWriter. TryDecode validates the header, then reads the sections in the same order with a
 * WireReader that latches its first failure. Each section's row count is checked against the bytes
 * left before any rows are allocated. The encode and decode lambdas of a section must list the
 * same fields in the same order and width, or every later section is misread.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using static BelvoNia.Format.VectorWalCodec;

namespace BelvoNia.Format;

/// <summary>
/// The primary (<c>.mvec</c>) image. A 512-byte header holds the ASCII magic at offset 0, the format
/// version (int32) at offset 16 and the row count (int32) of each of the 13 sections from offset 20;
/// the rest of the header is zero. The sections follow at offset 512 in <see cref="TryEncode"/>'s
/// parameter order, rows back to back, little-endian, in the WAL codec's encoding.
/// </summary>
internal static class VectorPrimaryImage
{
    /// <summary>
    /// The 9-character magic is followed by 7 zero bytes, so the version starts at 16.
    /// </summary>
    private const int VersionOffset = 16;
    private const int CountsOffset = 20;
    /// <summary>
    /// 20 + 13 × 4 = 72. Bytes 72 to 511 are reserved and must be zero.
    /// </summary>
    private const int CountsEnd = CountsOffset + (VectorFormatConstants.SectionCount * sizeof(int));

    /// <summary>
    /// Indexed by section position, only to name a section in error messages. It must stay in the
    /// same order as the sections.
    /// </summary>
    private static readonly string[] SectionNames =
    [
        "collections", "points", "payload schema", "payloads", "indexed fields", "HNSW configs", "IVF configs",
        "sparse points", "tenants", "tenant bindings", "DiskANN configs", "tier configs", "TTL entries",
    ];

    /// <summary>
    /// A custom delegate is needed because each row reader takes the ref struct reader by ref,
    /// which Func cannot express.
    /// </summary>
    private delegate T RowReader<T>(ref WireReader r);

    /// <summary>Everything a primary holds, as read back by <see cref="TryDecode"/>.</summary>
    internal sealed record Snapshot(
        VectorFileHeader Header,
        ImmutableArray<VectorCatalogEntry> Collections,
        ImmutableArray<VectorPointRecord> Points,
        ImmutableArray<VectorPayloadSchemaEntry> PayloadSchema,
        ImmutableArray<VectorPayloadRecord> Payloads,
        ImmutableArray<(uint CollectionId, string FieldName)> IndexedFields,
        ImmutableArray<VectorHnswConfigEntry> HnswConfigs,
        ImmutableArray<VectorIvfConfigEntry> IvfConfigs,
        ImmutableArray<VectorSparsePointRecord> SparsePoints,
        ImmutableArray<VectorTenantEntry> Tenants,
        ImmutableArray<(uint CollectionId, uint TenantId)> TenantBindings,
        ImmutableArray<VectorDiskAnnConfigEntry> DiskAnnConfigs,
        ImmutableArray<VectorTierConfigEntry> TierConfigs,
        ImmutableArray<VectorTtlEntry> TtlEntries);

    /// <summary>Encodes a whole image; a missing section is written empty.</summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points,
        IReadOnlyList<VectorPayloadSchemaEntry>? payloadSchema = null,
        IReadOnlyList<VectorPayloadRecord>? payloads = null,
        IReadOnlyList<(uint CollectionId, string FieldName)>? indexedFields = null,
        IReadOnlyList<VectorHnswConfigEntry>? hnswConfigs = null,
        IReadOnlyList<VectorIvfConfigEntry>? ivfConfigs = null,
        IReadOnlyList<VectorSparsePointRecord>? sparsePoints = null,
        IReadOnlyList<VectorTenantEntry>? tenants = null,
        IReadOnlyList<(uint CollectionId, uint TenantId)>? tenantBindings = null,
        IReadOnlyList<VectorDiskAnnConfigEntry>? diskAnnConfigs = null,
        IReadOnlyList<VectorTierConfigEntry>? tierConfigs = null,
        IReadOnlyList<VectorTtlEntry>? ttlEntries = null)
    {
        // Only these two lists are required. Any other list left null gets count 0 in the header
        // and writes no rows.
        if (collections is null || points is null)
            return Result.Error<byte[]>(VectorErrors.Argument("Collections and points are required. Hint: pass empty lists."));

        // This order is the section order on disk. It must match the Rows calls below, TryDecode's
        // reads and SectionNames.
        int[] counts =
        [
            collections.Count, points.Count, payloadSchema?.Count ?? 0, payloads?.Count ?? 0, indexedFields?.Count ?? 0,
            hnswConfigs?.Count ?? 0, ivfConfigs?.Count ?? 0, sparsePoints?.Count ?? 0, tenants?.Count ?? 0,
            tenantBindings?.Count ?? 0, diskAnnConfigs?.Count ?? 0, tierConfigs?.Count ?? 0, ttlEntries?.Count ?? 0,
        ];

        // This is a lower bound that sizes the first buffer and rejects obvious overflow early;
        // payloads and other sections are not counted, and the buffer grows past it. Example: 2
        // collections and 1000 points of 128 floats give 512 + 64 + 16000 + 512000 = 528576 bytes.
        long estimate = VectorFormatConstants.HeaderByteLength + (collections.Count * 32L) + (points.Count * 16L);
        for (var i = 0; i < points.Count; i++)
            estimate += points[i].Dense.Length * (long)sizeof(float);
        if (estimate > Array.MaxLength)
            return TooLarge();

        try
        {
            // The cast cannot truncate, since the estimate was just checked against
            // Array.MaxLength.
            var w = new WireWriter((int)estimate);
            foreach (var ch in VectorFormatConstants.PrimaryMagicAscii)
                w.U8((byte)ch);
            w.Zeros(VersionOffset - VectorFormatConstants.PrimaryMagicAscii.Length).I32(VectorFormatConstants.FormatVersion);
            foreach (var count in counts)
                w.I32(count);
            // Zero-fills up to byte 512 so the first section starts there. TryDecode rejects any
            // non-zero byte in this range.
            w.Zeros(VectorFormatConstants.HeaderByteLength - CountsEnd);

            // Unlike the WAL's RegisterCollection payload, this row also carries Dropped as a
            // trailing bool.
            Rows(w, collections, static (w, c) => w.U32(c.CollectionId).Str(c.Name).U32(c.Dimensions).U8(c.Metric).U8(c.Modality).Bool(c.Dropped));
            Rows(w, points, static (w, p) => w.U64(p.PointId).U32(p.CollectionId).Floats(p.Dense));
            Rows(w, payloadSchema, static (w, s) => w.U32(s.CollectionId).Str(s.FieldName).U8((byte)s.Kind));
            // A default Cells array is written as count 0. CollectionId goes out as a presence
            // byte plus, when set, 4 bytes.
            Rows(w, payloads, static (w, p) => w.U64(p.PointId).Cells(p.Cells.IsDefault ? [] : p.Cells.AsSpan()).OptU32(p.CollectionId));
            Rows(w, indexedFields, static (w, f) => w.U32(f.CollectionId).Str(f.FieldName));
            Rows(w, hnswConfigs, static (w, h) => w.U32(h.CollectionId).I32(h.M).I32(h.EfConstruction).I32(h.EfSearch)
                .Bool(h.Ready).Bool(h.ExtendCandidates).Bool(h.ExtendPrune).Bool(h.KeepPrunedConnections));
            Rows(w, ivfConfigs, static (w, c) => w.U32(c.CollectionId).I32(c.Nlist).I32(c.Nprobe).I32(c.Subspaces)
                .I32(c.CodebookSize).Bool(c.Residual).Bool(c.Ready));
            Rows(w, sparsePoints, static (w, s) => w.U64(s.PointId).Terms(s.Terms.IsDefault ? [] : s.Terms).OptU32(s.CollectionId));
            Rows(w, tenants, static (w, t) => w.U32(t.TenantId).Str(t.Name).I64(t.MaxRamBytes).F64(t.MaxQps)
                .I64(t.MaxStorageBytes).I64(t.DefaultTtlMilliseconds).I32(t.MaxConcurrentOps));
            Rows(w, tenantBindings, static (w, b) => w.U32(b.CollectionId).U32(b.TenantId));
            Rows(w, diskAnnConfigs, static (w, d) => w.U32(d.CollectionId).I32(d.MaxDegree).F32(d.Alpha).I32(d.BeamWidth)
                .I32(d.Subspaces).I32(d.CodebookSize).Bool(d.Ready));
            Rows(w, tierConfigs, static (w, t) => w.U32(t.CollectionId).U8(t.Tier).I64(t.MaxAnnResidentBytes).U8(t.WarmupPolicy));
            Rows(w, ttlEntries, static (w, t) => w.U64(t.PointId).I64(t.ExpiresAtUnixMilliseconds).OptU32(t.CollectionId));
            return Result.Success(w.ToArray());
        }
        catch (OutOfMemoryException)
        {
            // ArrayBufferWriter refuses to grow past Array.MaxLength.
            return TooLarge();
        }
    }

    /// <summary>Reads an image back; anything but a whole, well-formed image is a <c>Format</c> error.</summary>
    internal static Result<Snapshot> TryDecode(ReadOnlySpan<byte> bytes)
    {
        var headerLength = VectorFormatConstants.HeaderByteLength;
        // Checked first, so the fixed-offset slices below are all within the span.
        if (bytes.Length < headerLength)
            return Fail($"The primary is {bytes.Length} bytes, shorter than its {headerLength}-byte header. Hint: the file is truncated or not a BelvoNia store.");

        var magic = VectorFormatConstants.PrimaryMagicAscii;
        if (!bytes[..magic.Length].SequenceEqual(Encoding.ASCII.GetBytes(magic)))
            return Fail($"The primary does not start with the magic '{magic}'. Hint: the file is not a BelvoNia store.");

        var version = BinaryPrimitives.ReadInt32LittleEndian(bytes[VersionOffset..]);
        if (version != VectorFormatConstants.FormatVersion)
            return Fail($"Unknown primary format version {version}. Hint: open it with the BelvoNia version that wrote it.");

        // Two ranges are reserved: the padding between the magic and the version, and everything
        // after the counts. Both must be zero, as TryEncode writes them.
        if (bytes[magic.Length..VersionOffset].ContainsAnyExcept((byte)0) || bytes[CountsEnd..headerLength].ContainsAnyExcept((byte)0))
            return Fail("The primary header has non-zero reserved bytes. Hint: the file is corrupt.");

        var counts = new int[VectorFormatConstants.SectionCount];
        for (var i = 0; i < counts.Length; i++)
        {
            // Each count is read from its 4-byte slot. A negative count is refused at once, so
            // Rows can assume counts of zero or more.
            counts[i] = BinaryPrimitives.ReadInt32LittleEndian(bytes[(CountsOffset + (i * sizeof(int)))..]);
            if (counts[i] < 0)
                return Fail($"The primary header gives {SectionNames[i]} a negative row count {counts[i]}. Hint: the file is corrupt.");
        }

        // The reader sees only the bytes after the header, so its FailedAt is relative to 512. The
        // error message below adds headerLength back.
        var r = new WireReader(bytes[headerLength..]);
        // Advances only when a section is read whole. After a failure it still indexes the failing
        // section, which the error message names.
        var section = 0;
        // A row is at least 4 + 4 + 4 + 3 bytes: id, the length prefix of an empty name,
        // dimensions, then metric, modality and dropped bytes. The Dropped initializer runs after
        // the constructor arguments are read, which matches the write order.
        var collections = Rows(ref r, counts, ref section, 4 + 4 + 4 + 3,
            static (ref WireReader r) => new VectorCatalogEntry(r.U32(), r.Str(), r.U32(), r.U8(), r.U8()) { Dropped = r.Bool() });
        // Point id, collection id and the float count prefix; the floats themselves may be none.
        var points = Rows(ref r, counts, ref section, 8 + 4 + 4,
            static (ref WireReader r) => new VectorPointRecord(r.U64(), r.U32(), r.Floats()));
        var payloadSchema = Rows(ref r, counts, ref section, 4 + 4 + 1,
            static (ref WireReader r) => new VectorPayloadSchemaEntry(r.U32(), r.Str(), r.Kind()));
        // Point id, a cell count and the collection presence byte.
        var payloads = Rows(ref r, counts, ref section, 8 + 4 + 1,
            static (ref WireReader r) => new VectorPayloadRecord(r.U64(), r.Cells(), r.OptU32()));
        var indexedFields = Rows(ref r, counts, ref section, 4 + 4,
            static (ref WireReader r) => (CollectionId: r.U32(), FieldName: r.Str()));
        // Id, three int32 values and four bools.
        var hnswConfigs = Rows(ref r, counts, ref section, 4 + 12 + 4,
            static (ref WireReader r) => new VectorHnswConfigEntry(r.U32(), r.I32(), r.I32(), r.I32(), r.Bool(), r.Bool(), r.Bool(), r.Bool()));
        var ivfConfigs = Rows(ref r, counts, ref section, 4 + 16 + 2,
            static (ref WireReader r) => new VectorIvfConfigEntry(r.U32(), r.I32(), r.I32(), r.I32(), r.I32(), r.Bool(), r.Bool()));
        var sparsePoints = Rows(ref r, counts, ref section, 8 + 4 + 1,
            static (ref WireReader r) => new VectorSparsePointRecord(r.U64(), r.Terms(), r.OptU32()));
        // Id, an empty name's prefix, then three int64, one double and one int32 (8 + 8 + 8 + 8 +
        // 4 = 36).
        var tenants = Rows(ref r, counts, ref section, 4 + 4 + 36,
            static (ref WireReader r) => new VectorTenantEntry(r.U32(), r.Str(), r.I64(), r.F64(), r.I64(), r.I64(), r.I32()));
        var tenantBindings = Rows(ref r, counts, ref section, 8,
            static (ref WireReader r) => (CollectionId: r.U32(), TenantId: r.U32()));
        // Id, then int32, float, int32, int32, int32 (20 bytes) and one bool.
        var diskAnnConfigs = Rows(ref r, counts, ref section, 4 + 20 + 1,
            static (ref WireReader r) => new VectorDiskAnnConfigEntry(r.U32(), r.I32(), r.F32(), r.I32(), r.I32(), r.I32(), r.Bool()));
        // Id, tier byte, int64 budget and warm-up byte.
        var tierConfigs = Rows(ref r, counts, ref section, 4 + 1 + 8 + 1,
            static (ref WireReader r) => new VectorTierConfigEntry(r.U32(), r.U8(), r.I64(), r.U8()));
        // Point id, expiry and the collection presence byte.
        var ttlEntries = Rows(ref r, counts, ref section, 8 + 8 + 1,
            static (ref WireReader r) => new VectorTtlEntry(r.U64(), r.I64(), r.OptU32()));

        // One check after all sections is enough. Once the reader fails, every later Rows call
        // returns empty and section stops advancing.
        if (r.Failed)
            return Fail($"The primary's {SectionNames[section]} section is short or malformed at byte {headerLength + r.FailedAt} " +
                $"of {bytes.Length}. Hint: the file is truncated or corrupt; restore a backup.");
        // Well-formed rows followed by extra bytes are still refused; every byte must be covered
        // by the header counts.
        if (!r.AtEnd)
            return Fail($"The primary has {r.Length - r.Position} bytes after its last section, which the header's row counts do not cover. " +
                "Hint: the file is corrupt; restore a backup.");

        var header = new VectorFileHeader(magic, version, [.. counts]);
        return Result.Success(new Snapshot(header, collections, points, payloadSchema, payloads, indexedFields, hnswConfigs,
            ivfConfigs, sparsePoints, tenants, tenantBindings, diskAnnConfigs, tierConfigs, ttlEntries));
    }

    private static Result<Snapshot> Fail(string message) => Result.Error<Snapshot>(VectorErrors.Format(message));

    private static Result<byte[]> TooLarge() => Result.Error<byte[]>(VectorErrors.Format(
        $"The primary image would pass {Array.MaxLength} bytes. Hint: split the data over several stores."));

    /// <summary>
    /// A null section writes nothing, matching the 0 already written for it in the header.
    /// </summary>
    private static void Rows<T>(WireWriter w, IReadOnlyList<T>? rows, Action<WireWriter, T> write)
    {
        if (rows is null)
            return;
        for (var i = 0; i < rows.Count; i++)
            write(w, rows[i]);
    }

    /// <summary>Reads one section; its count is refused up front when its rows could not fit in the bytes left.</summary>
    private static ImmutableArray<T> Rows<T>(ref WireReader r, int[] counts, ref int section, int minRowBytes, RowReader<T> read)
    {
        // Returns at once after an earlier failure, so section keeps pointing at the section that
        // failed.
        if (r.Failed)
            return [];

        var count = counts[section];
        // Long arithmetic avoids int overflow for huge counts. Example: a count of 1,000,000
        // points at 16 bytes needs 16,000,000 bytes left; with 1 KB left it fails before the
        // builder is allocated.
        if ((long)count * minRowBytes > r.Length - r.Position)
        {
            r.Fail();
            return [];
        }

        var rows = ImmutableArray.CreateBuilder<T>(count);
        // Stops at the first failed row. The partial array returned then is discarded, because
        // TryDecode reports the failure.
        for (var i = 0; i < count && !r.Failed; i++)
            rows.Add(read(ref r));
        if (!r.Failed)
            section++;
        return rows.DrainToImmutable();
    }
}
