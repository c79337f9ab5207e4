using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
#nullable enable

namespace Microsoft.CodeAnalysis
{
    [GeneratedCode("Microsoft.CodeAnalysis", "4.7.0.0")]
    [DebuggerNonUserCode]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
#nullable restore
