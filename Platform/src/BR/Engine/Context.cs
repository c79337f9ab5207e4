using System.Collections.ObjectModel;

namespace BR.Engine;

/// <summary>
/// The variables of a run, found by name.
/// </summary>
public class Context : KeyedCollection<string, Variable>
{
    protected override string GetKeyForItem(Variable item)
    {
        return item.Name;
    }
}
