/*
 * The file actions the configuration loader and the tasks need, over the tool's file system.
 */
namespace SpecSync.IO
{
    public interface IFileSystemActions
    {
        bool FileExists(string path);
        string ReadAllText(string path);
    }

    public class SpecSyncFileSystemActions : IFileSystemActions
    {
        private readonly IFileSystem _fileSystem;

        public SpecSyncFileSystemActions(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public bool FileExists(string path) => _fileSystem.File.Exists(path);

        public string ReadAllText(string path) => _fileSystem.File.ReadAllText(path);
    }
}
