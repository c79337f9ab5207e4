using System.Net.Http;

namespace BR.Core.Interface
{
    /// <summary>
    /// A piece of the content of a request.
    /// </summary>
    public interface IData
    {
        void AddContent(HttpRequestMessage request, string contentType);
    }
}
