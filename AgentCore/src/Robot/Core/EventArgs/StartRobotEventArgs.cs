using Robot.Core.SerializationTypes;

namespace Robot.Core.EventArgs
{
    public class StartRobotEventArgs : System.EventArgs
    {
        /// <summary>
        /// The script file the Robot runs.
        /// </summary>
        public string PathToFile { get; set; }

        public string EntryPoint { get; set; }

        /// <summary>
        /// The parameters as the Robot takes them with -p.
        /// </summary>
        public string Parameters { get; set; }

        /// <summary>
        /// The task as the Master sent it; null from Masters older than NewRobotParams.
        /// </summary>
        public ParamsForSend InputParams { get; set; }
    }
}
