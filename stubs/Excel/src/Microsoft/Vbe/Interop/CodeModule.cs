// Stand-in for the VBA editor's interop API: the code lines of a module.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Vbe.Interop;

public class CodeModule
{
    private readonly List<string> _lines = new();

    public int CountOfLines => _lines.Count;

    public void AddFromFile(string FileName) => _lines.AddRange(File.ReadAllLines(FileName));

    public void AddFromString(string String) => _lines.AddRange(String.Split(["\r\n", "\n"], StringSplitOptions.None));

    /// <summary>
    /// Count lines from the 1-based StartLine, joined by line breaks.
    /// </summary>
    public string get_Lines(int StartLine, int Count) => string.Join(Environment.NewLine, _lines.Skip(StartLine - 1).Take(Count));
}
