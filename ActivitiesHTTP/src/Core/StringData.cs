/*
 * Adds text as request content, in UTF-8 unless AddEncode names another encoding: the first piece
 * becomes the whole content, and a later one makes the content multipart and joins it as a "data"
 * field.
 */
using System.Net.Http;
using System.Text;
using Activities.HTTP.Core.AbstractClasses;
using BR.Core.Interface;

namespace Activities.HTTP.Core
{
    public class StringData : IStringData
    {
        private Encoding _encoding = Encoding.UTF8;

        public StringData(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public void AddEncode(string encode)
        {
            // A blank name picks Encoding.Default; an unknown one makes GetEncoding throw.
            _encoding = string.IsNullOrWhiteSpace(encode) ? Encoding.Default : Encoding.GetEncoding(encode);
        }

        public void AddContent(HttpRequestMessage request, string contentType)
        {
            var content = string.IsNullOrWhiteSpace(contentType)
                ? new StringContent(Text, _encoding)
                : new StringContent(Text, _encoding, contentType);

            if (request.Content == null)
                request.Content = content;
            else
                CollectionDataBase.GetMultipartContent(request).Add(content, "data");
        }
    }
}
