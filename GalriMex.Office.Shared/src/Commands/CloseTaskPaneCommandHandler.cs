/*
 * Closes the active task pane when the web app sends CLOSE_TASK_PANE, and always replies with
 * success = true.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    /// <summary>
    /// Handles CLOSE_TASK_PANE commands from the web app by closing the
    /// active task pane.
    /// </summary>
    public class CloseTaskPaneCommandHandler : ICommandHandler
    {
        private readonly ITaskPaneHost _taskPaneHost;

        public CloseTaskPaneCommandHandler(ITaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action => "CLOSE_TASK_PANE";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // With no host injected, ?. skips the call and the reply still reports success, so the
            // caller cannot tell whether a pane was actually closed.
            _taskPaneHost?.CloseActivePane();
            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new { success = true }));
        }
    }
}
