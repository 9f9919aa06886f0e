/*
 * Dispatches bridge messages by action name to registered handlers and turns every failure (no
 * action, unknown action, or a handler exception) into a Fail response that carries the message's
 * id and action, so a caller always gets an answer. CreateDefault builds the standard router. It
 * creates one repository service, one interop service and one custom-property service, then
 * registers each handler with whichever of these it needs, along with the add-in and the task-pane
 * host. Handlers must be registered before messages are routed, because RouteAsync only looks
 * actions up and never adds to the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Excel.VSTO.TaskPane;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Commands;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Maps a bridge command action to its handler and returns the response.
    /// </summary>
    public class CommandRouter : ICommandRouter
    {
        /// <summary>
        /// Action names match case-insensitively, and registering the same action twice keeps the
        /// later handler.
        /// </summary>
        private readonly Dictionary<string, ICommandHandler> _handlers =
            new Dictionary<string, ICommandHandler>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys on the handler's own Action string, so a handler whose Action is null makes the
        /// dictionary indexer throw ArgumentNullException here, at registration time.
        /// </summary>
        public void Register(ICommandHandler handler)
        {
            _handlers[handler.Action] = handler;
        }

        /// <summary>
        /// Returns the handler's response unchanged when it completes; the three other exits each
        /// build their own Fail response, using UNKNOWN_COMMAND or UNEXPECTED_ERROR as the code.
        /// </summary>
        public async Task<BridgeResponse> RouteAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A null message still produces a failure response, with a null id and action.
            if (message == null || string.IsNullOrEmpty(message.Action))
            {
                return BridgeResponse.Fail(
                    message?.Id,
                    message?.Action,
                    "UNKNOWN_COMMAND",
                    "Message had no action.");
            }

            // Because the comparer ignores case, an incoming "get_active_document_path" reaches
            // the handler registered as "GET_ACTIVE_DOCUMENT_PATH".
            if (!_handlers.TryGetValue(message.Action, out ICommandHandler handler))
            {
                return BridgeResponse.Fail(
                    message.Id,
                    message.Action,
                    "UNKNOWN_COMMAND",
                    $"Unrecognized command: {message.Action}");
            }

            // An OperationCanceledException raised through the token is also an Exception, so a
            // cancelled handler is reported as UNEXPECTED_ERROR rather than propagated to the
            // caller.
            try
            {
                return await handler.HandleAsync(message, cancellationToken);
            }
            catch (Exception ex)
            {
                // Only the exception type, message and first stack frame are returned, which keeps
                // the response to a single short line.
                string firstFrame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
                // Trim also removes the trailing '\r' left by splitting a "\r\n"-separated trace
                // on '\n'. For example, "   at X.Run()\r\n   at Y.Go()" becomes "at X.Run()",
                // giving "IOException: msg [at X.Run()]".
                string detail = firstFrame != null
                    ? ex.GetType().Name + ": " + ex.Message + " [" + firstFrame + "]"
                    : ex.GetType().Name + ": " + ex.Message;
                return BridgeResponse.Fail(
                    message.Id,
                    message.Action,
                    "UNEXPECTED_ERROR",
                    detail);
            }
        }

        /// <summary>
        /// Builds a fully populated router; the add-in and task-pane host passed in are captured by
        /// the handlers that need them, so both must outlive the router.
        /// </summary>
        public static CommandRouter CreateDefault(ThisAddIn addIn, GalriMexTaskPaneHost taskPaneHost)
        {
            // A single repository instance is handed to every handler below that reads or writes
            // local files.
            var repository = new LocalFileService();
            // Handlers share these single service instances for the lifetime of the router.
            var excelInteropService = new ExcelInteropService(addIn);
            var customPropertyService = new CustomPropertyService(addIn);

            // Each handler supplies its own action name. Registration order only matters if two
            // handlers report the same action, in which case the later one wins.
            var router = new CommandRouter();
            router.Register(new PingCommandHandler());
            router.Register(new NotifyLoginStateCommandHandler(addIn));
            router.Register(new GetAddinInfoCommandHandler(addIn.Configuration));
            router.Register(new GetWordVersionCommandHandler(addIn));
            router.Register(new GetActiveDocumentCommandHandler(excelInteropService));
            router.Register(new GetActiveDocumentPathCommandHandler(excelInteropService));
            router.Register(new GetActiveDocumentBytesCommandHandler(excelInteropService));
            router.Register(new GetActiveDocumentPropertiesCommandHandler(customPropertyService));
            router.Register(new SetDocumentPropertiesCommandHandler(customPropertyService, excelInteropService, repository, addIn));
            router.Register(new OpenDocumentCommandHandler(excelInteropService, customPropertyService, repository));
            router.Register(new InsertTemplateCommandHandler(excelInteropService, customPropertyService, addIn, repository));
            router.Register(new OpenTaskPaneRouteCommandHandler(taskPaneHost));
            router.Register(new CloseTaskPaneCommandHandler(taskPaneHost));
            router.Register(new SetTaskPaneWidthCommandHandler(taskPaneHost));
            router.Register(new CreateBlankDocumentCommandHandler(excelInteropService));
            router.Register(new LocateRecordCommandHandler(excelInteropService, repository));
            router.Register(new OpenLocalCopyCommandHandler(excelInteropService));
            router.Register(new ImportToRepositoryCommandHandler(excelInteropService, repository));
            router.Register(new CloseAndDeleteLocalCopyCommandHandler(excelInteropService));
            router.Register(new RelocateToRepositoryCommandHandler(excelInteropService));
            router.Register(new SaveDraftAnswersCommandHandler(repository));
            router.Register(new GetDraftAnswersCommandHandler(repository));
            // Passes the interop service's GetDocumentOpenStatus as a method-group delegate, so
            // the listing handler can ask whether a file is open without taking the whole service.
            router.Register(new ListLocalDocumentsCommandHandler(repository, excelInteropService.GetDocumentOpenStatus));
            router.Register(new OpenLocalDocumentsFolderCommandHandler(repository));
            router.Register(new SaveArchiveCopyToRepositoryCommandHandler(repository));
            router.Register(new GetLocalFileBytesCommandHandler(repository, addIn));
            router.Register(new InsertTextAtSelectionCommandHandler(excelInteropService));
            router.Register(new ExportLogsCommandHandler());
            router.Register(new NotifyServerReachabilityCommandHandler());
            return router;
        }
    }
}
