/*
 * Routes bridge messages from the task pane to command handlers keyed by action name, and defines
 * the first group of those handlers. CreateDefault builds one router, creates a single file
 * service, interop service and custom property service, and hands the same instances to every
 * handler that takes them. RouteAsync looks up the handler for the message's action and awaits it.
 * A missing action, an unknown action or any exception becomes a failure response that carries the
 * message id and action. The handlers here report their expected failures with fixed codes such as
 * NO_ACTIVE_DOCUMENT, so the caller can branch on the code rather than on the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;
using GalriMex.PowerPoint.VSTO.Integration;
using GalriMex.PowerPoint.VSTO.TaskPane;
using GalriMex.Office.Shared.Commands;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    public class CommandRouter : ICommandRouter
    {
        /// <summary>
        /// Action lookups ignore case, so a message with action "ping" reaches the handler whose
        /// Action is "PING".
        /// </summary>
        private readonly Dictionary<string, ICommandHandler> _handlers = new Dictionary<string, ICommandHandler>(StringComparer.OrdinalIgnoreCase);

        public void Register(ICommandHandler handler)
        {
            // The indexer replaces any handler already registered under the same action, compared
            // without case, so the last registration wins. A null handler throws here when its
            // Action is read.
            _handlers[handler.Action] = handler;
        }

        public async Task<BridgeResponse> RouteAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A null message or an empty action cannot be routed. The null-conditional reads let
            // the failure still echo whatever id and action exist, or null for both when the
            // message itself is null.
            if (message == null || string.IsNullOrEmpty(message.Action))
            {
                return BridgeResponse.Fail(message?.Id, message?.Action, "UNKNOWN_COMMAND", "Message had no action.");
            }

            // An action with no registered handler gets the same UNKNOWN_COMMAND code, with the
            // action name in the text.
            if (!_handlers.TryGetValue(message.Action, out var handler))
            {
                return BridgeResponse.Fail(message.Id, message.Action, "UNKNOWN_COMMAND", $"Unrecognized command: {message.Action}");
            }

            // Any exception from a handler, including an OperationCanceledException raised through
            // the token, becomes an UNEXPECTED_ERROR response instead of reaching the caller.
            try
            {
                return await handler.HandleAsync(message, cancellationToken);
            }
            catch (Exception ex)
            {
                // Only the first line of the stack trace is kept, which is the frame where the
                // exception was thrown. When there is no stack trace, frame is null and the
                // bracketed part is left out. For example, an InvalidCastException "Bad cast"
                // thrown in Foo.Bar gives "InvalidCastException: Bad cast [at Foo.Bar()]".
                var frame = ex.StackTrace?.Split('\n')[0]?.Trim();
                var detail = frame != null ? $"{ex.GetType().Name}: {ex.Message} [{frame}]" : $"{ex.GetType().Name}: {ex.Message}";
                return BridgeResponse.Fail(message.Id, message.Action, "UNEXPECTED_ERROR", detail);
            }
        }

        /// <summary>
        /// Builds the router used by the add-in. The three services are created once here and
        /// shared by every handler that receives them, while the add-in and task pane host are
        /// passed through as given.
        /// </summary>
        public static CommandRouter CreateDefault(ThisAddIn addIn, GalriMexTaskPaneHost taskPaneHost)
        {
            var router = new CommandRouter();

            var localFileService = new LocalFileService();
            var interopService = new PowerPointInteropService(addIn);
            var customPropertyService = new CustomPropertyService(addIn);

            // Registration order only matters if two handlers report the same action, in which
            // case the later one replaces the earlier.
            router.Register(new PingCommandHandler());
            router.Register(new NotifyLoginStateCommandHandler(addIn));
            router.Register(new GetAddinInfoCommandHandler(addIn.Configuration));
            router.Register(new GetWordVersionCommandHandler(addIn));
            router.Register(new GetActiveDocumentCommandHandler(interopService));
            router.Register(new GetActiveDocumentPathCommandHandler(interopService));
            router.Register(new GetActiveDocumentBytesCommandHandler(interopService));
            router.Register(new GetActiveDocumentPropertiesCommandHandler(customPropertyService));
            router.Register(new SetDocumentPropertiesCommandHandler(customPropertyService, interopService, localFileService, addIn));
            router.Register(new OpenDocumentCommandHandler(interopService, customPropertyService, localFileService));
            router.Register(new InsertTemplateCommandHandler(interopService, customPropertyService, addIn, localFileService));
            router.Register(new OpenTaskPaneRouteCommandHandler(taskPaneHost));
            router.Register(new CloseTaskPaneCommandHandler(taskPaneHost));
            router.Register(new SetTaskPaneWidthCommandHandler(taskPaneHost));
            router.Register(new CreateBlankDocumentCommandHandler(interopService));
            router.Register(new LocateRecordCommandHandler(interopService, localFileService));
            router.Register(new OpenLocalCopyCommandHandler(interopService));
            router.Register(new ImportToRepositoryCommandHandler(interopService, localFileService));
            router.Register(new CloseAndDeleteLocalCopyCommandHandler(interopService));
            router.Register(new RelocateToRepositoryCommandHandler(interopService));
            router.Register(new SaveDraftAnswersCommandHandler(localFileService));
            router.Register(new GetDraftAnswersCommandHandler(localFileService));
            router.Register(new ListLocalDocumentsCommandHandler(localFileService, interopService));
            router.Register(new OpenLocalDocumentsFolderCommandHandler(localFileService));
            router.Register(new SaveArchiveCopyToRepositoryCommandHandler(localFileService));
            router.Register(new GetLocalFileBytesCommandHandler(localFileService, addIn));
            router.Register(new InsertTextAtSelectionCommandHandler(interopService));
            router.Register(new ExecutePresentationSchemaCommandHandler(addIn));

            router.Register(new ExportLogsCommandHandler());
            router.Register(new NotifyServerReachabilityCommandHandler());

            return router;
        }
    }

    /// <summary>
    /// Answers with pong = true and does no other work, so a round trip shows that routing and
    /// response delivery function.
    /// </summary>
    public class PingCommandHandler : ICommandHandler
    {
        public string Action => "PING";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { pong = true }));
        }
    }

    public class NotifyLoginStateCommandHandler : ICommandHandler
    {
        private readonly ThisAddIn _addIn;

        public NotifyLoginStateCommandHandler(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        public string Action => "NOTIFY_LOGIN_STATE";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Missing or null flags default to false, so a payload without them is read as logged
            // out.
            bool isLoggedIn = message?.Payload?.Value<bool?>("isLoggedIn") ?? false;
            bool hasPmRole = message?.Payload?.Value<bool?>("hasProjectsManagerRole") ?? false;

            var roles = new List<string>();
            // The roles array is optional, and a missing or non-array value leaves the list empty.
            // Entries become strings and empty ones are dropped. If the explicit flag was false,
            // any entry that the shared auth service recognizes as the projects-manager role name
            // turns the flag on.
            if (message?.Payload?["roles"] is JArray rolesArray)
            {
                roles.AddRange(rolesArray
                    .Select(r => r?.ToString())
                    .Where(s => !string.IsNullOrEmpty(s)));

                if (!hasPmRole)
                {
                    if (roles.Any(r => AuthSessionSharedService.IsProjectsManagerRoleName(r)))
                    {
                        hasPmRole = true;
                    }
                }
            }

            // A snapshot in the payload is stored whether or not the user is logged in. Without
            // one, a logout clears the stored snapshot, while a login leaves any earlier snapshot
            // in place.
            var sessionSnapshot = message?.Payload?.Value<string>("sessionSnapshot");
            if (!string.IsNullOrEmpty(sessionSnapshot))
            {
                AuthSessionSharedService.SaveSessionSnapshot(sessionSnapshot);
            }
            else if (!isLoggedIn)
            {
                AuthSessionSharedService.ClearSessionSnapshot();
            }

            // Roles are saved before the add-in's login state is updated, and both calls use the
            // final hasPmRole value. The response echoes that value, so the web side sees the role
            // as derived here, not only as it was sent.
            AuthSessionSharedService.SaveRoles(isLoggedIn, hasPmRole, roles);
            _addIn.SetLoginState(isLoggedIn, logWrite: true, hasPmRole: hasPmRole);

            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new { notified = true, isLoggedIn, hasProjectsManagerRole = hasPmRole }));
        }
    }

    public class GetAddinInfoCommandHandler : ICommandHandler
    {
        private readonly AddInConfiguration _configuration;

        public GetAddinInfoCommandHandler(AddInConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string Action => "GET_ADDIN_INFO";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // The version of the executing assembly, or null if the assembly name carries none.
            var addinVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            var webView2Version = GetWebView2VersionOrNull();

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
            {
                addinVersion,
                environment = _configuration.Environment,
                webAppUrl = _configuration.WebAppUrl,
                apiBaseUrl = _configuration.ApiBaseUrl,
                webView2Version
            }));
        }

        /// <summary>
        /// Any exception from the WebView2 runtime lookup is swallowed and reported as a null
        /// version, so GET_ADDIN_INFO still succeeds when the version cannot be read.
        /// </summary>
        private static string GetWebView2VersionOrNull()
        {
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class GetWordVersionCommandHandler : ICommandHandler
    {
        private readonly ThisAddIn _addIn;

        public GetWordVersionCommandHandler(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        public string Action => "GET_WORD_VERSION";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A null Application or an empty version string is reported as a failure rather than
            // as an Ok with no version.
            var version = _addIn.Application?.Version;
            if (string.IsNullOrEmpty(version))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", "Word version could not be read."));
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { version }));
        }
    }

    public class GetActiveDocumentCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;

        public GetActiveDocumentCommandHandler(PowerPointInteropService powerPointInteropService)
        {
            _powerPointInteropService = powerPointInteropService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var info = _powerPointInteropService.GetActiveDocumentInfo();
            if (info == null)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT", "No document is currently open in Word."));
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
        }
    }

    public class GetActiveDocumentPathCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;

        public GetActiveDocumentPathCommandHandler(PowerPointInteropService powerPointInteropService)
        {
            _powerPointInteropService = powerPointInteropService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT_PATH";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Two separate failures are reported: no active document at all, and a document whose
            // FullPath is empty, which gets DOCUMENT_NOT_SAVED. Only a non-empty path is returned.
            var active = _powerPointInteropService.GetActiveDocumentInfo();
            if (active == null)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT", "No document is currently open in Word."));
            }
            if (string.IsNullOrEmpty(active.FullPath))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "DOCUMENT_NOT_SAVED", "The active document has never been saved."));
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { path = active.FullPath }));
        }
    }

    public class GetActiveDocumentBytesCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;

        public GetActiveDocumentBytesCommandHandler(PowerPointInteropService powerPointInteropService)
        {
            _powerPointInteropService = powerPointInteropService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT_BYTES";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // The bytes are sent as Base64 so they fit in the JSON response, and the file name
                // is passed through unchanged.
                var (bytes, fileName) = _powerPointInteropService.GetActiveDocumentBytes();
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    contentBase64 = Convert.ToBase64String(bytes),
                    fileName = fileName
                }));
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from the interop service is reported as
                // NO_ACTIVE_DOCUMENT, and every other exception as DOCUMENT_OPEN_FAILED. The
                // specific catch has to stay first, because C# rejects a catch clause that an
                // earlier one already covers.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT", FormatDiagnosticDetail(ex)));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "DOCUMENT_OPEN_FAILED", FormatDiagnosticDetail(ex)));
            }
        }

        /// <summary>
        /// Uses the same format as the router's exception detail: type name, message and, when a
        /// stack trace exists, its first line in brackets.
        /// </summary>
        private static string FormatDiagnosticDetail(Exception ex)
        {
            var stackFrame = ex.StackTrace?.Split('\n')[0]?.Trim();
            return stackFrame != null ? $"{ex.GetType().Name}: {ex.Message} [{stackFrame}]" : $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    public class GetActiveDocumentPropertiesCommandHandler : ICommandHandler
    {
        private readonly CustomPropertyService _customPropertyService;

        public GetActiveDocumentPropertiesCommandHandler(CustomPropertyService customPropertyService)
        {
            _customPropertyService = customPropertyService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT_PROPERTIES";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Whatever the service returns is placed under "properties" in an Ok response; this
            // handler has no failure path of its own.
            var props = _customPropertyService.ReadProperties(keys: null);
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { properties = props }));
        }
    }
}
