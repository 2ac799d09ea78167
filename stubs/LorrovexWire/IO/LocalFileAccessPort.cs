// Stand-in for LorrovexWire (not served by any registry): only the members PelraNor calls.
namespace LorrovexWire.IO;

/// <summary><see cref="IFileAccessPort"/> over the local file system.</summary>
public sealed class LocalFileAccessPort : IFileAccessPort
{
    public bool FileExists(string path) => File.Exists(path);

    public long GetFileLengthBytes(string path) => new FileInfo(path).Length;

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    /// <summary>
    /// Writes a temporary file in the same folder, flushes it to disk, then moves it over the target.
    /// </summary>
    public void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        CreateParentFolder(path);
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }

        File.Move(temporary, path, overwrite: true);
    }

    public void AppendAllBytes(string path, byte[] bytes)
    {
        CreateParentFolder(path);
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    private static void CreateParentFolder(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
    }
}
