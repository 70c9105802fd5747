/*
 * The file system the tool works through: the System.IO.Abstractions interfaces, so that Directory,
 * File and Path calls can be replaced in one place.
 */
namespace SpecSync.IO
{
    public interface IFileSystem : System.IO.Abstractions.IFileSystem
    {
    }

    public class FileSystem : System.IO.Abstractions.FileSystem, IFileSystem
    {
        public static readonly FileSystem Instance = new();
    }

    /// <summary>
    /// Path helpers with a single overload each, so that they can be used as method groups.
    /// </summary>
    public static class Path
    {
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
    }
}
