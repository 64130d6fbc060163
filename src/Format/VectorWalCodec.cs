/*
 * Each WAL operation has an Encode method that builds its payload with WireWriter and a TryDecode
 * method that reads the same fields, in the same order, with WireReader. Every decoder ends in
 * Finish, which turns a latched read failure or leftover bytes into a WalFrame error; reads
 * themselves never throw. VectorPrimaryImage reuses both wire classes, so changing how a primitive
 * is encoded changes the primary format as well as the WAL.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Unicode;
using Robotico.Result;

namespace BelvoNia.Format;

/// <summary>
/// Payloads of WAL frames, one encoder and one decoder per <see cref="VectorWalOp"/>. Payloads are
/// little-endian; strings are UTF-8 after an int32 byte length; a nullable value is a presence
/// byte (0 or 1) and then the value; a bool is one byte, 0 or 1. A decoder accepts exactly what its
/// encoder writes: a short, overlong or garbled payload is a <c>WalFrame</c> error.
/// </summary>
internal static class VectorWalCodec
{
    /// <summary>
    /// Dropped is not in this payload, so the decoder always gives a fresh entry with Dropped
    /// false.
    /// </summary>
    public static byte[] EncodeRegisterCollection(VectorCatalogEntry entry) =>
        new WireWriter().U32(entry.CollectionId).Str(entry.Name).U32(entry.Dimensions).U8(entry.Metric).U8(entry.Modality).ToArray();

    public static byte[] EncodeDropCollection(uint collectionId) => new WireWriter().U32(collectionId).ToArray();

    /// <summary>
    /// The Ready flag of an HNSW config is not in this payload.
    /// </summary>
    public static byte[] EncodeConfigureHnsw(uint collectionId, int m, int efConstruction, int efSearch,
        bool extendCandidates, bool extendPrune, bool keepPrunedConnections) =>
        new WireWriter().U32(collectionId).I32(m).I32(efConstruction).I32(efSearch)
            .Bool(extendCandidates).Bool(extendPrune).Bool(keepPrunedConnections).ToArray();

    public static byte[] EncodeConfigureIvf(uint collectionId, int nlist, int nprobe, int subspaces, int codebookSize, bool residual) =>
        new WireWriter().U32(collectionId).I32(nlist).I32(nprobe).I32(subspaces).I32(codebookSize).Bool(residual).ToArray();

    public static byte[] EncodeConfigureDiskAnn(uint collectionId, int maxDegree, float alpha, int beamWidth, int subspaces, int codebookSize) =>
        new WireWriter().U32(collectionId).I32(maxDegree).F32(alpha).I32(beamWidth).I32(subspaces).I32(codebookSize).ToArray();

    public static byte[] EncodeSetAnnReady(uint collectionId, bool ready) => new WireWriter().U32(collectionId).Bool(ready).ToArray();

    public static byte[] EncodeSetCostMode(byte mode) => new WireWriter().U8(mode).ToArray();

    public static byte[] EncodeDefinePayloadField(uint collectionId, string fieldName, VectorPayloadKind kind) =>
        new WireWriter().U32(collectionId).Str(fieldName).U8((byte)kind).ToArray();

    public static byte[] EncodeCreatePayloadIndex(uint collectionId, string fieldName) =>
        new WireWriter().U32(collectionId).Str(fieldName).ToArray();

    /// <summary>The point's id, collection and dense floats, then its payload cells, then its sparse terms.</summary>
    public static byte[] EncodeUpsertPoint(VectorPointRecord record, ImmutableArray<VectorPayloadCell> cells,
        IReadOnlyList<(string Term, float Weight)> sparseTerms)
    {
        // Capacity is a guess for the fixed fields and floats; cells and terms grow the buffer as
        // needed.
        var w = new WireWriter(32 + (record.Dense.Length * sizeof(float)));
        w.U64(record.PointId).U32(record.CollectionId).Floats(record.Dense);
        // A default cells array is written as an empty count. The order here is what
        // TryDecodeUpsertPoint reads back.
        return w.Cells(cells.IsDefault ? [] : cells.AsSpan()).Terms(sparseTerms).ToArray();
    }

    /// <summary>
    /// With no collection id this writes a single 0 presence byte after the point id.
    /// </summary>
    public static byte[] EncodeDeletePoint(ulong pointId, uint? collectionId = null) =>
        new WireWriter().U64(pointId).OptU32(collectionId).ToArray();

    /// <summary>Deletes several points of one collection; decoded by <see cref="TryDecodeDeletePoints"/>.</summary>
    public static byte[] EncodeDeletePoints(IReadOnlyList<ulong> pointIds, uint collectionId) =>
        EncodeDeletePoints(pointIds.Select(id => (collectionId, id)).ToList());

    /// <summary>Deletes points across collections; decoded by <see cref="TryDecodeDeletePoints"/>.</summary>
    public static byte[] EncodeDeletePoints(IReadOnlyList<(uint CollectionId, ulong PointId)> keys)
    {
        // Capacity is the 4-byte count plus 13 bytes per key: 8 for the id, 1 presence byte and 4
        // for the collection. Since every key has a collection, 3 keys give exactly 4 + 39 = 43
        // bytes.
        var w = new WireWriter(4 + (keys.Count * 13)).I32(keys.Count);
        for (var i = 0; i < keys.Count; i++)
            w.U64(keys[i].PointId).OptU32(keys[i].CollectionId);
        return w.ToArray();
    }

    public static byte[] EncodeSetPointExpiry(ulong pointId, long expiresAtUnixMilliseconds, uint? collectionId = null) =>
        new WireWriter().U64(pointId).I64(expiresAtUnixMilliseconds).OptU32(collectionId).ToArray();

    public static byte[] EncodeRegisterTenant(uint tenantId, string name, long maxRamBytes, double maxQps,
        long maxStorageBytes, long defaultTtlMilliseconds, int maxConcurrentOps) =>
        new WireWriter().U32(tenantId).Str(name).I64(maxRamBytes).F64(maxQps).I64(maxStorageBytes)
            .I64(defaultTtlMilliseconds).I32(maxConcurrentOps).ToArray();

    public static byte[] EncodeSetTenantBudgets(uint tenantId, long maxRamBytes, double maxQps, long maxStorageBytes,
        long defaultTtlMilliseconds, int maxConcurrentOps) =>
        new WireWriter().U32(tenantId).I64(maxRamBytes).F64(maxQps).I64(maxStorageBytes)
            .I64(defaultTtlMilliseconds).I32(maxConcurrentOps).ToArray();

    public static byte[] EncodeBindCollectionTenant(uint collectionId, uint tenantId) =>
        new WireWriter().U32(collectionId).U32(tenantId).ToArray();

    public static byte[] EncodeSetCollectionTier(uint collectionId, byte tier, byte warmupPolicy) =>
        new WireWriter().U32(collectionId).U8(tier).U8(warmupPolicy).ToArray();

    public static byte[] EncodeSetCollectionMemoryBudget(uint collectionId, long maxAnnResidentBytes) =>
        new WireWriter().U32(collectionId).I64(maxAnnResidentBytes).ToArray();

    /// <summary>
    /// Decoders read in constructor argument order. C# evaluates arguments left to right, so that
    /// order is the encoder's field order.
    /// </summary>
    public static Result<VectorCatalogEntry> TryDecodeRegisterCollection(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = new VectorCatalogEntry(r.U32(), r.Str(), r.U32(), r.U8(), r.U8());
        return Finish(ref r, VectorWalOp.RegisterCollection, value);
    }

    public static Result<uint> TryDecodeDropCollection(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = r.U32();
        return Finish(ref r, VectorWalOp.DropCollection, value);
    }

    public static Result<(uint, int, int, int, bool, bool, bool)> TryDecodeConfigureHnsw(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.I32(), r.I32(), r.I32(), r.Bool(), r.Bool(), r.Bool());
        return Finish(ref r, VectorWalOp.ConfigureHnsw, value);
    }

    public static Result<(uint, int, int, int, int, bool)> TryDecodeConfigureIvf(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.I32(), r.I32(), r.I32(), r.I32(), r.Bool());
        return Finish(ref r, VectorWalOp.ConfigureIvf, value);
    }

    public static Result<(uint, int, float, int, int, int)> TryDecodeConfigureDiskAnn(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.I32(), r.F32(), r.I32(), r.I32(), r.I32());
        return Finish(ref r, VectorWalOp.ConfigureDiskAnn, value);
    }

    public static Result<(uint CollectionId, bool Ready)> TryDecodeSetAnnReady(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.Bool());
        return Finish<(uint CollectionId, bool Ready)>(ref r, VectorWalOp.SetAnnReady, value);
    }

    public static Result<byte> TryDecodeSetCostMode(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = r.U8();
        return Finish(ref r, VectorWalOp.SetCostMode, value);
    }

    public static Result<VectorPayloadSchemaEntry> TryDecodeDefinePayloadField(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = new VectorPayloadSchemaEntry(r.U32(), r.Str(), r.Kind());
        return Finish(ref r, VectorWalOp.DefinePayloadField, value);
    }

    public static Result<(uint CollectionId, string FieldName)> TryDecodeCreatePayloadIndex(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.Str());
        return Finish<(uint CollectionId, string FieldName)>(ref r, VectorWalOp.CreatePayloadIndex, value);
    }

    public static Result<(VectorPointRecord, ImmutableArray<VectorPayloadCell>, ImmutableArray<(string, float)>)> TryDecodeUpsertPoint(byte[] payload)
    {
        var r = new WireReader(payload);
        // Record, then cells, then terms: the same sequence EncodeUpsertPoint writes.
        var record = new VectorPointRecord(r.U64(), r.U32(), r.Floats());
        var cells = r.Cells();
        ImmutableArray<(string, float)> terms = r.Terms();
        return Finish(ref r, VectorWalOp.UpsertPoint, (record, cells, terms));
    }

    public static Result<(ulong, uint?)> TryDecodeDeletePoint(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U64(), r.OptU32());
        return Finish(ref r, VectorWalOp.DeletePoint, value);
    }

    public static Result<ImmutableArray<(ulong Id, uint? CollectionId)>> TryDecodeDeletePoints(byte[] payload)
    {
        var r = new WireReader(payload);
        // Each key needs at least 9 bytes (id plus a presence byte), because the decoder also
        // accepts keys without a collection.
        var count = r.Count(sizeof(ulong) + 1);
        var keys = ImmutableArray.CreateBuilder<(ulong Id, uint? CollectionId)>(count);
        // Stops early on failure; Finish then turns it into an error.
        for (var i = 0; i < count && !r.Failed; i++)
            keys.Add((r.U64(), r.OptU32()));
        return Finish(ref r, VectorWalOp.DeletePoints, keys.DrainToImmutable());
    }

    public static Result<(ulong PointId, long ExpiresAtUnixMilliseconds, uint? CollectionId)> TryDecodeSetPointExpiry(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U64(), r.I64(), r.OptU32());
        return Finish<(ulong PointId, long ExpiresAtUnixMilliseconds, uint? CollectionId)>(ref r, VectorWalOp.SetPointExpiry, value);
    }

    public static Result<(uint TenantId, string Name, long MaxRamBytes, double MaxQps, long MaxStorageBytes,
        long DefaultTtlMilliseconds, int MaxConcurrentOps)> TryDecodeRegisterTenant(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.Str(), r.I64(), r.F64(), r.I64(), r.I64(), r.I32());
        return Finish<(uint TenantId, string Name, long MaxRamBytes, double MaxQps, long MaxStorageBytes,
            long DefaultTtlMilliseconds, int MaxConcurrentOps)>(ref r, VectorWalOp.RegisterTenant, value);
    }

    public static Result<(uint TenantId, long MaxRamBytes, double MaxQps, long MaxStorageBytes,
        long DefaultTtlMilliseconds, int MaxConcurrentOps)> TryDecodeSetTenantBudgets(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.I64(), r.F64(), r.I64(), r.I64(), r.I32());
        return Finish<(uint TenantId, long MaxRamBytes, double MaxQps, long MaxStorageBytes,
            long DefaultTtlMilliseconds, int MaxConcurrentOps)>(ref r, VectorWalOp.SetTenantBudgets, value);
    }

    public static Result<(uint CollectionId, uint TenantId)> TryDecodeBindCollectionTenant(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.U32());
        return Finish<(uint CollectionId, uint TenantId)>(ref r, VectorWalOp.BindCollectionTenant, value);
    }

    public static Result<(uint, byte, byte)> TryDecodeSetCollectionTier(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.U8(), r.U8());
        return Finish(ref r, VectorWalOp.SetCollectionTier, value);
    }

    public static Result<(uint, long)> TryDecodeSetCollectionMemoryBudget(byte[] payload)
    {
        var r = new WireReader(payload);
        var value = (r.U32(), r.I64());
        return Finish(ref r, VectorWalOp.SetCollectionMemoryBudget, value);
    }

    /// <summary>
    /// Failure is checked before trailing bytes. Example: a 3-byte DropCollection payload fails its
    /// 4-byte read and reports byte 0 of 3; a 6-byte one reads 4 and reports 2 trailing bytes.
    /// </summary>
    private static Result<T> Finish<T>(ref WireReader r, VectorWalOp op, T value)
    {
        if (r.Failed)
            return Result.Error<T>(VectorErrors.WalFrame(
                $"{op} payload is short or malformed at byte {r.FailedAt} of {r.Length}. Hint: the WAL is corrupt; restore a backup."));

        if (!r.AtEnd)
            return Result.Error<T>(VectorErrors.WalFrame(
                $"{op} payload has {r.Length - r.Position} unexpected trailing bytes. Hint: the WAL is corrupt or from another format version."));

        return Result.Success(value);
    }

    /// <summary>Little-endian writer; VectorPrimaryImage uses it too.</summary>
    internal sealed class WireWriter(int capacity = 64)
    {
        /// <summary>
        /// The capacity never goes below 16 bytes, even when a smaller one is passed.
        /// </summary>
        private readonly ArrayBufferWriter<byte> _buffer = new(Math.Max(capacity, 16));

        public WireWriter U8(byte value)
        {
            // GetSpan(n) gives room for at least n bytes. Only Advance counts them as written.
            _buffer.GetSpan(1)[0] = value;
            _buffer.Advance(1);
            return this;
        }

        public WireWriter Bool(bool value) => U8(value ? (byte)1 : (byte)0);

        public WireWriter U32(uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(_buffer.GetSpan(4), value);
            _buffer.Advance(4);
            return this;
        }

        /// <summary>
        /// The cast keeps the bit pattern, so -1 is written as four 0xFF bytes.
        /// </summary>
        public WireWriter I32(int value) => U32((uint)value);

        public WireWriter U64(ulong value)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(_buffer.GetSpan(8), value);
            _buffer.Advance(8);
            return this;
        }

        public WireWriter I64(long value) => U64((ulong)value);

        /// <summary>
        /// Floats are stored by raw bits, so any value reads back with the same bits, NaN and
        /// negative zero included.
        /// </summary>
        public WireWriter F32(float value) => U32(BitConverter.SingleToUInt32Bits(value));

        public WireWriter F64(double value) => U64(BitConverter.DoubleToUInt64Bits(value));

        /// <summary>
        /// A null takes 1 byte and a value takes 5. OptU32 on the reader mirrors this.
        /// </summary>
        public WireWriter OptU32(uint? value) => value is uint v ? U8(1).U32(v) : U8(0);

        public WireWriter Str(string value)
        {
            // The prefix is the UTF-8 byte count, not the character count. It must be known before
            // the bytes can be written.
            var length = Encoding.UTF8.GetByteCount(value);
            I32(length);
            // GetBytes returns how many bytes it wrote, and exactly that many are committed.
            _buffer.Advance(Encoding.UTF8.GetBytes(value, _buffer.GetSpan(length)));
            return this;
        }

        public WireWriter Floats(ReadOnlySpan<float> values)
        {
            // The prefix counts elements, not bytes: 3 floats take 4 + 12 = 16 bytes.
            I32(values.Length);
            var target = _buffer.GetSpan(values.Length * sizeof(float));
            // On a little-endian host the in-memory floats already have the wire layout and are
            // copied as one block.
            if (BitConverter.IsLittleEndian)
                MemoryMarshal.AsBytes(values).CopyTo(target);
            else
                for (var i = 0; i < values.Length; i++)
                    BinaryPrimitives.WriteSingleLittleEndian(target[(i * sizeof(float))..], values[i]);
            _buffer.Advance(values.Length * sizeof(float));
            return this;
        }

        /// <summary>A count, then each cell's name, kind byte and value.</summary>
        public WireWriter Cells(ReadOnlySpan<VectorPayloadCell> cells)
        {
            I32(cells.Length);
            foreach (var cell in cells)
            {
                Str(cell.Name).U8((byte)cell.Kind);
                switch (cell.Kind)
                {
                    case VectorPayloadKind.Utf8:
                        // A null string is written as an empty one, so it reads back as "" rather
                        // than null.
                        Str(cell.Utf8 ?? string.Empty);
                        break;
                    // Both kinds share the 8-byte form; the kind byte written before the value
                    // tells them apart.
                    case VectorPayloadKind.Int64 or VectorPayloadKind.DateTimeUnixMilliseconds:
                        I64(cell.Int64);
                        break;
                    case VectorPayloadKind.Double:
                        F64(cell.Double);
                        break;
                    case VectorPayloadKind.Boolean:
                        Bool(cell.Boolean);
                        break;
                    case VectorPayloadKind.Utf8Array:
                        I32(cell.Utf8Array.Length);
                        foreach (var s in cell.Utf8Array)
                            Str(s);
                        break;
                    case VectorPayloadKind.Int64Array:
                        I32(cell.Int64Array.Length);
                        foreach (var v in cell.Int64Array)
                            I64(v);
                        break;
                }
            }

            return this;
        }

        /// <summary>A count, then each sparse term and its weight.</summary>
        public WireWriter Terms(IReadOnlyList<(string Term, float Weight)> terms)
        {
            I32(terms.Count);
            for (var i = 0; i < terms.Count; i++)
                Str(terms[i].Term).F32(terms[i].Weight);
            return this;
        }

        public WireWriter Zeros(int count)
        {
            // GetSpan may return more than asked, so only the first count bytes are cleared before
            // being committed.
            _buffer.GetSpan(count)[..count].Clear();
            _buffer.Advance(count);
            return this;
        }

        public byte[] ToArray() => _buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Little-endian reader that never throws: the first short or invalid read sets <see cref="Failed"/>
    /// and every later read returns a default. Counts are bounded by the bytes left before anything
    /// is allocated. VectorPrimaryImage uses it too.
    /// </summary>
    internal ref struct WireReader
    {
        private readonly ReadOnlySpan<byte> _bytes;

        public WireReader(ReadOnlySpan<byte> bytes) => _bytes = bytes;

        public int Position { get; private set; }

        public readonly int Length => _bytes.Length;

        public bool Failed { get; private set; }

        /// <summary>Offset of the read that failed.</summary>
        public int FailedAt { get; private set; }

        public readonly bool AtEnd => Position == _bytes.Length;

        /// <summary>
        /// Only the first failure is recorded. Later calls leave FailedAt at the offset where
        /// reading first went wrong.
        /// </summary>
        public void Fail()
        {
            if (Failed)
                return;
            Failed = true;
            FailedAt = Position;
        }

        public ReadOnlySpan<byte> Take(int count)
        {
            // The negative check also covers a length computed from corrupt data. Once failed, no
            // further bytes are consumed.
            if (Failed || count < 0 || count > _bytes.Length - Position)
            {
                Fail();
                // The default span is empty, so callers check Failed before indexing it.
                return default;
            }

            var span = _bytes.Slice(Position, count);
            Position += count;
            return span;
        }

        public byte U8()
        {
            var s = Take(1);
            // The check must come before s[0], because a failed Take returned an empty span.
            return Failed ? (byte)0 : s[0];
        }

        public bool Bool()
        {
            var b = U8();
            // Any byte other than 0 or 1 is a format error. The returned value no longer matters,
            // since Finish reports the failure.
            if (b > 1)
                Fail();
            return b == 1;
        }

        public uint U32()
        {
            var s = Take(4);
            return Failed ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(s);
        }

        public int I32() => (int)U32();

        public ulong U64()
        {
            var s = Take(8);
            return Failed ? 0 : BinaryPrimitives.ReadUInt64LittleEndian(s);
        }

        public long I64() => (long)U64();

        /// <summary>
        /// After a failed read the bits are 0, so this gives 0f.
        /// </summary>
        public float F32() => BitConverter.UInt32BitsToSingle(U32());

        public double F64() => BitConverter.UInt64BitsToDouble(U64());

        public uint? OptU32()
        {
            var present = Bool();
            // When the presence byte is 0 or unreadable, no value bytes are read.
            return present ? U32() : null;
        }

        /// <summary>An int32 count whose elements, at least <paramref name="minElementBytes"/> each, fit in the bytes left.</summary>
        public int Count(int minElementBytes)
        {
            // On failure the position is rewound to before the prefix, so FailedAt points at the
            // count itself. Example: a count of 5 with 4-byte elements needs 20 bytes after the
            // prefix; with 12 left, the failure is reported at the prefix.
            var at = Position;
            var count = I32();
            // Long arithmetic keeps a count near int.MaxValue from overflowing the product.
            if (count < 0 || (long)count * minElementBytes > _bytes.Length - Position)
            {
                Position = at;
                Fail();
                return 0;
            }

            return count;
        }

        public string Str()
        {
            // Each string byte counts as at least one byte. If the count failed, Take(0) on a
            // failed reader just returns an empty span.
            var bytes = Take(Count(1));
            if (Failed)
                return string.Empty;
            // Invalid UTF-8 rewinds to the start of the string's bytes, just after the prefix, so
            // FailedAt points there.
            if (!Utf8.IsValid(bytes))
            {
                Position -= bytes.Length;
                Fail();
                return string.Empty;
            }

            return Encoding.UTF8.GetString(bytes);
        }

        public VectorPayloadKind Kind()
        {
            // IsDefined rejects 0 and anything above 7, the unused byte values of the enum.
            var kind = (VectorPayloadKind)U8();
            if (!Enum.IsDefined(kind))
                Fail();
            return kind;
        }

        public float[] Floats()
        {
            // Count already guaranteed count × 4 bytes remain, so the product fits in an int.
            var bytes = Take(Count(sizeof(float)) * sizeof(float));
            // An empty or failed read returns a new empty array, never null.
            if (Failed || bytes.IsEmpty)
                return [];
            var values = new float[bytes.Length / sizeof(float)];
            if (BitConverter.IsLittleEndian)
                bytes.CopyTo(MemoryMarshal.AsBytes(values.AsSpan()));
            else
                for (var i = 0; i < values.Length; i++)
                    values[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes[(i * sizeof(float))..]);
            return values;
        }

        public ImmutableArray<VectorPayloadCell> Cells()
        {
            // The smallest cell is an empty name, a kind byte and a bool.
            var count = Count(sizeof(int) + 2);
            var cells = ImmutableArray.CreateBuilder<VectorPayloadCell>(count);
            for (var i = 0; i < count && !Failed; i++)
            {
                var name = Str();
                // The default arm is reached for Int64Array or after a failed Kind read. In the
                // failed case Count returns 0 and the cell is discarded by the caller's error.
                cells.Add(Kind() switch
                {
                    VectorPayloadKind.Utf8 => VectorPayloadCell.FromUtf8(name, Str()),
                    VectorPayloadKind.Int64 => VectorPayloadCell.FromInt64(name, I64()),
                    VectorPayloadKind.Double => VectorPayloadCell.FromDouble(name, F64()),
                    VectorPayloadKind.Boolean => VectorPayloadCell.FromBoolean(name, Bool()),
                    VectorPayloadKind.DateTimeUnixMilliseconds => VectorPayloadCell.FromDateTimeUnixMs(name, I64()),
                    VectorPayloadKind.Utf8Array => VectorPayloadCell.FromUtf8Array(name, Utf8Strings()),
                    _ => VectorPayloadCell.FromInt64Array(name, Int64s()),
                });
            }

            return cells.DrainToImmutable();
        }

        public ImmutableArray<(string Term, float Weight)> Terms()
        {
            // The smallest term is an empty string's 4-byte prefix plus a 4-byte weight.
            var count = Count(sizeof(int) + sizeof(float));
            var terms = ImmutableArray.CreateBuilder<(string Term, float Weight)>(count);
            for (var i = 0; i < count && !Failed; i++)
                terms.Add((Str(), F32()));
            return terms.DrainToImmutable();
        }

        private ImmutableArray<string> Utf8Strings()
        {
            // The smallest element is an empty string's 4-byte prefix.
            var count = Count(sizeof(int));
            var values = ImmutableArray.CreateBuilder<string>(count);
            for (var i = 0; i < count && !Failed; i++)
                values.Add(Str());
            return values.DrainToImmutable();
        }

        private ImmutableArray<long> Int64s()
        {
            // This loop has no failure check: Count already guaranteed count × 8 bytes remain, so
            // each I64 read has its bytes.
            var count = Count(sizeof(long));
            var values = ImmutableArray.CreateBuilder<long>(count);
            for (var i = 0; i < count; i++)
                values.Add(I64());
            return values.DrainToImmutable();
        }
    }
}
