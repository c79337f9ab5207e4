/*
 * Abstract activity base for the HTTP activities, supplying their shared catalog path and icon.
 */
using BR.Core;
using BR.Core.Attributes;
using Enums = BR.Enums;

namespace Activities.HTTP
{
    [LocalizablePath("HTTPBase_Path", typeof(Properties.Resources))]
    [Image(typeof(HTTPBase), "Activities.HTTP.Icons.Response.png")]
    public abstract class HTTPBase : Activity
    {
    }
}
