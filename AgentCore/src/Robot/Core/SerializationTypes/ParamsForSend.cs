using System.Collections.Generic;
using Robot.SerializationTypes;

namespace Robot.Core.SerializationTypes
{
    /// <summary>
    /// The parameters of a start request: the task id and the starting values of the script's
    /// variables.
    /// </summary>
    public class ParamsForSend
    {
        public int TaskId { get; set; }

        public List<ComplexTaskParameters> TaskParameters { get; set; }
    }
}
