namespace Activities.Desktop;

/// <summary>
/// The same check as ElementExist, under the name the SAP activities use.
/// </summary>
public class ElementExists : ElementExist
{
}
