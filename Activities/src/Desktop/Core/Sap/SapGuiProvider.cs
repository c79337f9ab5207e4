using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Activities.Desktop.Core.Helpers;
using Activities.SAP.Core;
using Activities.SAP.Core.Toolbar;
using SapGui;

namespace Activities.Desktop.Core.Sap;

/// <summary>
/// Finds SAP GUI elements by the XPath /SapGuiElement[@Id = '/app/con[0]/ses[0]/...'] through
/// SAP GUI's scripting engine, waiting up to the search timeout for one to show.
/// </summary>
public class SapGuiProvider
{
    private const string FirstSession = "/app/con[0]/ses[0]";

    private readonly int _searchTimeout;

    public SapGuiProvider(int searchTimeout = 0)
    {
        _searchTimeout = searchTimeout;
    }

    public async Task<UIElement> GetElementByXPathAsync(string xpath, CancellationToken token)
    {
        var match = Regex.Match(xpath, @"^/SapGuiElement\[@Id\s*=\s*'([^']+)'\]$");
        if (!match.Success)
        {
            throw new ArgumentException(xpath, nameof(xpath));
        }
        var found = await TimeoutHelper.DoWithTimeoutAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                return Task.FromResult(GuiApplication.FindById(match.Groups[1].Value));
            },
            component => component is not null,
            TimeSpan.FromSeconds(_searchTimeout)).ConfigureAwait(false);
        return found.Item2 switch
        {
            null => null,
            GuiStatusbar statusbar => new SapGuiStatusBarElement(statusbar),
            GuiComboBox comboBox => new SapGuiComboBoxElement(comboBox),
            GuiToolbar toolbar => new SapGuiToolbarElement(toolbar),
            var component => new SapGuiElement(component),
        };
    }

    /// <summary>
    /// Starts the transaction in the first session of the first connection.
    /// </summary>
    public void StartTransaction(string transaction)
    {
        var session = GuiApplication.FindById(FirstSession) as GuiSession
            ?? throw new InvalidOperationException(global::Desktop.Core.Properties.Resources.Message_SapSessionNotFound);
        session.StartTransaction(transaction);
    }
}
