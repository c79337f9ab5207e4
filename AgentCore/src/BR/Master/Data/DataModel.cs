namespace BR.Master.Data
{
    public class DataModel
    {
        public int Id { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// Held as text whatever Type says.
        /// </summary>
        public string Value { get; set; }

        public string Description { get; set; }

        public DataType Type { get; set; }
    }
}
