using System.IO.Abstractions;

namespace Core.Master.Projects
{
    /// <summary>
    /// A cached project version is valid when it was filled from a package of the same hash and
    /// holds the entry point.
    /// </summary>
    public class ProjectVersionFileCacheManager
    {
        private readonly ProjectVersionFileInfo _info;

        private readonly IFileSystem _fileSystem;

        public ProjectVersionFileCacheManager(ProjectVersionFileInfo info, IFileSystem fileSystem)
        {
            _info = info;
            _fileSystem = fileSystem;
        }

        public bool CheckValidCache()
        {
            return _fileSystem.File.Exists(_info.HashFilePath)
                && _fileSystem.File.ReadAllText(_info.HashFilePath) == _info.Hash
                && _fileSystem.File.Exists(_info.EntryPointPath);
        }

        public void RemoveCache()
        {
            if (_fileSystem.Directory.Exists(_info.CacheFolderPath))
            {
                _fileSystem.Directory.Delete(_info.CacheFolderPath, true);
            }
        }

        public void CreateCache()
        {
            _fileSystem.File.WriteAllText(_info.HashFilePath, _info.Hash);
        }
    }
}
