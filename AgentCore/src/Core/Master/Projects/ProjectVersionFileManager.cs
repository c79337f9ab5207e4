/*
 * Saves a downloaded project package into a per-file cache folder and says whether that folder can
 * be reused. The hash marker and the validity check are delegated to
 * ProjectVersionFileCacheManager, which works on the same path info.
 */
using System.IO;
using System.IO.Abstractions;
using BR.IO.Compression;

namespace Core.Master.Projects
{
    /// <summary>
    /// Keeps project versions downloaded whole over HTTP in the cache folder.
    /// </summary>
    public class ProjectVersionFileManager
    {
        private readonly ProjectVersionFileInfo _info;

        private readonly IFileSystem _fileSystem;

        private readonly ProjectVersionFileCacheManager _cache;

        public ProjectVersionFileManager(string basePath, string cacheFolder, ProjectVersionFileInfo info, IFileSystem fileSystem)
        {
            // Rebuilds the info so that the cache root is basePath joined with cacheFolder; only
            // the id, entry point and hash are kept from the given info.
            _info = new ProjectVersionFileInfo(info.FileId, info.EntryPoint, info.Hash, Path.Combine(basePath, cacheFolder));
            _fileSystem = fileSystem;
            _cache = new ProjectVersionFileCacheManager(_info, fileSystem);
        }

        public string ProjectVersionEntryPoint => _info.EntryPointPath;

        public bool CheckValidCache() => _cache.CheckValidCache();

        public void Save(ProjectVersionFile projectVersionFile)
        {
            // Clears the old folder first, so that files of an earlier package don't linger beside
            // the new ones.
            _cache.RemoveCache();
            _fileSystem.Directory.CreateDirectory(_info.CacheFolderPath);

            using (var archive = new FileArchive(new MemoryStream(projectVersionFile.Data), false))
            {
                archive.ExtractToDirectory(_info.CacheFolderPath, true);
            }

            // Written last: if extraction throws, no hash file exists and CheckValidCache stays
            // false for the half-filled folder.
            _cache.CreateCache();
        }
    }
}
