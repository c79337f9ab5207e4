/*
 * Names element operations; the TypeForwardedFrom attribute lets type names recorded against the
 * Activities.Web assembly resolve to this enum.
 */
using System.Runtime.CompilerServices;

namespace Activities.Web.Enums
{
   [TypeForwardedFrom("Activities.Web, Version=1.3.0.0, Culture=neutral, PublicKeyToken=null")]
   public enum ElementMember
   {
      ScrollIntoView,
      ScrollIntoViewIfNeeded,
      Focus,
      Blur,
      Select,
      ShowPicker,
      StepUp,
      StepDown,
   }
}
