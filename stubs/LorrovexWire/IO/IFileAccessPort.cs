// Stand-in for LorrovexWire (not served by any registry): only the members PelraNor calls.
namespace LorrovexWire.IO;

/// <summary>File operations a durable log needs; callers hand in an implementation.</summary>
public interface IFileAccessPort
{
    bool FileExists(string path);

    long GetFileLengthBytes(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>Replaces the whole file so a reader sees either the old or the new bytes.</summary>
    void WriteAllBytesAtomic(string path, byte[] bytes);

    /// <summary>Appends the bytes and flushes them to disk before returning.</summary>
    void AppendAllBytes(string path, byte[] bytes);
}
