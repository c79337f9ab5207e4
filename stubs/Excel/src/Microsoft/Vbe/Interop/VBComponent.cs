// Stand-in for the VBA editor's interop API: a module of a macro project.
namespace Microsoft.Vbe.Interop;

public class VBComponent
{
    public CodeModule CodeModule { get; } = new();
}
