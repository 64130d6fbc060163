/*
 * Keeps one float vector per point id in a single slab. Storage is either a heap array, where the
 * vector in slot s starts at float s * dimensions, or an attached memory-mapped file that serves
 * reads until it is detached. Remove puts freed slots on a free stack, and new points take those
 * before new slots past _nextSlot; Compact packs live vectors to the front. On a mapped slab,
 * Upsert first tries the point's mapped slot, then a free hole, then a rewritten larger file, and
 * otherwise copies everything to the heap. TryExport and TryImport move the whole slab as a
 * little-endian header followed by raw float bytes.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// Session-owned embedding storage: one float32 slab per collection.
/// </summary>
internal sealed class VectorEmbeddingSlab : IDisposable
{
    /// <summary>
    /// Eight-byte tag at the start of every exported blob; TryImport rejects any blob that does not
    /// begin with it.
    /// </summary>
    private static readonly byte[] Magic = "SLAB1\0\0\0"u8.ToArray();

    /// <summary>
    /// Heap vectors stored slot after slot. After growth its length can exceed _nextSlot *
    /// _dimensions, and it is empty while a mapping is attached.
    /// </summary>
    private float[] _data = [];
    /// <summary>
    /// Maps point id to slot number; its keys are exactly the live points.
    /// </summary>
    private readonly Dictionary<ulong, int> _slots = new();
    /// <summary>
    /// Slots below _nextSlot that no point owns; these are popped before _nextSlot is advanced.
    /// </summary>
    private readonly Stack<int> _free = new();
    /// <summary>
    /// One past the highest slot ever handed out, so it counts holes as well as live points.
    /// </summary>
    private int _nextSlot;
    /// <summary>
    /// Floats per vector; zero until the first heap upsert, an import or an attach sets it.
    /// </summary>
    private int _dimensions;
    private Storage.VectorMappedEmbeddingSlab? _mapped;

    /// <summary>
    /// Layout: magic, then dimensions, next slot and live count as little-endian int32, then one
    /// 12-byte (uint64 id, int32 slot) entry per live point, then nextSlot * dimensions floats.
    /// Free slots are not written. Example: 2 points, 3 slots and 4 dims give 20 + 24 + 48 = 92
    /// bytes.
    /// </summary>
    public Result<byte[]> TryExport()
    {
        using var ms = new MemoryStream();
        Span<byte> tmp = stackalloc byte[16];
        ms.Write(Magic);
        BinaryPrimitives.WriteInt32LittleEndian(tmp[..4], _dimensions);
        ms.Write(tmp[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(tmp[..4], _nextSlot);
        ms.Write(tmp[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(tmp[..4], _slots.Count);
        ms.Write(tmp[..4]);
        foreach (var (pointId, slot) in _slots)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(tmp[..8], pointId);
            ms.Write(tmp[..8]);
            BinaryPrimitives.WriteInt32LittleEndian(tmp[..4], slot);
            ms.Write(tmp[..4]);
        }

        var words = _nextSlot * _dimensions;
        if (words > 0)
        {
            // Holes are exported too, so slot numbers stay valid after import. A mapped slab is
            // copied in full and then cut to the used floats.
            var payload = _mapped is not null
                ? _mapped.CopyAllFloats().AsSpan(0, words)
                : _data.AsSpan(0, words);
            // Floats go out as raw bytes in the machine's byte order, unlike the little-endian
            // header.
            ms.Write(MemoryMarshal.AsBytes(payload));
        }

        return Result.Success(ms.ToArray());
    }

    public Result TryImport(ReadOnlySpan<byte> blob)
    {
        // 20 bytes is the magic plus the three int32 header fields.
        if (blob.Length < 20 || !blob[..Magic.Length].SequenceEqual(Magic))
        {
            return Result.Error(VectorErrors.Argument("Slab magic mismatch. Hint: rebuild from primary points."));
        }

        var offset = Magic.Length;
        var dims = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        var nextSlot = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        var live = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;

        return TryInstallImported(blob, offset, dims, nextSlot, live);
    }

    private Result TryInstallImported(ReadOnlySpan<byte> blob, int offset, int dims, int nextSlot, int live)
    {
        // Each slot entry is 12 bytes (ulong id plus int slot). The check below rejects any size
        // claim that exceeds the blob before any state is touched. Zero dims, with no points, is a
        // slab exported before its first upsert.
        var slotsBytes = live * 12L;
        var dataBytes = (long)nextSlot * dims * sizeof(float);
        if (dims < 0 || (dims == 0 && live > 0) || nextSlot < 0 || live < 0 || offset + slotsBytes + dataBytes > blob.Length)
        {
            return Result.Error(VectorErrors.Argument("Slab header is truncated."));
        }

        // From here the current contents are replaced: the mapping is disposed and all slots and
        // holes are dropped.
        _mapped?.Dispose();
        _mapped = null;
        _slots.Clear();
        _free.Clear();

        for (var i = 0; i < live; i++)
        {
            var pointId = BinaryPrimitives.ReadUInt64LittleEndian(blob.Slice(offset, 8));
            offset += 8;
            var slot = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
            offset += 4;
            // A repeated id keeps the last slot read for it.
            _slots[pointId] = slot;
        }

        var floatCount = nextSlot * dims;
        if (offset + floatCount * sizeof(float) > blob.Length)
        {
            return Result.Error(VectorErrors.Argument("Slab payload is truncated."));
        }

        _dimensions = dims;
        _nextSlot = nextSlot;
        // Cast reinterprets the payload bytes as floats, and ToArray copies them so _data does not
        // alias the blob.
        _data = floatCount == 0
            ? []
            : MemoryMarshal.Cast<byte, float>(blob.Slice(offset, floatCount * sizeof(float))).ToArray();
        FillFreeSlots(nextSlot);
        return Result.Success();
    }

    /// <summary>
    /// Pushes holes in ascending order, so the highest hole is popped first. Example: nextSlot 4
    /// with live slots {0, 2} pushes 1 then 3, and the next new point gets slot 3.
    /// </summary>
    private void FillFreeSlots(int nextSlot)
    {
        var used = new HashSet<int>(_slots.Values);
        for (var slot = 0; slot < nextSlot; slot++)
        {
            if (!used.Contains(slot))
            {
                _free.Push(slot);
            }
        }
    }

    public int Dimensions => _dimensions;

    /// <summary>
    /// Returns the live heap array, which growth, compaction, import and attach replace; it is
    /// empty while mapped.
    /// </summary>
    public float[] Data => _data;

    public int Count => _slots.Count;

    /// <summary>
    /// Returns the float offset of the stored vector, slot * dimensions (slot 3 at 4 dims gives
    /// 12). On the heap path the first vector fixes the dimensions, and any later length mismatch
    /// throws.
    /// </summary>
    public int Upsert(ulong pointId, ReadOnlySpan<float> dense)
    {
        if (_mapped is not null
            && _slots.TryGetValue(pointId, out var mappedSlot)
            && _mapped.TryWriteSlot(mappedSlot, dense))
        {
            return mappedSlot * _dimensions;
        }

        if (TryReuseMappedHole(pointId, dense, out var reusedOffset))
        {
            return reusedOffset;
        }

        if (TryGrowMapped(pointId, dense, out var grownOffset))
        {
            return grownOffset;
        }

        DetachMappedToHeap();

        if (_dimensions == 0)
        {
            _dimensions = dense.Length;
        }

        if (dense.Length != _dimensions)
        {
            throw new ArgumentException($"Slab dimensions {_dimensions} != upsert length {dense.Length}.", nameof(dense));
        }

        if (!_slots.TryGetValue(pointId, out var slot))
        {
            // A new id reuses a freed slot before extending past _nextSlot; an existing id keeps
            // its slot.
            slot = _free.Count > 0 ? _free.Pop() : _nextSlot++;
            _slots[pointId] = slot;
        }

        EnsureCapacity(slot + 1);
        dense.CopyTo(_data.AsSpan(slot * _dimensions, _dimensions));
        return slot * _dimensions;
    }

    /// <summary>
    /// Offsets are slot * dimensions and change when Compact renumbers slots, so they must not be
    /// kept across a compaction.
    /// </summary>
    public bool TryGetOffset(ulong pointId, out int offset)
    {
        if (_slots.TryGetValue(pointId, out var slot))
        {
            offset = slot * _dimensions;
            return true;
        }

        offset = 0;
        return false;
    }

    /// <summary>
    /// Fails when the id is unknown or the destination length differs from the dimensions. On a
    /// mapped slab the offset is divided back into a slot number.
    /// </summary>
    public bool TryCopy(ulong pointId, Span<float> destination)
    {
        if (!TryGetOffset(pointId, out var offset) || destination.Length != _dimensions)
        {
            return false;
        }

        if (_mapped is not null)
        {
            return _mapped.TryCopySlot(offset / _dimensions, destination);
        }

        _data.AsSpan(offset, _dimensions).CopyTo(destination);
        return true;
    }

    /// <summary>
    /// An unknown id yields a zero-filled array of the current dimensions.
    /// </summary>
    public float[] CopyOf(ulong pointId)
    {
        var copy = new float[_dimensions];
        TryCopy(pointId, copy);
        return copy;
    }

    /// <summary>
    /// The slot's floats stay in place until the slot is reused or compacted away. Removing an
    /// unknown id does nothing.
    /// </summary>
    public void Remove(ulong pointId)
    {
        if (_slots.Remove(pointId, out var slot))
        {
            _free.Push(slot);
        }
    }

    /// <summary>
    /// Returns false when there are no holes, no live points or no dimensions. A mapped slab is
    /// first compacted into a new file; if that fails, it is moved to the heap and packed there.
    /// </summary>
    public bool Compact()
    {
        if (_dimensions == 0 || _slots.Count == 0 || _free.Count == 0)
        {
            return false;
        }

        if (_mapped is not null && TryCompactMapped())
        {
            return true;
        }

        DetachMappedToHeap();
        return CompactHeap();
    }

    private bool CompactHeap()
    {
        // Example: live {A:0, B:2} with hole 1 at 4 dims packs into 8 floats, with A in slot 0 and
        // B in slot 1, and _nextSlot becomes 2. New order follows dictionary enumeration.
        var fresh = GC.AllocateUninitializedArray<float>(_slots.Count * _dimensions);
        // New slots go into a second map because _slots cannot change while it is enumerated.
        var remap = new Dictionary<ulong, int>(_slots.Count);
        var write = 0;
        foreach (var (pointId, slot) in _slots)
        {
            _data.AsSpan(slot * _dimensions, _dimensions).CopyTo(fresh.AsSpan(write * _dimensions, _dimensions));
            remap[pointId] = write;
            write++;
        }

        _data = fresh;
        _slots.Clear();
        foreach (var (pointId, slot) in remap)
        {
            _slots[pointId] = slot;
        }

        _free.Clear();
        _nextSlot = write;
        return true;
    }

    /// <summary>
    /// Writes a compacted copy next to the mapped file, swaps it over that file and remounts it
    /// read-only.
    /// </summary>
    private bool TryCompactMapped()
    {
        if (_mapped is null || string.IsNullOrWhiteSpace(_mapped.Path))
        {
            return false;
        }

        var path = _mapped.Path;
        var tmp = path + ".compact.tmp";
        if (!_mapped.TryWriteCompactedFile(tmp, _slots))
        {
            return false;
        }

        // The mapping must be released before the temp file can replace the mapped path. Its
        // floats are kept on the heap first, so a failed swap or reopen loses no vector.
        DetachMappedToHeap();
        try
        {
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException)
        {
            // After a failed swap the old file is remounted but false is returned, so Compact goes
            // on to pack on the heap.
            return RemountMapped(path);
        }
        catch (UnauthorizedAccessException)
        {
            return RemountMapped(path);
        }

        return RemountMapped(path, expectSuccess: true);
    }

    /// <summary>
    /// A successful open replaces all slot state from the file and drops the heap copy; a failed
    /// open leaves the heap copy in use.
    /// </summary>
    private bool RemountMapped(string path, bool expectSuccess = false)
    {
        if (!Storage.VectorMappedEmbeddingSlab.TryOpen(path, eager: false, writable: false, out var mapped)
            || mapped is null)
        {
            return false;
        }

        AttachMapped(mapped);
        return expectSuccess;
    }

    /// <summary>
    /// The heap clone covers the whole array capacity, not just the used slots.
    /// </summary>
    public float[] IsolatedCopy()
    {
        if (_mapped is not null)
        {
            return _mapped.CopyAllFloats();
        }

        return _data.Length == 0 ? [] : (float[])_data.Clone();
    }

    /// <summary>
    /// Grows to the largest of the exact need, 16 vectors, or double the current length. Example: 4
    /// dims with empty data and one slot gives 64 floats; slot 17 then needs 68 and gets 128.
    /// </summary>
    private void EnsureCapacity(int slotCount)
    {
        var need = (long)slotCount * _dimensions;
        if (need <= _data.Length)
        {
            return;
        }

        var grow = (int)Math.Max(need, Math.Max(_dimensions * 16L, _data.Length * 2L));
        var expanded = GC.AllocateUninitializedArray<float>(grow);
        if (_data.Length > 0)
        {
            _data.AsSpan().CopyTo(expanded);
        }

        _data = expanded;
    }

    /// <summary>
    /// Applies only to new ids. If the mapped write fails, the slot assignment is removed and the
    /// hole is pushed back.
    /// </summary>
    private bool TryReuseMappedHole(ulong pointId, ReadOnlySpan<float> dense, out int offset)
    {
        offset = 0;
        if (_mapped is null || _slots.ContainsKey(pointId) || _free.Count == 0)
        {
            return false;
        }

        var slot = _free.Pop();
        _slots[pointId] = slot;
        if (_mapped.TryWriteSlot(slot, dense))
        {
            offset = slot * _dimensions;
            return true;
        }

        _slots.Remove(pointId);
        _free.Push(slot);
        return false;
    }

    /// <summary>
    /// Applies only to new ids on a file-backed mapping. The point is written into a larger temp
    /// file that replaces the mapped one, and its slot is read back from the reopened file.
    /// </summary>
    private bool TryGrowMapped(ulong pointId, ReadOnlySpan<float> dense, out int offset)
    {
        offset = 0;
        if (_mapped is null
            || string.IsNullOrWhiteSpace(_mapped.Path)
            || _slots.ContainsKey(pointId))
        {
            return false;
        }

        var path = _mapped.Path;
        var tmp = path + ".grow.tmp";
        if (!_mapped.TryWriteGrownFile(tmp, pointId, dense, _slots))
        {
            return false;
        }

        // The floats are kept on the heap before the mapping is released, so a failed move or
        // reopen falls back to the heap path with every vector.
        DetachMappedToHeap();
        try
        {
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException)
        {
            // The heap copy is current here, so Upsert adds the point on the heap.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }

        if (!Storage.VectorMappedEmbeddingSlab.TryOpen(path, eager: false, writable: false, out var reopened)
            || reopened is null)
        {
            return false;
        }

        AttachMapped(reopened);
        if (!_slots.TryGetValue(pointId, out var slot))
        {
            return false;
        }

        offset = slot * _dimensions;
        return true;
    }

    public bool IsMapped => _mapped is not null;

    public nint MappedPointer => _mapped?.Floats ?? 0;

    public int MappedFloatCount => _mapped?.FloatCount ?? 0;

    /// <summary>
    /// Takes ownership of mapped and disposes any earlier mapping. Dimensions, slots and holes are
    /// rebuilt from it, and heap data is dropped.
    /// </summary>
    public void AttachMapped(Storage.VectorMappedEmbeddingSlab mapped)
    {
        ArgumentNullException.ThrowIfNull(mapped);
        _mapped?.Dispose();
        _mapped = mapped;
        _dimensions = mapped.Dimensions;
        _nextSlot = mapped.NextSlot;
        _data = [];
        _slots.Clear();
        _free.Clear();
        foreach (var (pointId, slot) in mapped.Slots)
        {
            _slots[pointId] = slot;
        }

        FillFreeSlots(_nextSlot);
    }

    public void EnsureWritableHeap() => DetachMappedToHeap();

    public void Dispose()
    {
        _mapped?.Dispose();
        _mapped = null;
    }

    /// <summary>
    /// Copies all mapped floats before disposing the mapping, so every slot keeps its number and
    /// data.
    /// </summary>
    private void DetachMappedToHeap()
    {
        if (_mapped is null)
        {
            return;
        }

        _data = _mapped.CopyAllFloats();
        _mapped.Dispose();
        _mapped = null;
    }
}
