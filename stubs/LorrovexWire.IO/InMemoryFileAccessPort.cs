// Stand-in for the LorrovexWire.IO package, which no registry serves: a volatile file port whose
// files live in this instance only.
namespace LorrovexWire.IO;

/// <summary>File port over a per-instance map of paths to bytes; nothing reaches the disk.</summary>
public sealed class InMemoryFileAccessPort : IFileAccessPort
{
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);

    public bool FileExists(string path)
    {
        lock (_files)
        {
            return _files.ContainsKey(path);
        }
    }

    public byte[] ReadAllBytes(string path)
    {
        lock (_files)
        {
            return _files.TryGetValue(path, out var bytes)
                ? (byte[])bytes.Clone()
                : throw new FileNotFoundException($"No in-memory file '{path}'.", path);
        }
    }

    public void WriteAllBytesAtomic(string path, ReadOnlyMemory<byte> bytes)
    {
        lock (_files)
        {
            _files[path] = bytes.ToArray();
        }
    }

    public void AppendAllBytes(string path, ReadOnlyMemory<byte> bytes)
    {
        lock (_files)
        {
            _files[path] = _files.TryGetValue(path, out var existing)
                ? [.. existing, .. bytes.Span]
                : bytes.ToArray();
        }
    }

    public void DeleteFileIfExists(string path)
    {
        lock (_files)
        {
            _files.Remove(path);
        }
    }
}
