/*
 * Sends one HTTP request whose body can mix file and string parts, then stores the status and
 * response headers and either returns the body as text (option 0) or writes it to PathToFile (any
 * other option, including none). Execute builds a handler from the SSL and credential settings,
 * then a client with the timeout, and passes the request through helpers in order: Basic
 * authorization from the URL's user info, compiled headers, the verb, and the body parts. On a
 * send failure it derives Status from the exception, stores the exception in RuntimeException and
 * returns before reading any result. GetRepresentation splits on the same option 0 test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Activities.HTTP.Core;
using Activities.HTTP.Core.AbstractClasses;
using BR.Collections;
using BR.Core;
using BR.Core.Attributes;
using BR.Core.Interface;
using CodeContractor.FeatureManagement;
using static BR.Core.Enums.Global;
using Enums = BR.Enums;

namespace Activities.HTTP
{
    [LocalizableScreenName("HTTPResponses_ScreenName", typeof(Properties.Resources))]
    [LocalizableDescription("HTTPResponses_Description", typeof(Properties.Resources))]
    [LocalizableOptionList(typeof(Properties.Resources), "HTTPResponses_Option0", "HTTPResponses_Option1")]
    [LocalizableOptionsDescriptions(typeof(Properties.Resources), "HTTPResponses_Option0_Description", "HTTPResponses_Option1_Description")]
    [PathIndex(180, 10)]
    [PlatformCompatibility(Enums.PlatformCompatibilityTypes.Desktop, Enums.PlatformCompatibilityTypes.Attended)]
    public class HTTPResponsesWithFile : HTTPBase
    {
        [LocalizableScreenName("HTTPResponses_Url_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Url_Description", typeof(Properties.Resources))]
        [IsRequired(true)]
        public string Url { get; set; }

        [LocalizableScreenName("HTTPResponses_ContenDataType_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_ContenDataType_Description", typeof(Properties.Resources))]
        public string ContenDataType { get; set; }

        [LocalizableScreenName("HTTPResponses_Timeout_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Timeout_Description", typeof(Properties.Resources))]
        public int Timeout { get; set; } = 20;

        public enum TypeMethod
        {
            Post,
            Get,
            Put,
            Delete,
            Patch
        }

        [LocalizableScreenName("HTTPResponses_Method_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Method_Description", typeof(Properties.Resources))]
        public TypeMethod Method { get; set; } = TypeMethod.Get;

        [LocalizableScreenName("HTTPResponses_Headers_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Headers_Description", typeof(Properties.Resources))]
        public DictionarySettings Headers { get; set; }

        [LocalizableScreenName("HTTPResponses_PostData_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_PostDataWithFile_Description", typeof(Properties.Resources))]
        public CollectionDataBase PostData { get; set; }

        /// <summary>
        /// File names handed out to the file parts of PostData; AddContent decides which part sees
        /// which names.
        /// </summary>
        [LocalizableScreenName("HTTPResponses_FileNames_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_FileNames_Description", typeof(Properties.Resources))]
        public FileNamesToSend FileNames { get; set; }


        [LocalizableScreenName("HTTPResponses_Encode_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_Encode_Description", typeof(Properties.Resources))]
        public string DataEncode { get; set; } = "utf-8";

        /// <summary>
        /// Target file when the body is saved; an existing file is overwritten, since it is opened
        /// with FileMode.Create.
        /// </summary>
        [LocalizableScreenName("HTTPResponses_PathToFile_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_PathToFile_Description", typeof(Properties.Resources))]
        [IsFilePathChooser(Enums.FileType.All, true)]
        [Options(1)]
        public string PathToFile { get; set; }

        [LocalizableScreenName("HTTPResponses_DisableSslValidation_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_DisableSslValidation_Description", typeof(Properties.Resources))]
        public bool DisableSslValidation { get; set; }

        [LocalizableScreenName("HTTPResponses_UseDefaultNetworkCredentials_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_UseDefaultNetworkCredentials_Description", typeof(Properties.Resources))]
        public bool UseDefaultNetworkCredentials { get; set; }

        [LocalizableScreenName("HTTPResponses_ContentResult_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_ContentResult_Description", typeof(Properties.Resources))]
        [Options(0)]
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

        [LocalizableScreenName("HTTPResponses_RuntimeException_ScreenName", typeof(Properties.Resources))]
        [LocalizableDescription("HTTPResponses_RuntimeException_Description", typeof(Properties.Resources))]
        [IsOut(true, false)]
        public Exception RuntimeException { get; set; }

        public override void Execute(int? optionID)
        {
            // Disposed after the client below, since using declarations dispose in reverse order.
            using var httpClientHandler = !DisableSslValidation ? GetHttpClientHandler() : GetHttpClientHandlerWithoutSslVerification();

            // All three conditions must hold; otherwise the setting is ignored and the request
            // goes without the current user's credentials.
            if (RpaFeatureManager.Default.IsEnabled(Features.HttpResponseWithFileUseDefaultNetworkCredentials)
                && UseDefaultNetworkCredentials
                && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                httpClientHandler.UseDefaultCredentials = true;
                httpClientHandler.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            // The false argument stops the client from disposing the handler, leaving that to the
            // handler's own using declaration.
            using var client = new HttpClient(httpClientHandler, false);
            client.Timeout = TimeSpan.FromSeconds(Timeout);

            // A relative or malformed URL throws UriFormatException here, before anything is sent.
            var uri = new Uri(Url);
            var request = new HttpRequestMessage {RequestUri = uri};

            // Credentials go onto the client's default headers, which only fill in names the
            // request lacks, so an Authorization entry in Headers takes precedence.
            AddAuthorizationFromUrlHeader(uri, client);

            AddHeaders(request);
            SetRequestMethod(request);

            if (PostData != null)
            {
                AddContent(request);
            }

            Task<HttpResponseMessage> response;
            try
            {
                // Task.Wait reports a failed send as an AggregateException around the real error,
                // which is why the catch also looks inside one.
                response = client.SendAsync(request, CancellationToken);
                response.Wait(CancellationToken);
            }
            catch (Exception ex)
            {
                // 417 is the fallback; it is replaced when an HttpRequestException, alone or as
                // the inner exception of an AggregateException, carries a status code. Example: an
                // inner exception with StatusCode 503 gives Status 503.
                Status = 417;
                switch (ex)
                {
                    case HttpRequestException httpRequestException when httpRequestException.StatusCode.HasValue:
                        Status = (int)httpRequestException.StatusCode.Value;
                        break;
                    case AggregateException aggregateException when aggregateException.InnerException is HttpRequestException httpRequestException && httpRequestException.StatusCode.HasValue:
                        Status = (int)httpRequestException.StatusCode.Value;
                        break;
                }
                RuntimeException = ex;
                return;
            }

            // Reached only after a response: error codes like 404 are stored as-is, and the body
            // is still read or saved.
            Status = (int)response.Result.StatusCode;
            // A null optionID fails this test and takes the file branch.
            if (optionID.HasValue && optionID == 0)
            {
                ContentResult = response.Result.Content?.ReadAsStringAsync().Result;
            }
            else
            {
                // The body is copied to disk as a stream rather than read into one string.
                var stream = response.Result.Content?.ReadAsStreamAsync().Result;

                using var fileStream = new FileStream(PathToFile, FileMode.Create);
                stream.CopyTo(fileStream);
            }

            // Only response headers are gathered; content headers such as Content-Type stay out.
            // Multiple values are joined with ", ", so values a and b give "a, b".
            var headers = response.Result.Headers;
            HeadersResult = new Dictionary<string, string>();
            foreach (var h in headers)
            {
                HeadersResult.Add(h.Key, string.Join(", ", h.Value));
            }
        }

        private void AddAuthorizationFromUrlHeader(Uri uri, HttpClient client)
        {
            if (string.IsNullOrWhiteSpace(uri.UserInfo))
                return;

            var authHeader = Convert.ToBase64String(Encoding.GetEncoding(DataEncode).GetBytes(uri.UserInfo));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);
        }

        /// <summary>
        /// Gives each body part its extra settings, then has it add itself to the request with
        /// ContenDataType. A single part receives the whole FileNames list; with several parts,
        /// each file part receives the names not yet taken, then the first remaining name is
        /// dropped. Example: names [a, b] and parts [file, string, file]: the first file sees [a,
        /// b] at its call, the string part gets DataEncode, the second file sees [b].
        /// </summary>
        private void AddContent(HttpRequestMessage request)
        {
            var content = PostData.Data;

            // Count() enumerates Data; an empty sequence skips this branch and the loop below then
            // adds nothing.
            if (content.Count() == 1)
            {
                var data = content.First();

                if (data is IFileData fileData)
                    fileData.AddFileInfo(FileNames?.FilesNames);
                else if (data is IStringData stringData)
                    stringData.AddEncode(DataEncode);

                data.AddContent(request, ContenDataType);
                return;
            }

            // A copy, so dropping names below leaves FileNames untouched; null names become an
            // empty list.
            var filesNames = FileNames?.FilesNames?.ToList() ?? new List<string>();

                foreach (var data in content)
                {
                    if (data is IFileData fileData)
                    {
                        fileData.AddFileInfo(filesNames);

                        // Guarding the removal lets extra file parts run on with an empty list
                        // instead of throwing.
                        if (filesNames.Count > 0)
                            filesNames.RemoveAt(0);
                    }
                    else if (data is IStringData stringData)
                        stringData.AddEncode(DataEncode);

                    data.AddContent(request, ContenDataType);
                }
            }

        /// <summary>
        /// Headers is skipped when null or when no arguments were entered. The cast throws
        /// InvalidCastException if Build returns anything other than a Dictionary&lt;string,
        /// object&gt;.
        /// </summary>
        private void AddHeaders(HttpRequestMessage request)
        {
            if (Headers is null || Headers.ArgumentsToCompile.Count <= 0)
                return;

            foreach (var item in (Dictionary<string, object>)Headers.Build())
            {
                // Content headers such as Content-Type are refused on request headers and end in
                // this exception.
                if (!request.Headers.TryAddWithoutValidation(item.Key, item.Value.ToString()))
                {
                    throw new ArgumentException(Properties.Resources.HTTPResponses_FailedToAddHeader);
                }
            }
        }

        private void SetRequestMethod(HttpRequestMessage request)
        {
            // An enum value outside the named ones keeps the request's existing method, GET by
            // default.
            request.Method = Method switch
            {
                TypeMethod.Post => HttpMethod.Post,
                TypeMethod.Get => HttpMethod.Get,
                TypeMethod.Put => HttpMethod.Put,
                TypeMethod.Delete => HttpMethod.Delete,
                TypeMethod.Patch => HttpMethod.Patch,
                _ => request.Method
            };
        }

        /// <summary>
        /// Uses the same option 0 split as Execute, so a null option shows the file-saving text.
        /// </summary>
        public override string GetRepresentation(int? optionID)
        {
            return optionID is 0
                ? Properties.Resources.HTTPResponses_Representation_Option0
                : Properties.Resources.HTTPResponses_Representation_Option1;
        }

        private static HttpClientHandler GetHttpClientHandler()
        {
            // Advertises gzip and deflate and decompresses such bodies before the content is read.
            return new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        }

        private static HttpClientHandler GetHttpClientHandlerWithoutSslVerification()
        {
            // Returning true for every certificate lets the TLS handshake proceed despite any
            // policy errors.
            return new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) => true,
            };
        }
    }
}
