// Stand-in for the VBA editor's interop API: the kind of a module.
namespace Microsoft.Vbe.Interop;

public enum vbext_ComponentType
{
    vbext_ct_StdModule
}
