using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.TaskPane;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Handles the SET_TASK_PANE_WIDTH action: switches the active pane between
    /// compact and wide mode and optionally navigates to a route.
    /// </summary>
    public class SetTaskPaneWidthCommandHandler : ICommandHandler
    {
        private readonly GalriMexTaskPaneHost _taskPaneHost;

        public SetTaskPaneWidthCommandHandler(GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action => "SET_TASK_PANE_WIDTH";

        public async Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing payload or "wide" key falls back to false, which selects compact mode.
            var wide = message.Payload?["wide"]?.ToObject<bool>() ?? false;
            // Route is optional and may be null. The host decides what a null route means.
            var route = message.Payload?["route"]?.ToString();
            // Awaited so that Ok is only returned after the host has finished switching modes.
            await _taskPaneHost.SetWideMode(wide, route);
            return BridgeResponse.Ok(message.Id, Action);
        }
    }
}
