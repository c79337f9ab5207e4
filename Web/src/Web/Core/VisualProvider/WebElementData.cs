namespace Web.Core.VisualProvider {
    /// <summary>
    /// A picked element: the page's HTML and the paths that lead to the element in it.
    /// </summary>
    public class WebElementData {
        public string FullHTML { get; set; }

        public string XPath { get; set; }

        public string RelativeXPath { get; set; }

        public string ScreenShotBase64 { get; set; }
    }
}
