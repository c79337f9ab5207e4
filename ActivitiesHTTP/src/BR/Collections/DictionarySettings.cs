using System.Collections.Generic;
using System.Linq;

namespace BR.Collections
{
    /// <summary>
    /// Keys with C# expressions for their values. Build evaluates the expressions with the
    /// variables of the running script.
    /// </summary>
    public class DictionarySettings
    {
        public Dictionary<string, string> ArgumentsToCompile { get; set; } = new Dictionary<string, string>();

        public object Build()
        {
            return ArgumentsToCompile.ToDictionary(argument => argument.Key, argument => Coder.Evaluate(argument.Value));
        }
    }
}
