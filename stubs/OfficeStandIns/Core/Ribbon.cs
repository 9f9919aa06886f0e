// Stand-in for the ribbon part of Microsoft.Office.Core (office.dll): the interfaces through which
// Office asks an add-in for its ribbon XML and the add-in invalidates its controls.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
        object Context { get; }
    }
}
