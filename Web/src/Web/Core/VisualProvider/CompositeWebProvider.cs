namespace Web.Core.VisualProvider {
    /// <summary>
    /// Names the web element picker as the editor of a property; the Robot does not open it.
    /// </summary>
    public class CompositeWebProvider {
    }
}
