/*
 * Three bridge handlers drive the add-in's task pane through a shared GalriMexTaskPaneHost.
 * OPEN_TASK_PANE_ROUTE navigates the active pane to a route, CLOSE_TASK_PANE hides it, and
 * SET_TASK_PANE_WIDTH switches wide mode with an optional route. Each one reads its optional
 * values from the payload, forwards them to the host unchanged, and replies with a bare success.
 * Exceptions from the host are not caught.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.TaskPane;

namespace GalriMex.Word.VSTO.Commands
{
    public class OpenTaskPaneRouteCommandHandler : ICommandHandler
    {
        private readonly GalriMexTaskPaneHost _taskPaneHost;

        public OpenTaskPaneRouteCommandHandler(GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action { get { return "OPEN_TASK_PANE_ROUTE"; } }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing payload or route key passes null through to NavigateActivePaneToRoute
            // without validation.
            var route = message.Payload != null ? message.Payload["route"] : null;
            var routeString = route == null ? null : route.ToString();
            _taskPaneHost.NavigateActivePaneToRoute(routeString);
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }

    public class CloseTaskPaneCommandHandler : ICommandHandler
    {
        private readonly GalriMexTaskPaneHost _taskPaneHost;

        public CloseTaskPaneCommandHandler(GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action { get { return "CLOSE_TASK_PANE"; } }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // No payload is read; only the request id and the action are echoed back.
            _taskPaneHost.HideActivePane();
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }

    /// <summary>
    /// Widens or narrows the active pane, optionally navigating it to a route.
    /// </summary>
    public class SetTaskPaneWidthCommandHandler : ICommandHandler
    {
        private readonly GalriMexTaskPaneHost _taskPaneHost;

        public SetTaskPaneWidthCommandHandler(GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action { get { return "SET_TASK_PANE_WIDTH"; } }

        public async Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // wide defaults to false when the payload or the key is absent.
            var wide = message.Payload != null && message.Payload["wide"] != null
                ? message.Payload["wide"].ToObject<bool>()
                : false;
            var route = message.Payload != null ? message.Payload["route"] : null;
            var routeString = route == null ? null : route.ToString();
            // This is the only handler that awaits the host, so its response is sent only after
            // SetWideMode completes.
            await _taskPaneHost.SetWideMode(wide, routeString);
            return BridgeResponse.Ok(message.Id, Action);
        }
    }
}
