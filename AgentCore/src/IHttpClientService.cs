namespace Agent.Core
{
    /// <summary>
    /// The HTTP client that the Agent shares with what it runs, set to the Master's address and
    /// token on each start request.
    /// </summary>
    public interface IHttpClientService
    {
        void SetBearerToken(string token);

        void SetBaseUrl(string url);
    }
}
