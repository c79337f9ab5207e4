using System.Threading;
using System.Threading.Tasks;

namespace BR.Master.Data
{
    /// <summary>
    /// Values and credentials that the Master keeps, by id or by key.
    /// </summary>
    public interface IMasterData
    {
        Task<string> GetValueByIdAsync(int id, CancellationToken cancellationToken = default);

        Task<string> GetValueByKeyAsync(string key, CancellationToken cancellationToken = default);

        /// <summary>
        /// Credentials are read through their own methods, apart from plain values.
        /// </summary>
        Task<string> GetCredentialByIdAsync(int id, CancellationToken cancellationToken = default);

        Task<string> GetCredentialByKeyAsync(string key, CancellationToken cancellationToken = default);

        Task SetValueByIdAsync(int id, string value, CancellationToken cancellationToken = default);

        Task SetValueByKeyAsync(string key, string value, CancellationToken cancellationToken = default);

        /// <summary>
        /// Changes the value, type and description of an existing element found by id.
        /// </summary>
        Task UpdateDataByIdAsync(int dataId, string value, DataType type, string description = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the element with this key, or creates it when there is none.
        /// </summary>
        Task UpdateOrCreateDataByKeyAsync(string key, string value, DataType type, string description = null, CancellationToken cancellationToken = default);
    }
}
