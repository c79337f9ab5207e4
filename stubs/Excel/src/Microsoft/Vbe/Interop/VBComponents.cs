// Stand-in for the VBA editor's interop API: the modules of a macro project.
using System.Collections.Generic;

namespace Microsoft.Vbe.Interop;

public class VBComponents
{
    internal readonly List<VBComponent> Modules = new();

    public VBComponent Add(vbext_ComponentType ComponentType)
    {
        var module = new VBComponent();
        Modules.Add(module);
        return module;
    }
}
