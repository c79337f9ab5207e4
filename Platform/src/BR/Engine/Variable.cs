using System;

namespace BR.Engine;

public class Variable
{
    public string Name { get; set; }

    public Type Type { get; set; }

    public object Value { get; set; }

    /// <summary>
    /// 0 for the variables of the script itself.
    /// </summary>
    public int Level { get; set; }
}
