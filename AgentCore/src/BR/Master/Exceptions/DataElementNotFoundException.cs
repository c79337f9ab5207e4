using System;

namespace BR.Master.Exceptions
{
    /// <summary>
    /// Thrown when the Master answers without the data asked for.
    /// </summary>
    public class DataElementNotFoundException : Exception
    {
        public DataElementNotFoundException()
            : base("The Master returned no data.")
        {
        }
    }
}
