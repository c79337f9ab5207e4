using System.IO;

namespace Core.Master.Projects
{
    /// <summary>
    /// Where a project version is kept on this machine: a folder a package under the cache folder.
    /// </summary>
    public class ProjectVersionFileInfo
    {
        public ProjectVersionFileInfo(string fileId, string entryPoint, string hash, string cachePath)
        {
            FileId = fileId;
            EntryPoint = entryPoint;
            Hash = hash;
            CacheFolderPath = Path.Combine(cachePath, fileId);
        }

        public string FileId { get; }

        public string EntryPoint { get; }

        public string Hash { get; }

        public string CacheFolderPath { get; }

        public string ArchivePath => CacheFolderPath + ".zip";

        public string EntryPointPath => Path.Combine(CacheFolderPath, EntryPoint);

        /// <summary>
        /// Holds the hash of the package that the folder was filled from.
        /// </summary>
        public string HashFilePath => Path.Combine(CacheFolderPath, ".hash");
    }
}
