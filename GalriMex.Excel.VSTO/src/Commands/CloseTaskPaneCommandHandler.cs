/*
 * Answers a CLOSE_TASK_PANE bridge message by hiding the active pane through the shared pane host.
 * It then replies with a success response tied to the message id.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.TaskPane;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Handles the CLOSE_TASK_PANE action: hides the active pane.
    /// </summary>
    public class CloseTaskPaneCommandHandler : ICommandHandler
    {
        private readonly GalriMexTaskPaneHost _taskPaneHost;

        public CloseTaskPaneCommandHandler(GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action => "CLOSE_TASK_PANE";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            _taskPaneHost.HideActivePane();
            // The handler completes synchronously and always reports success, because
            // HideActivePane returns nothing it could check.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }
}
