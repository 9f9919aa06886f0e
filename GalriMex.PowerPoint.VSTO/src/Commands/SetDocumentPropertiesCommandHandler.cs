/*
 * Holds the bridge handlers that change or open presentations and steer the task pane. Each one
 * reads its values from the message payload, checks what it needs, and calls the PowerPoint
 * interop, custom-property, repository or task-pane services. It then turns the outcome, or a
 * caught exception, into a BridgeResponse with a failure code. The open and insert handlers send
 * files that are not native to PowerPoint to the cross-app service instead of opening them here.
 * OPEN_DOCUMENT and INSERT_TEMPLATE keep their success when a later property stamp fails, while
 * SET_DOCUMENT_PROPERTIES reports a failed write as an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.PowerPoint.VSTO.Integration;
using System.Threading;
using System.Threading.Tasks;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    /// <summary>
    /// Writes custom properties onto the active presentation. When the presentation is read-only
    /// and the request names its record, it is first moved into the repository. The result is then
    /// mirrored into the repository's sidecar record, and ribbon state that depends on a record id
    /// is refreshed.
    /// </summary>
    public class SetDocumentPropertiesCommandHandler : ICommandHandler
    {
        private readonly CustomPropertyService _customPropertyService;
        private readonly PowerPointInteropService _powerPointInteropService;
        private readonly LocalFileService _localFileService;
        private readonly ThisAddIn _addIn;

        public SetDocumentPropertiesCommandHandler(CustomPropertyService customPropertyService, PowerPointInteropService powerPointInteropService, LocalFileService localFileService, ThisAddIn addIn)
        {
            _customPropertyService  = customPropertyService;
            _powerPointInteropService = powerPointInteropService;
            _localFileService       = localFileService;
            _addIn                  = addIn;
        }

        public string Action => "SET_DOCUMENT_PROPERTIES";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Only a missing key fails here; a value that is not an object of strings fails later
            // in ToObject and is reported as DOCUMENT_SAVE_FAILED by the general catch.
            JToken propsToken = message.Payload?["properties"];
            if (propsToken == null)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR",
                    "Payload is missing a \"properties\" object."));
            }

            try
            {
                Dictionary<string, string> properties =
                    propsToken.ToObject<Dictionary<string, string>>();

                // A null result means no active presentation; the read-only branch is skipped, and
                // the write below is left to raise its own error.
                ActiveDocumentInfo activeInfo = _powerPointInteropService.GetActiveDocumentInfo();
                if (activeInfo != null && activeInfo.IsReadOnly)
                {
                    // Resolve the record id from either of the profile's two identity
                    // keys (GalriMex_RecordId / CyreZo_ID); without one the read-only
                    // presentation cannot be relocated.
                    string recordId;
                    // GalriMex_RecordId wins when it is present and non-empty; CyreZo_ID is
                    // consulted only otherwise, and an empty value there also ends in the
                    // read-only failure.
                    if (properties.TryGetValue("GalriMex_RecordId", out recordId)
                        && !string.IsNullOrEmpty(recordId))
                    {
                        // resolved from GalriMex_RecordId
                    }
                    else if (properties.TryGetValue("CyreZo_ID", out string cyreZoId))
                    {
                        recordId = cyreZoId;
                    }
                    else
                    {
                        recordId = null;
                    }

                    if (string.IsNullOrEmpty(recordId))
                    {
                        return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                            "DOCUMENT_READ_ONLY", "The active document is read-only."));
                    }

                    try
                    {
                        // activeInfo is read again after relocation, so the sidecar step below
                        // works with the presentation's new path, not the read-only source.
                        _powerPointInteropService.RelocateActiveDocumentToRepository(recordId, null);
                        activeInfo = _powerPointInteropService.GetActiveDocumentInfo();
                    }
                    catch (Exception relocateEx)
                    {
                        // Any relocation failure is traced in full but reported as the plain
                        // read-only failure, the same code as when no record id was given.
                        Trace.WriteLine("[GalriMex] Failed to relocate a read-only presentation off its read-only source: " + relocateEx);
                        return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                            "DOCUMENT_READ_ONLY", "The active document is read-only."));
                    }
                }

                // Properties are written only after the read-only case is settled, so they land on
                // the relocated presentation.
                _customPropertyService.WriteProperties(properties);

                // Runs after the write, so the sidecar copies values just stamped; it does nothing
                // for a presentation outside the repository or one without a record id.
                MirrorSidecarIfUnderRepository(activeInfo);

                // Checks the request's keys, not the stored values, so sending either identity
                // key, even with an empty value, refreshes the ribbon.
                if (properties.ContainsKey("GalriMex_RecordId")
                    || properties.ContainsKey("CyreZo_ID"))
                {
                    _addIn.Ribbon?.CompleteNewDocumentProfile();
                    _addIn.Ribbon?.InvalidateRecordIdDependentButtons();
                }
            }
            catch (InvalidOperationException ex)
            {
                string diagnosticDetail = FormatDiagnosticDetail(ex);
                // The two InvalidOperationException cases are told apart by exact message text;
                // any other wording maps to DOCUMENT_SAVE_FAILED.
                string errCode = ex.Message == "No active document to stamp properties on."
                    ? "NO_ACTIVE_DOCUMENT"
                    : "DOCUMENT_SAVE_FAILED";
                return Task.FromResult(BridgeResponse.Fail(message.Id,
                    Action, errCode, diagnosticDetail));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id,
                    Action, "DOCUMENT_SAVE_FAILED", FormatDiagnosticDetail(ex)));
            }

            // Reached only when every step above ran without an exception.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }

        /// <summary>
        /// Type and message of <paramref name="ex"/> with the first line of its stack trace
        /// appended in brackets; falls back to the bare <c>"{ExceptionType}: {Message}"</c>
        /// form when no stack exists.
        /// </summary>
        private static string FormatDiagnosticDetail(Exception ex)
        {
            // Splitting on '\n' and trimming also drops the '\r' of a Windows line break.
            string firstFrame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            return firstFrame == null
                ? $"{ex.GetType().Name}: {ex.Message}"
                : $"{ex.GetType().Name}: {ex.Message} [{firstFrame}]";
        }

        private void MirrorSidecarIfUnderRepository(ActiveDocumentInfo activeInfo)
        {
            // No saved path, or a path outside the repository, means there is no sidecar to mirror
            // into.
            if (activeInfo?.FullPath == null) return;
            if (!_localFileService.IsUnderRepository(activeInfo.FullPath)) return;

            // The sidecar values come from ReadProperties after the write, not from the request's
            // dictionary.
            IDictionary<string, string> properties = _customPropertyService.ReadProperties(null);
            // Only GalriMex_RecordId keys the sidecar; a presentation identified by CyreZo_ID
            // alone is not mirrored.
            if (!properties.TryGetValue("GalriMex_RecordId", out var recordId)
                || string.IsNullOrEmpty(recordId))
            {
                return;
            }

            // Values that are missing stay null and are passed to WriteSidecar as null.
            properties.TryGetValue("GalriMex_SyncStatus", out var syncStatus);
            properties.TryGetValue("GalriMex_LocalRevision", out var localRevision);
            properties.TryGetValue("GalriMex_LastSyncedRevision", out var lastSyncedRevision);
            properties.TryGetValue("GalriMex_LastSyncedRemoteVersion", out var lastSyncedRemoteVersion);

            // The "o" format gives a round-trip ISO 8601 UTC timestamp ending in Z, recording when
            // the mirror was written.
            _localFileService.WriteSidecar(recordId, activeInfo.Name, syncStatus,
                localRevision, lastSyncedRevision, lastSyncedRemoteVersion,
                DateTime.UtcNow.ToString("o"));
        }
    }

    /// <summary>
    /// Points the active task pane at the payload's route; a missing route is passed on as null,
    /// and with no catch here any exception leaves HandleAsync unconverted.
    /// </summary>
    public class OpenTaskPaneRouteCommandHandler : ICommandHandler
    {
        private readonly TaskPane.GalriMexTaskPaneHost _taskPaneHost;

        public OpenTaskPaneRouteCommandHandler(TaskPane.GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action => "OPEN_TASK_PANE_ROUTE";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            string route = message.Payload?["route"]?.ToString();
            _taskPaneHost.NavigateActivePaneToRoute(route);
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }

    /// <summary>
    /// Hides the active task pane and answers Ok unless the host throws.
    /// </summary>
    public class CloseTaskPaneCommandHandler : ICommandHandler
    {
        private readonly TaskPane.GalriMexTaskPaneHost _taskPaneHost;

        public CloseTaskPaneCommandHandler(TaskPane.GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action => "CLOSE_TASK_PANE";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            _taskPaneHost.HideActivePane();
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }

    /// <summary>
    /// Switches the active pane between normal and wide width, passing the route along; a missing
    /// "wide" means false. It is the only handler here that awaits, and with no catch, a failed
    /// switch faults the returned task.
    /// </summary>
    public class SetTaskPaneWidthCommandHandler : ICommandHandler
    {
        private readonly TaskPane.GalriMexTaskPaneHost _taskPaneHost;

        public SetTaskPaneWidthCommandHandler(TaskPane.GalriMexTaskPaneHost taskPaneHost)
        {
            _taskPaneHost = taskPaneHost;
        }

        public string Action => "SET_TASK_PANE_WIDTH";

        public async Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            bool wide = message.Payload?["wide"]?.ToObject<bool>() ?? false;
            string route = message.Payload?["route"]?.ToString();
            await _taskPaneHost.SetWideMode(wide, route);
            return BridgeResponse.Ok(message.Id, Action);
        }
    }

    /// <summary>
    /// Creates a blank presentation; both payload values may be null and are passed on unchecked,
    /// and exceptions are not turned into failure responses.
    /// </summary>
    public class CreateBlankDocumentCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;

        public CreateBlankDocumentCommandHandler(PowerPointInteropService powerPointInteropService)
        {
            _powerPointInteropService = powerPointInteropService;
        }

        public string Action => "CREATE_BLANK_DOCUMENT";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            string recordId = message.Payload?["recordId"]?.ToString();
            string fileName = message.Payload?["fileName"]?.ToString();
            _powerPointInteropService.CreateNewBlankDocument(recordId, fileName);
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }

    /// <summary>
    /// Opens a presentation sent as base64. Checks run in a fixed order: missing data, bad base64,
    /// hand-off of a file not native to PowerPoint, then the open itself, each with its own failure
    /// code.
    /// </summary>
    public class OpenDocumentCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;
        private readonly CustomPropertyService    _customPropertyService;
        private readonly LocalFileService         _localFileService;

        public OpenDocumentCommandHandler(PowerPointInteropService powerPointInteropService, CustomPropertyService customPropertyService, LocalFileService localFileService)
        {
            _powerPointInteropService  = powerPointInteropService;
            _customPropertyService   = customPropertyService;
            _localFileService        = localFileService;
        }

        public string Action => "OPEN_DOCUMENT";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            string base64 = message.Payload?["base64"]?.ToString();
            if (string.IsNullOrEmpty(base64))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload is missing \"base64\"."));
            }

            string fileName = message.Payload?["fileName"]?.ToString();
            string recordId = message.Payload?["recordId"]?.ToString();
            // Value<bool?> turns a JSON null into false instead of throwing, and a missing key
            // short-circuits to false as well.
            bool  readOnly = message.Payload?["readOnly"]?.Value<bool?>() ?? false;

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException fe)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload \"base64\" is not valid base64: " + fe.Message));
            }

            // The 'as JObject' cast makes anything but an object, such as an array or a string,
            // count as no properties.
            Dictionary<string, string> properties =
                (message.Payload?["properties"] as JObject)?.ToObject<Dictionary<string, string>>();

            // The type is judged from fileName alone; a non-native file goes to
            // SaveAndLaunchExternally with the record id and properties, and the response reports
            // where it went instead of opening it here.
            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.PowerPoint, fileName))
            {
                CrossAppOpenService.Result handoff = CrossAppOpenService.SaveAndLaunchExternally(
                    _localFileService, bytes, fileName, recordId, properties);
                if (!handoff.Success)
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, handoff.ErrorCode, handoff.ErrorMessage));

                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    handedOffExternally = true,
                    path                = handoff.Path,
                    extension           = handoff.Extension,
                }));
            }

            ActiveDocumentInfo info;
            try
            {
                info = _powerPointInteropService.OpenDocumentFromBytes(bytes, fileName, recordId, readOnly, properties);
            }
            catch (LocalCopyLockedException lockedEx)
            {
                // A locked local copy is reported as DOCUMENT_LOCKED; this catch has to stay above
                // the general one, which maps every other error to DOCUMENT_OPEN_FAILED.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "DOCUMENT_LOCKED", lockedEx.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "DOCUMENT_OPEN_FAILED", ex.Message));
            }

            // A read-only open is not stamped; otherwise a failed stamp is only traced, and the
            // response still carries the opened presentation's info.
            if (properties != null && !readOnly)
            {
                try { _customPropertyService.WriteProperties(properties); }
                catch (Exception pEx) { Trace.WriteLine("[GalriMex] OPEN_DOCUMENT: property stamp failed: " + pEx); }
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
        }
    }

    /// <summary>
    /// Inserts a template's content into the active presentation, creating a blank one first when
    /// none is open, then stamps the supplied properties.
    /// </summary>
    public class InsertTemplateCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;
        private readonly CustomPropertyService    _customPropertyService;
        private readonly ThisAddIn                _addIn;
        private readonly LocalFileService         _localFileService;

        public InsertTemplateCommandHandler(PowerPointInteropService powerPointInteropService, CustomPropertyService customPropertyService, ThisAddIn addIn, LocalFileService localFileService)
        {
            _powerPointInteropService  = powerPointInteropService;
            _customPropertyService   = customPropertyService;
            _addIn                   = addIn;
            _localFileService        = localFileService;
        }

        public string Action => "INSERT_TEMPLATE";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            string base64 = message.Payload?["base64"]?.ToString();
            if (string.IsNullOrEmpty(base64))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload is missing \"base64\"."));
            }

            string fileName = message.Payload?["fileName"]?.ToString();

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException fe)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload \"base64\" is not valid base64: " + fe.Message));
            }

            Dictionary<string, string> properties =
                (message.Payload?["properties"] as JObject)?.ToObject<Dictionary<string, string>>();

            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.PowerPoint, fileName))
            {
                // No record id is passed on the hand-off path; this handler reads none from its
                // payload.
                CrossAppOpenService.Result handoff = CrossAppOpenService.SaveAndLaunchExternally(
                    _localFileService, bytes, fileName, null, properties);
                if (!handoff.Success)
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, handoff.ErrorCode, handoff.ErrorMessage));

                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    handedOffExternally = true,
                    path                = handoff.Path,
                    extension           = handoff.Extension,
                }));
            }

            try
            {
                // With nothing open, a blank presentation is created with fileName and the state
                // is read again; a second null means the creation gave no active presentation.
                ActiveDocumentInfo doc = _powerPointInteropService.GetActiveDocumentInfo();
                if (doc == null)
                {
                    _powerPointInteropService.CreateNewBlankDocument(null, fileName);
                    doc = _powerPointInteropService.GetActiveDocumentInfo();
                    if (doc == null)
                    {
                        return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                            "NO_ACTIVE_DOCUMENT", "Could not create a new presentation for this template."));
                    }
                }

                // A read-only target is refused before any insertion, so nothing changes on this
                // failure.
                if (doc.IsReadOnly)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                        "DOCUMENT_READ_ONLY", "The active presentation is read-only."));
                }

                _powerPointInteropService.InsertTemplateFromBytes(bytes, fileName);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from these calls maps to NO_ACTIVE_DOCUMENT;
                // anything else becomes UNEXPECTED_ERROR.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "NO_ACTIVE_DOCUMENT", ex.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", ex.Message));
            }

            string propertyStampDetail = null;
            if (properties != null)
            {
                try
                {
                    _customPropertyService.WriteProperties(properties);
                }
                catch (Exception ex)
                {
                    // Insertion already succeeded; only the property stamp
                    // failed. Log it and carry the detail on the success
                    // response rather than turning the insert into an error.
                    propertyStampDetail = $"{ex.GetType().Name}: {ex.Message}";
                    Trace.WriteLine("[GalriMex] INSERT_TEMPLATE: property stamp failed: " + ex);
                }
                finally
                {
                    // Because this is in finally, the ribbon is refreshed whether or not the stamp
                    // succeeded, whenever the request carried a profile-schema or record-id key.
                    if (properties.ContainsKey("GalriMex_DocumentProfileSchema")
                        || properties.ContainsKey("GalriMex_RecordId"))
                    {
                        _addIn.Ribbon?.InvalidateRecordIdDependentButtons();
                    }
                }
            }

            // Read again after stamping, so the response describes the presentation after both the
            // insert and the property write.
            ActiveDocumentInfo inserted = _powerPointInteropService.GetActiveDocumentInfo();
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
            {
                name                   = inserted.Name,
                fullPath               = inserted.FullPath,
                isSaved                = inserted.IsSaved,
                isReadOnly             = inserted.IsReadOnly,
                isModified             = inserted.IsModified,
                format                 = inserted.Format,
                propertyStampDetail    = propertyStampDetail
            }));
        }
    }

    /// <summary>
    /// Finds where a record lives by trying, in order, a presentation open in this PowerPoint
    /// process (which gets activated), a copy in the local repository, and then NotFound. Every
    /// outcome, NotFound included, is a success response; only a missing record id fails.
    /// </summary>
    public class LocateRecordCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;
        private readonly LocalFileService         _localFileService;

        public LocateRecordCommandHandler(PowerPointInteropService powerPointInteropService, LocalFileService localFileService)
        {
            _powerPointInteropService  = powerPointInteropService;
            _localFileService        = localFileService;
        }

        public string Action => "LOCATE_RECORD";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            string recordId = message.Payload?["recordId"]?.ToString();
            // "udin" is preferred; "documentNumber" is used only when "udin" is absent, so an
            // empty udin string is kept as the lookup.
            string lookupNumber = message.Payload?["udin"]?.ToString()
                                  ?? message.Payload?["documentNumber"]?.ToString();
            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload is missing \"recordId\"."));
            }

            if (_powerPointInteropService.ActivateIfOpenInThisProcess(recordId, lookupNumber))
            {
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { source = "OpenInThisProcess" }));
            }

            LocalCopyStatus copyStatus = _localFileService.FindLocalCopy(recordId, lookupNumber);
            if (copyStatus.Exists)
            {
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    source = "LocalRepository",
                    status = copyStatus.Status,
                    path   = copyStatus.Path
                }));
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { source = "NotFound" }));
        }
    }

    /// <summary>
    /// Opens a file already on disk at the payload path, in PowerPoint when it is native to it and
    /// otherwise through the cross-app launcher.
    /// </summary>
    public class OpenLocalCopyCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;

        public OpenLocalCopyCommandHandler(PowerPointInteropService powerPointInteropService)
        {
            _powerPointInteropService = powerPointInteropService;
        }

        public string Action => "OPEN_LOCAL_COPY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            string path = message.Payload?["path"]?.ToString();
            if (string.IsNullOrEmpty(path))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload is missing \"path\"."));
            }

            bool readOnly = message.Payload?["readOnly"]?.Value<bool?>() ?? false;

            // Stamp before the PowerPoint-native check / Open so the file is stamped
            // whether it opens here (PowerPoint) or is handed to another application.
            Dictionary<string, string> properties =
                (message.Payload?["properties"] as JObject)?.ToObject<Dictionary<string, string>>();
            OoxmlCustomPropertyWriter.TryWriteProperties(path, properties);

            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.PowerPoint, path))
            {
                // Uses the path itself, and the hand-off response echoes the path and extension
                // the launcher reports.
                CrossAppOpenService.Result handoff = CrossAppOpenService.LaunchExistingPathExternally(path);
                if (!handoff.Success)
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, handoff.ErrorCode, handoff.ErrorMessage));

                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    handedOffExternally = true,
                    path                = handoff.Path,
                    extension           = handoff.Extension,
                }));
            }

            try
            {
                ActiveDocumentInfo info = _powerPointInteropService.OpenLocalCopy(path, readOnly);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
            }
            catch (Exception ex)
            {
                // Every exception from the open is reported as DOCUMENT_OPEN_FAILED; unlike
                // OPEN_DOCUMENT, there is no separate locked code here.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "DOCUMENT_OPEN_FAILED", ex.Message));
            }
        }
    }
}
