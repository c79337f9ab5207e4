/*
 * Sends one HTTP request built from the activity's properties and copies the status code, body
 * text and response headers into its output properties. Execute creates a client with the
 * configured timeout, adds the compiled headers, maps Method to an HTTP verb, attaches PostData as
 * string content when it is non-empty, then blocks on the send. A failure while sending ends the
 * run with Status 417 and leaves ContentResult and HeadersResult as they were.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using BR.Collections;
using BR.Core;
using BR.Core.Attributes;
using BR.Core.Interface;
using static BR.Core.Enums.Global;
using Enums = BR.Enums;

namespace Activities.HTTP
{
    [LocalizableScreenName("HTTPResponses_ScreenName", typeof(Properties.Resources))]
    [LocalizableRepresentation("HTTPResponses_Representation", typeof(Properties.Resources))]
    [LocalizableDescription("HTTPResponses_Description", typeof(Properties.Resources))]
    [Deprecated(true)]
    public class HTTPResponses : HTTPBase
    {
        [LocalizableScreenName("HTTPResponses_Url_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Url_Description", typeof(Properties.Resources))]
        [IsRequired(true)]
        public string Url { get; set; }

        /// <summary>
        /// Media type for the request body, used only when PostData is non-empty; when blank,
        /// StringContent falls back to text/plain.
        /// </summary>
        [LocalizableScreenName("HTTPResponses_ContenDataType_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_ContenDataType_Description", typeof(Properties.Resources))]
        public string ContenDataType { get; set; }


        /// <summary>
        /// Seconds: 20 becomes a 20-second HttpClient timeout, and a timeout is reported as Status
        /// 417 rather than thrown.
        /// </summary>
        [LocalizableScreenName("HTTPResponses_Timeout_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Timeout_Description", typeof(Properties.Resources))]
        public int Timeout { get; set; } = 20;

        public enum TypeMethod
        {
            Post, Get, Put, Delete
        }

        [LocalizableScreenName("HTTPResponses_Method_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Method_Description", typeof(Properties.Resources))]
        public TypeMethod Method { get; set; } = TypeMethod.Get;

        [LocalizableScreenName("HTTPResponses_Headers_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Headers_Description", typeof(Properties.Resources))]
        public DictionarySettings Headers { get; set; }

        /// <summary>
        /// Request body text; the default empty string sends no content at all, whatever the
        /// method, while any text is sent even with GET.
        /// </summary>
        [LocalizableScreenName("HTTPResponses_PostData_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_PostData_Description", typeof(Properties.Resources))]
        public string PostData { get; set; } = "";

        /// <summary>
        /// Encoding name passed to Encoding.GetEncoding; a blank value switches to
        /// Encoding.Default, and an unknown name throws.
        /// </summary>
        [LocalizableScreenName("HTTPResponses_Encode_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Encode_Description", typeof(Properties.Resources))]
        public string DataEncode { get; set; } = "utf-8";

        [LocalizableScreenName("HTTPResponses_ContentResult_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_ContentResult_Description", typeof(Properties.Resources))]
        [IsOut(true, false)]
        public string ContentResult { get; set; }

        [LocalizableScreenName("HTTPResponses_HeadersResult_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_HeadersResult_Description", typeof(Properties.Resources))]
        [IsOut(true, false)]
        public Dictionary<string, string> HeadersResult { get; set; }

        [LocalizableScreenName("HTTPResponses_Status_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Status_Description", typeof(Properties.Resources))]
        [IsOut(true, false)]
        public int Status { get; set; }

        public override void Execute(int? optionID)
        {
            // A new client per run, disposed when Execute returns, so no connection or timeout
            // setting carries over between runs.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(Timeout);

            var message = new HttpRequestMessage { RequestUri = new Uri(Url) };

            // Headers are applied only when some arguments were entered; a null Headers skips the
            // block because the null-conditional comparison yields false.
            if (Headers?.ArgumentsToCompile.Count > 0)
            {
                foreach (var item in (Headers.Build() as Dictionary<string, object>))
                {
                    // Request headers refuse content headers such as Content-Type, so those end in
                    // this exception; the body's media type has to come from ContenDataType.
                    if (!message.Headers.TryAddWithoutValidation(item.Key, item.Value.ToString()))
                    {
                        throw new ArgumentException(Properties.Resources.HTTPResponses_FailedToAddHeader);
                    }
                }
            }
            // Each enum value has a case; a value outside them leaves HttpRequestMessage's default
            // GET.
            switch (Method)
            {
                case TypeMethod.Post:
                    message.Method = HttpMethod.Post;
                    break;
                case TypeMethod.Get:
                    message.Method = HttpMethod.Get;
                    break;
                case TypeMethod.Put:
                    message.Method = HttpMethod.Put;
                    break;
                case TypeMethod.Delete:
                    message.Method = HttpMethod.Delete;
                    break;
            }

            if (!string.IsNullOrEmpty(PostData))
            {
                Encoding encoding;
                if (string.IsNullOrWhiteSpace(DataEncode))
                    encoding = Encoding.Default;
                else
                    encoding = Encoding.GetEncoding(DataEncode);

                if (string.IsNullOrWhiteSpace(ContenDataType))
                    message.Content = new StringContent(PostData, encoding);
                else
                    message.Content = new StringContent(PostData, encoding, ContenDataType);
            }

            Task<HttpResponseMessage> response = null;
            try
            {
                // Wait blocks until the response arrives, the timeout passes or the activity's
                // CancellationToken fires; those failures and network errors all reach the catch
                // below.
                response = client.SendAsync(message, CancellationToken);
                response.Wait(CancellationToken);
            }
            catch (Exception)
            {
                // Any send failure gives 417, so Status alone cannot tell a timeout from a refused
                // connection.
                Status = 417;
                return;
            }

            // Error codes such as 404 or 500 do not throw here: they are stored as-is and the body
            // is still read.
            Status = (int)response.Result.StatusCode;
            ContentResult = response.Result.Content?.ReadAsStringAsync().Result;
            // Only response headers are collected; headers on the content, such as Content-Type or
            // Content-Length, are not included.
            var headers = response.Result.Headers;
            HeadersResult = new Dictionary<string, string>();
            foreach (var h in headers)
            {
                // Multi-valued headers are flattened: two Set-Cookie values a=1 and b=2 become
                // "a=1, b=2".
                HeadersResult.Add(h.Key, string.Join(", ", h.Value));
            }
        }
    }
}
