/*
 * Switches the task pane between its normal and wide width through the task pane host.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class SetTaskPaneWidthCommandHandler : ICommandHandler
    {
        private readonly ITaskPaneHost _taskPaneHost;

        public SetTaskPaneWidthCommandHandler(ITaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action
        {
            get { return "SET_TASK_PANE_WIDTH"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing message or payload means not wide. The route may be null and is passed on
            // unchanged.
            var wide = message?.Payload?.Value<bool>("wide") ?? false;
            var route = message?.Payload?.Value<string>("route");
            // With no host, nothing changes but ok is still returned.
            _taskPaneHost?.SetTaskPaneWidth(wide, route);
            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new { ok = true, wide = wide }));
        }
    }
}
