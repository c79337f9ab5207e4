/*
 * Turns an element selected in a page's HTML snapshot into XPathSettings objects by parsing
 * FullHTML with HtmlAgilityPack and locating the node through FindSelectedNode. Build produces one
 * setting for the element itself, preferring an absolute path that lists every attribute at each
 * level and falling back to the recorded XPath. GetXPathSettingsStructElement instead climbs to
 * the nearest table or div and returns one setting per cell or child, pairing the first data row
 * with a second one when there is one so their paths are merged through ReconfigureByXPath. Every
 * path goes through ParseXPathAndPrepare, which restores the single quotes swapped out while
 * building.
 */
using System.Collections.Generic;
using System.Linq;
using BR.XPath;
using HtmlAgilityPack;
using Web.Core.VisualProvider;

namespace Web.Core.Helpers {
    internal static class WebElementXPathSettingsBuilder {
        /// <summary>
        /// Single quotes in attribute values are swapped for this marker so they can sit inside the
        /// single-quoted XPath literal; ParseXPathAndPrepare swaps them back after parsing.
        /// </summary>
        private const string _singleQuoteNameCode = "&apos";

        private static string BuildAbsoluteXPathWithAllAttributes(WebElementData webElementData) {
            FindSelectedNode(webElementData, out HtmlNode documentNode, out HtmlNode currentNode);
            var result = string.Empty;
            while (documentNode != currentNode) {
                var innerAttributes = string.Empty;
                foreach (var attribute in currentNode.Attributes) {
                    // omit attributes with '"' name
                    if (attribute.Name == "\"") {
                        continue;
                    }

                    var attributeValue = attribute.Value.Replace("'", _singleQuoteNameCode);
                    innerAttributes += string.Format("@{0}='{1}'{2}", attribute.Name, attributeValue, " and ");
                }

                // The trailing " and " is cut at its last occurrence, so "@id='a' and " becomes
                // "@id='a'".
                result = (innerAttributes.Equals(string.Empty)
                    ? string.Format("/{0}", currentNode.Name)
                    : string.Format("/{0}[{1}]", currentNode.Name, innerAttributes.Remove(innerAttributes.LastIndexOf(" and ")))) + result;
                currentNode = currentNode.ParentNode;
            }

            return result;
        }

        /// <summary>
        /// Returns null only when the attribute path fails and the element has no recorded XPath; a
        /// parse error in whichever path is used still throws InvalidOperationException from
        /// ParseXPathAndPrepare.
        /// </summary>
        internal static XPathSettings Build(WebElementData webElementData) {
            string xPath;
            try {
                xPath = BuildAbsoluteXPathWithAllAttributes(webElementData);
            } catch {
                xPath = webElementData.XPath;
            }

            if (xPath == null) {
                return null;
            }

            var xPathSettingsInfo = ParseXPathAndPrepare(xPath);
            // The recorded XPath is passed with onlyFirstIdentifier set to true, while the
            // row-pairing paths below pass false.
            xPathSettingsInfo.ReconfigureByXPath(webElementData.XPath, onlyFirstIdentifier: true);
            // A null or empty screenshot leaves the parsed value untouched.
            if (!string.IsNullOrEmpty(webElementData.ScreenShotBase64)) {
                xPathSettingsInfo.ScreenShotBase64 = webElementData.ScreenShotBase64;
            }

            return xPathSettingsInfo;
        }

        /// <summary>
        /// The nearest node named table or div, starting with the selected node itself, decides the
        /// path, so a div inside a table cell is handled as a div collection; null means neither
        /// was found.
        /// </summary>
        internal static IEnumerable<XPathSettings> GetXPathSettingsStructElement(WebElementData webElementData) {
            FindSelectedNode(webElementData, out _, out HtmlNode currentNode);

            var collectionSearch = new string[] { "table", "div" };

            var parent = FindParentNodeByName(currentNode, collectionSearch);
            // structure not found
            if (parent == null) {
                return null;
            }

            if (parent.Name == "table") {
                return ExtractFromTable(parent);
            }

            if (parent.Name == "div") {
                return ExtractFromDiv(parent);
            }

            return null;
        }

        /// <summary>
        /// Only direct dl children count; a dl nested deeper leaves the div on the row-and-column
        /// path.
        /// </summary>
        private static IEnumerable<XPathSettings> ExtractFromDiv(HtmlNode node) {
            var descriptionLists = node.Elements("dl");
            if (descriptionLists.Any()) {
                return ExtractFromDescriptionList(descriptionLists);
            }

            return ExtractFromDivCollection(node);
        }

        /// <summary>
        /// Finds a row div (the first with more than one child node, walking up through div
        /// ancestors), then a container div above it the same way; levelDiff is how many path steps
        /// the row sits below the container.
        /// </summary>
        private static IEnumerable<XPathSettings> ExtractFromDivCollection(HtmlNode node) {
            var firstDivWithChildren = FindDivWithChildren(node);
            if (firstDivWithChildren == null) {
                return null;
            }

            var secondDivWithChildren = FindDivWithChildren(firstDivWithChildren.ParentNode);
            if (secondDivWithChildren == null) {
                return null;
            }

            var containerXPathSettings = ParseXPathAndPrepare(secondDivWithChildren.XPath);
            var rowXPathSettings = ParseXPathAndPrepare(firstDivWithChildren.XPath);

            var levelDiff = rowXPathSettings.Nodes.Count - containerXPathSettings.Nodes.Count;
            // ChildNodes in HtmlAgilityPack includes text nodes, so this first child may be
            // whitespace rather than an element.
            var firstDataRow = secondDivWithChildren.ChildNodes[0];
            HtmlNode secondDataRow = null;
            // The loop does not stop at the first match, so secondDataRow ends as the last child
            // after index 0 that has children of its own.
            for (var nodeIndex = 1; nodeIndex < secondDivWithChildren.ChildNodes.Count; nodeIndex++) {
                if (secondDivWithChildren.ChildNodes[nodeIndex].ChildNodes.Count > 0) {
                    secondDataRow = secondDivWithChildren.ChildNodes[nodeIndex];
                }
            }

            // if we has second data row than this is collection with columns
            if (secondDataRow != null) {
                // dive into structure
                if (levelDiff > 1) {
                    // One step less than the gap leads from the container's first child down to
                    // the row level; a gap of 3 takes two.
                    for (var levelIndex = 1; levelIndex < levelDiff; levelIndex++) {
                        firstDataRow = firstDataRow.ChildNodes[0];
                        secondDataRow = secondDataRow.ChildNodes[0];
                    }
                }

                return GetXPathFromMultiLevelCollection(firstDataRow, secondDataRow);
            }
            // just one first level
            else {
                // dive into structure
                if (levelDiff > 1) {
                    // Same descent for the first row alone; with levelDiff 2 it steps once into
                    // the first child.
                    for (var levelIndex = 1; levelIndex < levelDiff; levelIndex++) {
                        firstDataRow = firstDataRow.ChildNodes[0];
                    }
                }

                // Each child node of the row, text nodes included, becomes its own setting.
                return GetXpathFromOneLevelCollection(firstDataRow.ChildNodes);
            }
        }

        /// <summary>
        /// The caller passes a non-empty sequence, so the first MoveNext always lands on a dl; with
        /// a second dl the children of both are paired by index, otherwise the first dl's children
        /// stand alone.
        /// </summary>
        private static IEnumerable<XPathSettings> ExtractFromDescriptionList(IEnumerable<HtmlNode> descriptionList) {
            var descriptionListEnumerator = descriptionList.GetEnumerator();
            descriptionListEnumerator.MoveNext();
            var firstDataRow = descriptionListEnumerator.Current;

            if (descriptionListEnumerator.MoveNext()) {
                var secondDataRow = descriptionListEnumerator.Current;
                return GetXPathFromMultiLevelCollection(firstDataRow, secondDataRow);
            } else {
                return GetXpathFromOneLevelCollection(firstDataRow.ChildNodes);
            }
        }

        /// <summary>
        /// Needs a tbody directly under the table and a tr in it with td cells, otherwise returns
        /// null; rows without td, such as header rows, are skipped by
        /// FindFirstElementsWithChildren.
        /// </summary>
        private static IEnumerable<XPathSettings> ExtractFromTable(HtmlNode table) {
            var result = new List<XPathSettings>();
            var tableContent = table.Element("tbody");
            if (tableContent == null) {
                return null;
            }

            var tableRows = tableContent.Elements("tr");
            var enumerator = tableRows.GetEnumerator();
            if (!enumerator.MoveNext()) {
                return null;
            }

            var firstDataRow = FindFirstElementsWithChildren(enumerator, "td");
            if (firstDataRow == null) {
                return null;
            }

            // tr !== td
            if (!enumerator.MoveNext()) {
                // Only one data row: each of its cells becomes a setting as it is.
                foreach (var element in firstDataRow) {
                    var xPathSettingsInfo = ParseXPathAndPrepare(element.XPath);
                    result.Add(xPathSettingsInfo);
                }
            } else {
                // The enumerator now stands on the row after the first data row; its cells are
                // matched to the first row's cells by position.
                var secondDataRow = enumerator.Current.Elements("td");
                for (var index = 0; index < firstDataRow.Count(); index++) {
                    var xPathSettingsInfo = ParseXPathAndPrepare(firstDataRow.ElementAt(index).XPath);
                    xPathSettingsInfo.ReconfigureByXPath(secondDataRow.ElementAt(index).XPath, onlyFirstIdentifier: false);
                    result.Add(xPathSettingsInfo);
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs children by index and folds each second-row path into the first through
        /// ReconfigureByXPath; the loop runs over the first row's count, so the second row needs at
        /// least as many child nodes.
        /// </summary>
        private static IEnumerable<XPathSettings> GetXPathFromMultiLevelCollection(HtmlNode firstDataRow, HtmlNode secondDataRow) {
            var result = new List<XPathSettings>();
            for (var i = 0; i < firstDataRow.ChildNodes.Count; i++) {
                var xPathSettingsInfo = ParseXPathAndPrepare(firstDataRow.ChildNodes[i].XPath);
                xPathSettingsInfo.ReconfigureByXPath(secondDataRow.ChildNodes[i].XPath, onlyFirstIdentifier: false);
                result.Add(xPathSettingsInfo);
            }

            return result;
        }

        private static IEnumerable<XPathSettings> GetXpathFromOneLevelCollection(HtmlNodeCollection nodes) {
            var result = new List<XPathSettings>();
            foreach (var childNode in nodes) {
                var xPathSettingsInfo = ParseXPathAndPrepare(childNode.XPath);
                result.Add(xPathSettingsInfo);
            }

            return result;
        }

        /// <summary>
        /// Throws InvalidOperationException with the parser's message when TryParse reports an
        /// error, then restores single quotes in every node's attribute values; null values stay
        /// null.
        /// </summary>
        private static XPathSettings ParseXPathAndPrepare(string xPath) {
            var xPathSettingsInfo = XPathSettings.TryParse(xPath, out var error);
            if (error != null) {
                throw new System.InvalidOperationException(error);
            }

            xPathSettingsInfo.Nodes.ToList().ForEach(node => {
                node.Attributes.ToList().ForEach(attribute => {
                    attribute.Value = attribute.Value?.Replace(_singleQuoteNameCode, "'");
                });
            });
            return xPathSettingsInfo;
        }

        /// <summary>
        /// Returns the node itself when it has more than one child node, otherwise recurses to its
        /// nearest div ancestor; null once no div remains above.
        /// </summary>
        private static HtmlNode FindDivWithChildren(HtmlNode node) {
            if (node == null) {
                return null;
            }

            if (node.ChildNodes.Count > 1) {
                return node;
            }

            return FindDivWithChildren(FindParentNodeByName(node.ParentNode, collectionNodeNameToSearch: new[] { "div" }));
        }

        /// <summary>
        /// Expects the enumerator to already stand on an item; it advances past rows without
        /// matching children and is left on the row returned, so the caller's next MoveNext reaches
        /// the following row. Null when the rows run out.
        /// </summary>
        private static IEnumerable<HtmlNode> FindFirstElementsWithChildren(IEnumerator<HtmlNode> enumerator, string nodeName) {
            var currentElementChildren = enumerator.Current.Elements(nodeName);
            if (currentElementChildren.Any()) {
                return currentElementChildren;
            }

            if (enumerator.MoveNext()) {
                return FindFirstElementsWithChildren(enumerator, nodeName);
            }

            return null;
        }

        /// <summary>
        /// The relative XPath is used only when it matches exactly one node; SelectNodes gives null
        /// for no match, which the null-conditional turns into the fallback. The absolute XPath may
        /// also find nothing, leaving currentNode null.
        /// </summary>
        private static void FindSelectedNode(WebElementData webElementData, out HtmlNode documentNode, out HtmlNode currentNode) {
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(webElementData.FullHTML);
            documentNode = htmlDoc.DocumentNode;

            var selectedNodeCollection = documentNode.SelectNodes(webElementData.RelativeXPath);
            if (selectedNodeCollection?.Count == 1) {
                currentNode = selectedNodeCollection[0];
            } else {
                currentNode = documentNode.SelectSingleNode(webElementData.XPath);
            }
        }

        /// <summary>
        /// Checks the node itself before its ancestors and returns null once it passes the document
        /// root.
        /// </summary>
        private static HtmlNode FindParentNodeByName(HtmlNode node, string[] collectionNodeNameToSearch) {
            if (node == null) {
                return null;
            }

            if (collectionNodeNameToSearch.Contains(node.Name)) {
                return node;
            }

            return FindParentNodeByName(node.ParentNode, collectionNodeNameToSearch);
        }
    }
}
