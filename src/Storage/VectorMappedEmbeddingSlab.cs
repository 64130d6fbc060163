using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace BelvoNia.Storage;

/// <summary>
/// A slab file mapped into memory, in the layout VectorEmbeddingSlab.TryExport writes:
/// magic "SLAB1\0\0\0"(8), dims(4), nextSlot(4), live(4), live × (id(8) + slot(4)), then
/// nextSlot*dims little-endian floats. Floats are read and written in place.
/// </summary>
internal sealed unsafe class VectorMappedEmbeddingSlab : IDisposable
{
    private const int HeaderBytes = 20;
    private const int SlotEntryBytes = 12;

    private static ReadOnlySpan<byte> Magic => "SLAB1\0\0\0"u8;

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly Dictionary<ulong, int> _slots;
    private readonly bool _writable;
    private static int _touchSink;

    private byte* _base;

    private VectorMappedEmbeddingSlab(string path, MemoryMappedFile file, MemoryMappedViewAccessor view, byte* mappedBase,
        int dimensions, int nextSlot, int live, Dictionary<ulong, int> slots, bool writable)
    {
        Path = path;
        _file = file;
        _view = view;
        _base = mappedBase;
        Dimensions = dimensions;
        NextSlot = nextSlot;
        _slots = slots;
        _writable = writable;
        // The float block follows every table row, duplicates included.
        Floats = (nint)(mappedBase + HeaderBytes + (long)live * SlotEntryBytes);
    }

    public string Path { get; }

    public int Dimensions { get; }

    public int NextSlot { get; }

    /// <summary>The file's id→slot table as read at open.</summary>
    public IReadOnlyDictionary<ulong, int> Slots => _slots;

    /// <summary>Address of the first float; valid until Dispose.</summary>
    public nint Floats { get; }

    public int FloatCount => NextSlot * Dimensions;

    /// <summary>
    /// Maps the slab file; false for a missing, short or malformed file or any IO error. Eager
    /// touches every page once after mapping.
    /// </summary>
    public static bool TryOpen(string path, bool eager, bool writable, out VectorMappedEmbeddingSlab? slab)
    {
        slab = null;
        FileStream? stream = null;
        MemoryMappedFile? file = null;
        MemoryMappedViewAccessor? view = null;
        var acquired = false;
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            stream = new FileStream(path, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length < HeaderBytes)
            {
                return false;
            }

            var length = stream.Length;
            var access = writable ? MemoryMappedFileAccess.ReadWrite : MemoryMappedFileAccess.Read;
            file = MemoryMappedFile.CreateFromFile(stream, null, 0, access, HandleInheritability.None, leaveOpen: false);
            view = file.CreateViewAccessor(0, 0, access);
            byte* mapped = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref mapped);
            acquired = true;
            mapped += view.PointerOffset;
            if (!TryReadLayout(new ReadOnlySpan<byte>(mapped, (int)Math.Min(length, int.MaxValue)), length,
                    out var dimensions, out var nextSlot, out var live, out var slots))
            {
                return false;
            }

            if (eager)
            {
                Touch(mapped, length);
            }

            slab = new VectorMappedEmbeddingSlab(path, file, view, mapped, dimensions, nextSlot, live, slots, writable);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            if (slab is null)
            {
                if (acquired)
                {
                    view!.SafeMemoryMappedViewHandle.ReleasePointer();
                }

                view?.Dispose();
                file?.Dispose();
                if (file is null)
                {
                    stream?.Dispose();
                }
            }
        }
    }

    public float[] CopyAllFloats()
    {
        var copy = new float[FloatCount];
        FloatSpan(0, FloatCount).CopyTo(copy);
        return copy;
    }

    /// <summary>Overwrites one slot in place; only on a writable mapping and for an existing slot of the right length.</summary>
    public bool TryWriteSlot(int slot, ReadOnlySpan<float> dense)
    {
        if (!_writable || _base is null || slot < 0 || slot >= NextSlot || dense.Length != Dimensions)
        {
            return false;
        }

        dense.CopyTo(FloatSpan(slot * Dimensions, Dimensions));
        return true;
    }

    public bool TryCopySlot(int slot, Span<float> destination)
    {
        if (_base is null || slot < 0 || slot >= NextSlot || destination.Length != Dimensions)
        {
            return false;
        }

        FloatSpan(slot * Dimensions, Dimensions).CopyTo(destination);
        return true;
    }

    /// <summary>
    /// Writes a slab holding only the given points, packed into slots 0..n-1 in their old slot
    /// order; the file's table carries the new slots.
    /// </summary>
    public bool TryWriteCompactedFile(string tempPath, IReadOnlyDictionary<ulong, int> slots)
    {
        ArgumentNullException.ThrowIfNull(slots);
        if (_base is null || slots.Values.Any(slot => slot < 0 || slot >= NextSlot))
        {
            return false;
        }

        var ordered = slots.OrderBy(kv => kv.Value).ToArray();
        var table = new List<KeyValuePair<ulong, int>>(ordered.Length);
        for (var i = 0; i < ordered.Length; i++)
        {
            table.Add(new KeyValuePair<ulong, int>(ordered[i].Key, i));
        }

        return TryWriteFile(tempPath, ordered.Length, table, stream =>
        {
            foreach (var (_, slot) in ordered)
            {
                stream.Write(MemoryMarshal.AsBytes(FloatSpan(slot * Dimensions, Dimensions)));
            }
        });
    }

    /// <summary>
    /// Writes this slab's rows plus one new slot (NextSlot) holding the point, under the owner's
    /// live slot table (removes and in-place hole reuse never reach the file's own table).
    /// </summary>
    public bool TryWriteGrownFile(string tempPath, ulong pointId, ReadOnlySpan<float> dense,
        IReadOnlyDictionary<ulong, int> slots)
    {
        if (_base is null || dense.Length != Dimensions || slots.Values.Any(slot => slot < 0 || slot >= NextSlot))
        {
            return false;
        }

        var table = new Dictionary<ulong, int>(slots) { [pointId] = NextSlot };
        var row = dense.ToArray();
        return TryWriteFile(tempPath, NextSlot + 1, table, stream =>
        {
            stream.Write(MemoryMarshal.AsBytes(FloatSpan(0, FloatCount)));
            stream.Write(MemoryMarshal.AsBytes(row.AsSpan()));
        });
    }

    /// <summary>Releases the view and the file, so the caller can move another file over Path.</summary>
    public void Dispose()
    {
        if (_base is null)
        {
            return;
        }

        _base = null;
        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _file.Dispose();
    }

    private Span<float> FloatSpan(int start, int count) => new((float*)Floats + start, count);

    private bool TryWriteFile(string tempPath, int nextSlot, IEnumerable<KeyValuePair<ulong, int>> table, Action<Stream> writeFloats)
    {
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var entries = table.ToArray();
                Span<byte> head = stackalloc byte[HeaderBytes];
                Magic.CopyTo(head);
                BinaryPrimitives.WriteInt32LittleEndian(head[8..], Dimensions);
                BinaryPrimitives.WriteInt32LittleEndian(head[12..], nextSlot);
                BinaryPrimitives.WriteInt32LittleEndian(head[16..], entries.Length);
                stream.Write(head);
                Span<byte> entry = stackalloc byte[SlotEntryBytes];
                foreach (var (pointId, slot) in entries)
                {
                    BinaryPrimitives.WriteUInt64LittleEndian(entry, pointId);
                    BinaryPrimitives.WriteInt32LittleEndian(entry[8..], slot);
                    stream.Write(entry);
                }

                writeFloats(stream);
                stream.Flush(flushToDisk: true);
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(tempPath);
            return false;
        }
    }

    private static bool TryReadLayout(ReadOnlySpan<byte> bytes, long length, out int dimensions, out int nextSlot,
        out int live, out Dictionary<ulong, int> slots)
    {
        dimensions = BinaryPrimitives.ReadInt32LittleEndian(bytes[8..]);
        nextSlot = BinaryPrimitives.ReadInt32LittleEndian(bytes[12..]);
        live = BinaryPrimitives.ReadInt32LittleEndian(bytes[16..]);
        slots = [];
        if (!bytes[..Magic.Length].SequenceEqual(Magic) || dimensions < 1 || nextSlot < 0 || live < 0 ||
            HeaderBytes + (long)live * SlotEntryBytes + (long)nextSlot * dimensions * sizeof(float) > length ||
            (long)nextSlot * dimensions > int.MaxValue)
        {
            return false;
        }

        var offset = HeaderBytes;
        for (var i = 0; i < live; i++, offset += SlotEntryBytes)
        {
            var slot = BinaryPrimitives.ReadInt32LittleEndian(bytes[(offset + 8)..]);
            if (slot < 0 || slot >= nextSlot)
            {
                return false;
            }

            slots[BinaryPrimitives.ReadUInt64LittleEndian(bytes[offset..])] = slot;
        }

        return true;
    }

    private static void Touch(byte* mapped, long length)
    {
        var sink = 0;
        for (long at = 0; at < length; at += Environment.SystemPageSize)
        {
            sink += mapped[at];
        }

        Volatile.Write(ref _touchSink, sink);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover temp file is overwritten by the next attempt.
        }
    }
}

/// <summary>Maps a slab file only to bring it into the page cache.</summary>
internal static class VectorMappedSlab
{
    /// <summary>Maps the file read-only and, when eager, touches its pages, then releases it; IO errors are swallowed.</summary>
    public static void TryMapPhysical(string path, bool eager)
    {
        if (VectorMappedEmbeddingSlab.TryOpen(path, eager, writable: false, out var slab))
        {
            slab?.Dispose();
        }
    }
}
