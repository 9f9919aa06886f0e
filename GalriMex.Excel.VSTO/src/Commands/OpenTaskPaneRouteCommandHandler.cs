/*
 * Answers an OPEN_TASK_PANE_ROUTE bridge message by passing the payload's route to the pane host,
 * which navigates the active pane. The handler then replies with success.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.TaskPane;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Handles the OPEN_TASK_PANE_ROUTE action: navigates the active task pane
    /// to the route given in the payload.
    /// </summary>
    public class OpenTaskPaneRouteCommandHandler : ICommandHandler
    {
        private readonly GalriMexTaskPaneHost _taskPaneHost;

        public OpenTaskPaneRouteCommandHandler(GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action => "OPEN_TASK_PANE_ROUTE";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing route reaches the host as null. Nothing here checks it, so the host alone
            // decides what a null route does.
            var route = message.Payload?["route"]?.ToString();
            _taskPaneHost.NavigateActivePaneToRoute(route);
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }
}
