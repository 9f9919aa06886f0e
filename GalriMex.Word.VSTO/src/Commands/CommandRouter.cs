/*
 * Dispatches bridge messages to command handlers keyed by action name and turns every outcome into
 * a BridgeResponse. CreateDefault builds the router and registers 29 handlers. Handlers that take
 * a LocalFileService, WordInteropService or CustomPropertyService share one instance of each.
 * RouteAsync looks up the handler and awaits it. A missing action, an unknown action or any
 * exception from the handler becomes a failed response, so callers get a response instead of an
 * exception in those cases.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Commands;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;
using GalriMex.Word.VSTO.TaskPane;

namespace GalriMex.Word.VSTO.Commands
{
    public class CommandRouter
    {
        /// <summary>
        /// Lookup ignores case, so a message whose action is "ping" reaches the handler whose
        /// Action is "PING".
        /// </summary>
        private readonly Dictionary<string, ICommandHandler> _handlers = new Dictionary<string, ICommandHandler>(StringComparer.OrdinalIgnoreCase);

        public void Register(ICommandHandler handler)
        {
            // The indexer overwrites, so a second handler with the same action in any casing
            // replaces the first and the last registration wins.
            _handlers[handler.Action] = handler;
        }

        public async Task<BridgeResponse> RouteAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Null messages stop here, so handlers reached through RouteAsync always receive a
            // non-null message. The null-conditional reads keep a null message from throwing while
            // the failure is built.
            if (message == null || string.IsNullOrEmpty(message.Action))
            {
                return BridgeResponse.Fail(message?.Id, message?.Action, "UNKNOWN_COMMAND", "Message had no action.");
            }

            // An unknown action gets the same UNKNOWN_COMMAND code as a missing one, with the
            // action echoed in the text.
            if (!_handlers.TryGetValue(message.Action, out var handler))
            {
                return BridgeResponse.Fail(message.Id, message.Action, "UNKNOWN_COMMAND", $"Unrecognized command: {message.Action}");
            }

            try
            {
                // The call and the await sit inside the try, so a synchronous throw, a faulted
                // task and an OperationCanceledException from the token all end up as
                // UNEXPECTED_ERROR below.
                return await handler.HandleAsync(message, cancellationToken);
            }
            catch (Exception ex)
            {
                // Include message AND the first stack frame so logs are
                // self-sufficient without needing to cross-reference the PDB.
                var firstFrame = ex.StackTrace?.Split('\n')[0]?.Trim();
                // Split always returns at least one element, so firstFrame is null only when
                // StackTrace is null. Trim removes the trailing '\r' left by Windows line endings.
                // Example: "InvalidOperationException: No active document to stamp properties on.
                // [at ...]".
                var errorDetail = firstFrame != null
                    ? $"{ex.GetType().Name}: {ex.Message} [{firstFrame}]"
                    : $"{ex.GetType().Name}: {ex.Message}";
                return BridgeResponse.Fail(message.Id, message.Action, "UNEXPECTED_ERROR", errorDetail);
            }
        }

        /// <summary>
        /// Each handler is built once here and reused for every message routed through this router.
        /// Handlers given the same service receive the same instance.
        /// </summary>
        public static CommandRouter CreateDefault(ThisAddIn addIn, GalriMexTaskPaneHost taskPaneHost)
        {
            var router = new CommandRouter();
            var localFileService = new LocalFileService();
            var wordInterop = new WordInteropService(addIn);
            var customProperties = new CustomPropertyService(addIn);

            router.Register(new PingCommandHandler());
            router.Register(new NotifyLoginStateCommandHandler(addIn));
            router.Register(new GetAddinInfoCommandHandler(addIn.Configuration));
            router.Register(new GetWordVersionCommandHandler(addIn));
            router.Register(new GetActiveDocumentCommandHandler(wordInterop));
            router.Register(new GetActiveDocumentPathCommandHandler(wordInterop));
            router.Register(new GetActiveDocumentBytesCommandHandler(wordInterop));
            router.Register(new GetActiveDocumentPropertiesCommandHandler(customProperties));
            router.Register(new SetDocumentPropertiesCommandHandler(customProperties, wordInterop, localFileService, addIn));
            router.Register(new OpenDocumentCommandHandler(wordInterop, customProperties, localFileService));
            router.Register(new InsertTemplateCommandHandler(wordInterop, customProperties, addIn, localFileService));
            router.Register(new OpenTaskPaneRouteCommandHandler(taskPaneHost));
            router.Register(new CloseTaskPaneCommandHandler(taskPaneHost));
            router.Register(new SetTaskPaneWidthCommandHandler(taskPaneHost));
            router.Register(new CreateBlankDocumentCommandHandler(wordInterop));
            router.Register(new LocateRecordCommandHandler(wordInterop, localFileService));
            router.Register(new OpenLocalCopyCommandHandler(wordInterop));
            router.Register(new ImportToRepositoryCommandHandler(wordInterop, localFileService));
            router.Register(new CloseAndDeleteLocalCopyCommandHandler(wordInterop));
            router.Register(new RelocateToRepositoryCommandHandler(wordInterop));
            router.Register(new SaveDraftAnswersCommandHandler(localFileService));
            router.Register(new GetDraftAnswersCommandHandler(localFileService));
            router.Register(new ListLocalDocumentsCommandHandler(localFileService, wordInterop));
            router.Register(new OpenLocalDocumentsFolderCommandHandler(localFileService));
            router.Register(new SaveArchiveCopyToRepositoryCommandHandler(localFileService));
            router.Register(new GetLocalFileBytesCommandHandler(localFileService, addIn));
            router.Register(new InsertTextAtSelectionCommandHandler(wordInterop));
            router.Register(new ExportLogsCommandHandler());
            router.Register(new NotifyServerReachabilityCommandHandler());

            return router;
        }
    }
}
