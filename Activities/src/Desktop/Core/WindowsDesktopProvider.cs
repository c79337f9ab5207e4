using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SapGui;

namespace Activities.Desktop.Core;

/// <summary>
/// Finds desktop elements by XPath, such as /Window[contains(@Name, 'SAP')]//List. Each element
/// of the UI Automation tree is a node named after its control type, with its Name, ClassName,
/// ControlType and IsDialog as attributes; the windows are the children of the root.
/// </summary>
public class WindowsDesktopProvider
{
    public Task<DesktopUIElementUIA3> GetElementByXPathAsync(string xpath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var document = new XmlDocument();
        var elements = new Dictionary<XmlNode, DesktopElement>();
        document.AppendChild(ToNode(document, SapGui.Desktop.Root, elements));
        var node = document.DocumentElement.SelectSingleNode("." + xpath);
        return Task.FromResult(node is null ? null : new DesktopUIElementUIA3(elements[node]));
    }

    private static XmlElement ToNode(XmlDocument document, DesktopElement element, Dictionary<XmlNode, DesktopElement> elements)
    {
        var node = document.CreateElement(element.ControlType);
        node.SetAttribute("Name", element.Name);
        node.SetAttribute("ClassName", element.ClassName);
        node.SetAttribute("ControlType", element.ControlType);
        node.SetAttribute("IsDialog", element.IsDialog ? "True" : "False");
        elements[node] = element;
        foreach (var child in element.Children)
        {
            node.AppendChild(ToNode(document, child, elements));
        }
        return node;
    }
}
