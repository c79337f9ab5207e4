/*
 * Holds the Master's base address and bearer token. SetBaseUrl throws UriFormatException for text
 * that isn't an absolute URI.
 */
using System;

namespace Agent.Core
{
    public class HttpClientService : IHttpClientService
    {
        public Uri BaseUrl { get; private set; }

        public string Token { get; private set; }

        public void SetBearerToken(string token) => Token = token;

        public void SetBaseUrl(string url) => BaseUrl = new Uri(url);
    }
}
