// Stand-in for the VBA editor's interop API: the macro project of a workbook, held in memory.
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Vbe.Interop;

public class VBProject
{
    public VBComponents VBComponents { get; } = new();

    /// <summary>
    /// Whether a module declares a Sub or Function of this name.
    /// </summary>
    internal bool Declares(string name)
    {
        var declaration = new Regex($"^\\s*((Public|Private)\\s+)?(Sub|Function)\\s+{Regex.Escape(name)}\\s*\\(", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return VBComponents.Modules.Any(m => declaration.IsMatch(m.CodeModule.get_Lines(1, m.CodeModule.CountOfLines)));
    }
}
