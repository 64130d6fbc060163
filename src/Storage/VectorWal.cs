using System.Buffers.Binary;
using BelvoNia.Format;
using LorrovexWire.IO;
using Robotico.Result;

namespace BelvoNia.Storage;

/// <summary>
/// Append-only write-ahead log. Frame: op(1), payload length(4, LE), payload, CRC-32(4, LE) of the
/// op, length and payload bytes.
/// </summary>
internal sealed class VectorWal
{
    private const int HeaderBytes = 5;
    private const int ChecksumBytes = 4;

    private static readonly uint[] CrcTable = BuildCrcTable();

    private readonly IFileAccessPort _files;
    private readonly string _walPath;
    private readonly object _appendGate = new();

    private VectorWal(IFileAccessPort files, string walPath)
    {
        _files = files;
        _walPath = walPath;
    }

    /// <summary>Empties the WAL, or cuts it back to the whole frames kept, creating it when missing.</summary>
    public static Result Truncate(IFileAccessPort files, string walPath, ReadOnlyMemory<byte> kept = default)
    {
        try
        {
            files.WriteAllBytesAtomic(walPath, kept);
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.Io($"WAL truncate failed for '{walPath}': {ex.Message} Hint: check the folder is writable."));
        }
    }

    /// <summary>Opens the WAL for appending; a missing WAL is created empty.</summary>
    public static Result<VectorWal> OpenAppend(IFileAccessPort files, string walPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        try
        {
            if (!files.FileExists(walPath))
            {
                files.AppendAllBytes(walPath, ReadOnlyMemory<byte>.Empty);
            }

            return Result.Success(new VectorWal(files, walPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<VectorWal>(VectorErrors.Io($"WAL open failed for '{walPath}': {ex.Message} Hint: check the folder is writable."));
        }
    }

    public Result Append(VectorWalOp op, byte[] payload) => AppendMany([(op, payload)]);

    /// <summary>Writes every frame of the batch in one append, so a crash leaves at most a torn tail.</summary>
    public Result AppendMany(IReadOnlyList<(VectorWalOp Op, byte[] Payload)> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        var total = 0L;
        foreach (var (_, payload) in frames)
        {
            total += HeaderBytes + payload.Length + ChecksumBytes;
        }

        if (total == 0)
        {
            return Result.Success();
        }

        var buffer = new byte[total];
        var offset = 0;
        foreach (var (op, payload) in frames)
        {
            offset += WriteFrame(buffer.AsSpan(offset), op, payload);
        }

        try
        {
            lock (_appendGate)
            {
                _files.AppendAllBytes(_walPath, buffer);
            }

            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.Io($"WAL append failed for '{_walPath}': {ex.Message} Hint: check disk space and permissions."));
        }
    }

    /// <summary>
    /// Applies frames in order. A torn last frame ends the replay quietly and is cut from the log, so
    /// later appends follow whole frames; a bad checksum or an unknown op is a WalFrame error; the
    /// first apply error is returned as is.
    /// </summary>
    public static Result Replay(IFileAccessPort files, string walPath, Func<VectorWalOp, byte[], Result> apply)
    {
        ArgumentNullException.ThrowIfNull(apply);
        byte[] bytes;
        try
        {
            if (!files.FileExists(walPath))
            {
                return Result.Success();
            }

            bytes = files.ReadAllBytes(walPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.Io($"WAL read failed for '{walPath}': {ex.Message} Hint: check the file is readable."));
        }

        var offset = 0;
        while (bytes.Length - offset >= HeaderBytes)
        {
            var length = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 1, 4));
            var room = bytes.Length - offset - HeaderBytes - ChecksumBytes;
            if (room < 0 || length > (uint)room)
            {
                // A frame cut short by a crash during append: everything before it is durable.
                break;
            }

            var frameBytes = HeaderBytes + (int)length;
            var stored = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + frameBytes, ChecksumBytes));
            if (stored != Crc32(bytes.AsSpan(offset, frameBytes)))
            {
                return Result.Error(VectorErrors.WalFrame($"WAL frame at byte {offset} has a bad checksum. Hint: the log is corrupt; restore from a backup."));
            }

            var op = (VectorWalOp)bytes[offset];
            if (!Enum.IsDefined(op))
            {
                return Result.Error(VectorErrors.WalFrame($"WAL frame at byte {offset} has unknown op {bytes[offset]}. Hint: open it with the version that wrote it."));
            }

            var applied = apply(op, bytes.AsSpan(offset + HeaderBytes, (int)length).ToArray());
            if (applied.IsError(out var error))
            {
                return Result.Error(error);
            }

            offset += frameBytes + ChecksumBytes;
        }

        return offset < bytes.Length ? Truncate(files, walPath, bytes.AsMemory(0, offset)) : Result.Success();
    }

    private static int WriteFrame(Span<byte> destination, VectorWalOp op, byte[] payload)
    {
        destination[0] = (byte)op;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), (uint)payload.Length);
        payload.CopyTo(destination[HeaderBytes..]);
        var frameBytes = HeaderBytes + payload.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(frameBytes, ChecksumBytes), Crc32(destination[..frameBytes]));
        return frameBytes + ChecksumBytes;
    }

    /// <summary>CRC-32 (IEEE, reflected polynomial 0xEDB88320).</summary>
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return ~crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (var n = 0u; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }
}
