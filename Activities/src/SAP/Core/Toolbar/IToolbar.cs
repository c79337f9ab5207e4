/*
 * Declares what a toolbar element offers: pressing a button by index or tooltip, or choosing a
 * context menu item by text.
 */
namespace Activities.SAP.Core.Toolbar
{
    public interface IToolbar
    {
        void PressToolbarButtonByIndex(int index);
        void PressToolbarButtonByTooltip(string tooltip);
        void PressToolbarContextItemByText(int index, string contextMenuName);
        void PressToolbarContextItemByText(string tooltip, string contextMenuName);
    }
}
