using System;
using System.IO;
using System.IO.Compression;

namespace BR.IO.Compression
{
    /// <summary>
    /// A zip archive read from a stream.
    /// </summary>
    public class FileArchive : IDisposable
    {
        private readonly ZipArchive _archive;

        public FileArchive(Stream stream, bool leaveOpen)
        {
            // Read mode only. With leaveOpen false, disposing the archive also disposes the
            // stream.
            _archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen);
        }

        public void ExtractToDirectory(string destinationDirectoryName, bool overwriteFiles)
        {
            _archive.ExtractToDirectory(destinationDirectoryName, overwriteFiles);
        }

        public void Dispose() => _archive.Dispose();
    }
}
