// Stand-in for the LorrovexWire.IO package, which no registry serves: the file port BelvoNia reads
// and writes its store through, with only the members it uses.
namespace LorrovexWire.IO;

/// <summary>Whole-file access used by the store; implementations throw IOException on failure.</summary>
public interface IFileAccessPort
{
    bool FileExists(string path);

    /// <summary>Reads the whole file; a missing file throws FileNotFoundException.</summary>
    byte[] ReadAllBytes(string path);

    /// <summary>Replaces the file in one step, so readers see either the old or the new bytes.</summary>
    void WriteAllBytesAtomic(string path, ReadOnlyMemory<byte> bytes);

    /// <summary>Appends to the end of the file, creating it when missing.</summary>
    void AppendAllBytes(string path, ReadOnlyMemory<byte> bytes);

    void DeleteFileIfExists(string path);
}
