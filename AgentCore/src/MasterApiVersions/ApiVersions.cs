/*
 * Gates Agent features on the version the Master reports, and checks connection state and data
 * arguments before calls go out. Each feature constant is compared with MasterVersion. A missing
 * version counts as too old, so every version check fails while the agent is disconnected.
 */
using System;
using BR.Master;
using BR.Master.Data;
using BR.Master.Enum;

namespace MasterApiVersions
{
    /// <summary>
    /// The first Master version that serves each part of the API, and the checks made against the
    /// version a Master reports.
    /// </summary>
    public static class ApiVersions
    {
        /// <summary>
        /// Version compares its parts as numbers, so 1.5 is older than 1.10, even though 1.5 is
        /// greater than 1.10 as a decimal.
        /// </summary>
        public static readonly Version Queue = new Version(1, 5);
        public static readonly Version QueueExtended = new Version(1, 10);
        public static readonly Version NewRobotParams = new Version(1, 14);
        public static readonly Version CompetitiveLicense = new Version(1, 16);
        public static readonly Version Data = new Version(1, 18);
        public static readonly Version QueueFilters = new Version(1, 20);
        public static readonly Version DataCredentials = new Version(1, 22);
        public static readonly Version UserDisconnectAgentRequest = new Version(1, 24);
        public static readonly Version QueueFiltersExtended = new Version(1, 26);
        public static readonly Version QueueExtendedV2 = new Version(1, 28);
        public static readonly Version QueueCancelItem = new Version(1, 30);
        public static readonly Version TaskSoftStop = new Version(1, 32);
        public static readonly Version LogBatching = new Version(1, 34);
        public static readonly Version IDP = new Version(1, 36);
        public static readonly Version UpdateOrCreateData = new Version(1, 38);
        public static readonly Version QueueDraft = new Version(1, 40);
        public static readonly Version ProjectHub = new Version(1, 42);

        public static bool IsCompatibleWith(this IMasterConnection connection, Version version)
        {
            // A Master reporting 1.30 passes QueueCancelItem (1.30) but fails TaskSoftStop (1.32).
            // A reported 1.30.2 also passes, because a missing build part ranks below any given
            // one.
            return connection.MasterVersion is not null && connection.MasterVersion >= version;
        }

        /// <summary>
        /// Throws NotSupportedException when the Master is older than the version given.
        /// </summary>
        public static void VerifyVersion(this IMasterConnection connection, Version version)
        {
            if (!connection.IsCompatibleWith(version))
            {
                throw new NotSupportedException($"The Master version {connection.MasterVersion} does not support this call. Version {version} or later is needed.");
            }
        }

        public static void VerifyConnection(this IMasterStatus connection)
        {
            // Every status other than Connected throws.
            if (connection.Status != ConnectionStatus.Connected)
            {
                throw new InvalidOperationException($"The agent is not connected to the Master. Status: {connection.Status}");
            }
        }

        public static void VerifyDataId(this IMasterData data, int id)
        {
            // Zero and negative ids throw; the data argument only lets the check be called on an
            // IMasterData.
            if (id <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(id), id, "A data id is a positive number.");
            }
        }

        public static void VerifyDataKey(this IMasterData data, string key)
        {
            // Null, empty and whitespace-only keys such as "  " all throw.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("A data key can not be empty.", nameof(key));
            }
        }

        public static bool IsLogBatchingSupported(Version masterVersion)
        {
            // Uses the same rule as IsCompatibleWith, for callers that hold only the version: a
            // null version means no batching.
            return masterVersion is not null && masterVersion >= LogBatching;
        }
    }
}
