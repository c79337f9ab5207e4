namespace Activities.Desktop;

/// <summary>
/// Tells whether the element is there now.
/// </summary>
public class ElementExist : XPathSearchBaseActivity
{
    public bool Result { get; set; }

    public override void Execute(int? optionID)
    {
        using var element = FindElement();
        Result = element is not null;
    }
}
