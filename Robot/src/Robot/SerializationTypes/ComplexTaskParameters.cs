/*
 * One top-level context variable from a finished run, with its value and type held as text.
 */
namespace Robot.SerializationTypes
{
    public class ComplexTaskParameters
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string DataType { get; set; }
    }
}
