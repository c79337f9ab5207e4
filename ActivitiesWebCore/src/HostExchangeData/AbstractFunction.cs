/*
 * Base of every request message. ToJsonString serializes the whole object with Newtonsoft, so with
 * default settings the JSON carries PipeName and TimeoutMs under their own names beside the
 * attributed keys. Clone makes a shallow copy and swaps only PipeName.
 */
using Newtonsoft.Json;

namespace Activities.Web.Core.HostExchangeData;

internal abstract class AbstractFunction
{
    [JsonProperty("function")]
    public abstract string Function { get; }

    [JsonProperty("tabId")]
    public int TabId { get; set; }

    public string? PipeName { get; set; }

    public int TimeoutMs { get; }

    public AbstractFunction(string pipeName, int tabId = 0, int timeoutMs = 0)
    {
        PipeName = pipeName;
        TabId = tabId;
        TimeoutMs = timeoutMs;
    }

    public string ToJsonString()
    {
        return JsonConvert.SerializeObject(this);
    }

    public AbstractFunction Clone(string? newPipeName)
    {
        AbstractFunction result = (AbstractFunction)MemberwiseClone();
        result.PipeName = newPipeName;
        return result;
    }
}
