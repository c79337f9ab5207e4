/*
 * Adds a file, read whole from disk on each call, as a part named "file" of the request's
 * multipart content, under the name from AddFileInfo or else the file's own name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Activities.HTTP.Core.AbstractClasses;
using BR.Core.Interface;

namespace Activities.HTTP.Core
{
    public class FileData : IFileData
    {
        private string _fileName;

        public FileData(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public void AddFileInfo(IEnumerable<string> fileNames)
        {
            // A null or empty list leaves no name set.
            _fileName = fileNames?.FirstOrDefault();
        }

        public void AddContent(HttpRequestMessage request, string contentType)
        {
            var content = new ByteArrayContent(File.ReadAllBytes(Path));
            // A blank content type becomes application/octet-stream.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
            CollectionDataBase.GetMultipartContent(request).Add(content, "file", _fileName ?? System.IO.Path.GetFileName(Path));
        }
    }
}
