using System.Collections.Generic;
using System.Net.Http;
using BR.Core.Interface;

namespace Activities.HTTP.Core.AbstractClasses
{
    /// <summary>
    /// The pieces of the content of a request. One piece of text is sent as it is; files, and
    /// more than one piece, are sent as multipart form data, text in fields named "data" and
    /// files in fields named "file".
    /// </summary>
    public class CollectionDataBase
    {
        public List<IData> Data { get; set; } = new List<IData>();

        /// <summary>
        /// Makes the content of the request multipart, with any content it had as the first part.
        /// </summary>
        internal static MultipartFormDataContent GetMultipartContent(HttpRequestMessage request)
        {
            if (request.Content is MultipartFormDataContent multipart)
                return multipart;

            multipart = new MultipartFormDataContent();
            if (request.Content != null)
                multipart.Add(request.Content, "data");
            request.Content = multipart;
            return multipart;
        }
    }
}
