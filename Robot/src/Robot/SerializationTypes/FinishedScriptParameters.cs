/*
 * Root object serialized to JSON for the End_params line after a script finishes.
 */
using System.Collections.Generic;

namespace Robot.SerializationTypes
{
    public class FinishedScriptParameters
    {
        public List<ComplexTaskParameters>? ScriptParameters { get; set; }
    }
}
