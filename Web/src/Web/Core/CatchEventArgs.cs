using System;

namespace Web.Core {
    /// <summary>
    /// A user action caught in the page by the element picker.
    /// </summary>
    public class CatchEventArgs : EventArgs {
        public CatchEventArgs(EventType eventType) {
            EventType = eventType;
        }

        public EventType EventType { get; }

        public string URL { get; set; }

        public string ElementId { get; set; }

        public string ElementClass { get; set; }

        public string ElementName { get; set; }

        public string FullHTML { get; set; }

        public string XPathToElement { get; set; }

        public string AbsoluteXPathToElement { get; set; }

        public string Keys { get; set; }
    }
}
