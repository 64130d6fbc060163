/*
 * Keeps two in-memory indexes from payload values to point ids and can save them to a byte blob
 * and load them back. One index matches exact values by their string form. The other orders
 * numeric, date, double and boolean values by a long key so that value ranges can be queried.
 * Index and Remove keep both indexes in step for one point and value. TryExport and TryImport
 * write and read the same little-endian layout: the header, then the equality section, then the
 * ordered section.
 */
using BelvoNia.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// In-memory equality and range indexes for persisted payload values (sidecar bytes are authoritative).
/// </summary>
internal sealed class PayloadSecondaryIndex
{
    /// <summary>
    /// Equality index. The key is PayloadValue.ToString() compared ordinally, so two values match
    /// only when their string forms match exactly.
    /// </summary>
    private readonly Dictionary<string, HashSet<ulong>> _eq = new(StringComparer.Ordinal);
    /// <summary>
    /// Range index. SortedList enumerates keys in ascending order, and LookupRange depends on that
    /// to stop early.
    /// </summary>
    private readonly SortedList<long, HashSet<ulong>> _ordered = [];

    /// <summary>
    /// Eight-byte header that every exported blob starts with and that TryImport checks.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "PIDX1\0\0\0"u8;

    /// <summary>
    /// The layout is the header, an int32 count of equality entries (each a uint16-prefixed UTF-8
    /// key and an id set), then an int32 count of ordered entries (each an int64 key and an id
    /// set). An id set is an int32 count followed by that many uint64 ids.
    /// </summary>
    public Result<byte[]> TryExport()
    {
        using var ms = new MemoryStream();
        Span<byte> scratch = stackalloc byte[16];
        ms.Write(Magic);
        WriteEq(ms, scratch);
        WriteOrdered(ms, scratch);
        return Result.Success(ms.ToArray());
    }

    public Result TryImport(ReadOnlySpan<byte> blob)
    {
        // Sixteen bytes is the smallest valid blob: the eight-byte header plus the two four-byte
        // section counts of an empty index.
        if (blob.Length < 16 || !blob[..Magic.Length].SequenceEqual(Magic))
            return Result.Error(VectorErrors.Argument("Payload index magic mismatch."));
        // Clearing first makes an import replace the current contents instead of merging into
        // them.
        Clear();
        var offset = Magic.Length;
        if (!TryReadEq(blob, ref offset) || !TryReadOrdered(blob, ref offset))
        {
            // Clearing again on a short read leaves the index empty rather than half loaded.
            Clear();
            return Result.Error(VectorErrors.Argument("Payload index sidecar is truncated."));
        }
        return Result.Success();
    }

    private void WriteEq(MemoryStream ms, Span<byte> scratch)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _eq.Count);
        ms.Write(scratch[..4]);
        foreach (var (key, ids) in _eq)
        {
            WriteUtf8(ms, key, scratch);
            WriteIds(ms, ids, scratch);
        }
    }

    private void WriteOrdered(MemoryStream ms, Span<byte> scratch)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _ordered.Count);
        ms.Write(scratch[..4]);
        foreach (var (key, ids) in _ordered)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(scratch[..8], key);
            ms.Write(scratch[..8]);
            WriteIds(ms, ids, scratch);
        }
    }

    private static void WriteUtf8(MemoryStream ms, string value, Span<byte> scratch)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        // The key length is stored in two bytes, so the reader takes the same uint16 prefix.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], (ushort)bytes.Length);
        ms.Write(scratch[..2]);
        ms.Write(bytes);
    }

    private static void WriteIds(MemoryStream ms, HashSet<ulong> ids, Span<byte> scratch)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], ids.Count);
        ms.Write(scratch[..4]);
        foreach (var id in ids)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(scratch[..8], id);
            ms.Write(scratch[..8]);
        }
    }

    private bool TryReadEq(ReadOnlySpan<byte> blob, ref int offset)
    {
        if (offset + 4 > blob.Length) return false;
        var count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        for (var i = 0; i < count; i++)
        {
            if (!TryReadUtf8(blob, ref offset, out var key) || !TryReadIds(blob, ref offset, out var ids))
                return false;
            // If a key appears twice in a blob, the later id set replaces the earlier one.
            _eq[key] = ids;
        }
        return true;
    }

    private bool TryReadOrdered(ReadOnlySpan<byte> blob, ref int offset)
    {
        if (offset + 4 > blob.Length) return false;
        var count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        for (var i = 0; i < count; i++)
        {
            if (offset + 8 > blob.Length) return false;
            var key = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(blob.Slice(offset, 8));
            offset += 8;
            if (!TryReadIds(blob, ref offset, out var ids)) return false;
            _ordered[key] = ids;
        }
        return true;
    }

    private static bool TryReadUtf8(ReadOnlySpan<byte> blob, ref int offset, out string key)
    {
        key = "";
        if (offset + 2 > blob.Length) return false;
        var len = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(blob.Slice(offset, 2));
        offset += 2;
        if (offset + len > blob.Length) return false;
        key = System.Text.Encoding.UTF8.GetString(blob.Slice(offset, len));
        offset += len;
        return true;
    }

    private static bool TryReadIds(ReadOnlySpan<byte> blob, ref int offset, out HashSet<ulong> ids)
    {
        ids = [];
        if (offset + 4 > blob.Length) return false;
        var count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        // The size check is done in long arithmetic: a count of 300,000,000 needs 2.4e9 bytes,
        // which would overflow int. Negative counts are rejected before any id is read.
        if (count < 0 || offset + count * 8L > blob.Length) return false;
        for (var i = 0; i < count; i++)
        {
            ids.Add(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(blob.Slice(offset, 8)));
            offset += 8;
        }
        return true;
    }

    public void Clear()
    {
        _eq.Clear();
        _ordered.Clear();
    }

    public void Index(ulong pointId, PayloadValue value)
    {
        var key = value.ToString();
        // The set for a value is created on first use. Adding an id that is already there has no
        // effect.
        if (!_eq.TryGetValue(key, out var eqSet))
        {
            eqSet = new HashSet<ulong>();
            _eq[key] = eqSet;
        }
        eqSet.Add(pointId);

        // Values of other kinds go only into the equality index.
        if (TryRangeKey(value, out var rangeKey))
        {
            if (!_ordered.TryGetValue(rangeKey, out var ordSet))
            {
                ordSet = new HashSet<ulong>();
                _ordered[rangeKey] = ordSet;
            }
            ordSet.Add(pointId);
        }
    }

    public void Remove(ulong pointId, PayloadValue value)
    {
        var key = value.ToString();
        if (_eq.TryGetValue(key, out var eqSet))
        {
            eqSet.Remove(pointId);
            // Empty sets are removed, so a key with no points is neither exported nor scanned.
            if (eqSet.Count == 0) _eq.Remove(key);
        }

        if (TryRangeKey(value, out var rangeKey) && _ordered.TryGetValue(rangeKey, out var ordSet))
        {
            ordSet.Remove(pointId);
            if (ordSet.Count == 0) _ordered.Remove(rangeKey);
        }
    }

    /// <summary>
    /// Returns the stored set itself, so it reflects later Index and Remove calls. Returns null
    /// when no point has this value.
    /// </summary>
    public IReadOnlyCollection<ulong>? TryLookup(PayloadValue value)
        => _eq.TryGetValue(value.ToString(), out var ids) ? ids : null;

    public HashSet<ulong> LookupRange(PayloadValue? minInclusive, PayloadValue? maxInclusive)
    {
        var result = new HashSet<ulong>();
        // A missing bound, or a bound whose kind has no range key, leaves that side open at
        // long.MinValue or long.MaxValue.
        var min = minInclusive is { } mn && TryRangeKey(mn, out var lo) ? lo : long.MinValue;
        var max = maxInclusive is { } mx && TryRangeKey(mx, out var hi) ? hi : long.MaxValue;
        foreach (var (key, ids) in _ordered)
        {
            if (key < min) continue;
            // Keys come in ascending order, so the scan stops at the first key above max. For keys
            // 1, 5 and 9 with the range 4 to 6, key 1 is skipped, key 5 is added and the loop
            // stops at 9.
            if (key > max) break;
            result.UnionWith(ids);
        }
        return result;
    }

    /// <summary>
    /// Only these four kinds get a range key. Every other kind returns false with a key of 0.
    /// </summary>
    internal static bool TryRangeKey(PayloadValue value, out long key)
    {
        switch (value.Kind)
        {
            case PayloadFieldKind.Int64:
                key = value.AsInt64();
                return true;
            case PayloadFieldKind.DateTimeUnixMilliseconds:
                key = value.AsDateTimeUnixMs();
                return true;
            case PayloadFieldKind.Double:
                // Doubles are keyed by their bit pattern, negatives flipped so keys sort like the
                // values. Booleans map to 0 or 1.
                key = BitConverter.DoubleToInt64Bits(value.AsDouble());
                key ^= (key >> 63) & long.MaxValue;
                return true;
            case PayloadFieldKind.Boolean:
                key = value.Boolean ? 1 : 0;
                return true;
            default:
                key = 0;
                return false;
        }
    }
}
