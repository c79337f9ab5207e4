/*
 * Plain settings bag that CoreBrowserBuilder fills and BuildAsync reads. Nullable members mean
 * "not set", and the builder then falls back to its own defaults, such as a 15000 timeout.
 */
using System.Threading;
using Web.Core;

namespace Activities.Web.Core.CoreBrowsers
{
    public sealed class CoreBrowserBuilderOptions
    {
        public BrowserType BrowserType { get; set; }
        public string? Url { get; set; }
        public int? Timeout { get; set; }
        public string? LaunchArguments { get; set; }
        public string? TabHeader { get; set; }
        public string? TabUrl { get; set; }
        /// <summary>
        /// A non-null value makes BuildAsync attach to this tab instead of launching.
        /// </summary>
        public int? TabId { get; set; }

        public bool IsIncognito { get; set; }
        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
        public string? WebHostInstanceId { get; set; }
    }
}
