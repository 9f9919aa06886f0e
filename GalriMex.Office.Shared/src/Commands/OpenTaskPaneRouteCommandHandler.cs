/*
 * Asks the task pane host to navigate the active pane to a route sent over the bridge.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class OpenTaskPaneRouteCommandHandler : ICommandHandler
    {
        private readonly ITaskPaneHost _taskPaneHost;

        public OpenTaskPaneRouteCommandHandler(ITaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action
        {
            get { return "OPEN_TASK_PANE_ROUTE"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var route = message?.Payload?.Value<string>("route");
            // A null, empty or whitespace-only route is rejected.
            if (string.IsNullOrWhiteSpace(route))
            {
                return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "INVALID_PARAMETERS", "Missing route parameter."));
            }

            // With no host, navigation is skipped but the response still reports ok.
            _taskPaneHost?.NavigateActivePaneToRoute(route);
            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new { ok = true, route = route }));
        }
    }
}
