/*
 * Declares task pane control: hide, close, navigation to a route, and a wide or narrow width.
 */
namespace GalriMex.Office.Shared.Contracts
{
    public interface ITaskPaneHost
    {
        void HideActivePane();
        void CloseActivePane();
        void NavigateActivePaneToRoute(string route);
        void SetTaskPaneWidth(bool isWide, string route = null);
    }
}
