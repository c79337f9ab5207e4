using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Web.Core {
    /// <summary>
    /// An element found on a page by a browser backend.
    /// </summary>
    public abstract class WebElement {
        public abstract void Click(int timeout_ms = 10000, CancellationToken ct = default(CancellationToken));

        public abstract void Highlight(int duration_ms);

        public abstract string GetText();

        public abstract string GetProperty(string propertyName);

        public abstract void SendKeys(string text);

        public abstract void SelectOption();

        public abstract List<WebElement> GetChildElements();

        public abstract List<WebElement> All();

        public abstract Rectangle GetAbsolutePosition(int timeout_ms);

        /// <summary>
        /// Calls the named member of the element on the page and returns what it gave.
        /// </summary>
        public abstract string MemberCall(string customFunction);
    }
}
