using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Handles the SET_DOCUMENT_PROPERTIES action: the taskpane hands over a
    /// "GalriMex_*" property map and this writes it onto the active Excel
    /// workbook.
    ///
    /// If the active workbook's on-disk path is under the GalriMex local
    /// repository, the sidecar manifest is also updated via
    /// <see cref="LocalFileService.WriteSidecar"/>. The sidecar mirrors
    /// GalriMex_SyncStatus, GalriMex_LocalRevision,
    /// GalriMex_LastSyncedRevision and GalriMex_LastSyncedRemoteVersion.
    /// </summary>
    public class SetDocumentPropertiesCommandHandler : ICommandHandler
    {
        private readonly CustomPropertyService _customPropertyService;
        private readonly ExcelInteropService _excelInteropService;
        private readonly LocalFileService _localFileService;
        private readonly ThisAddIn _addIn;

        public SetDocumentPropertiesCommandHandler(
            CustomPropertyService customPropertyService,
            ExcelInteropService excelInteropService,
            LocalFileService localFileService,
            ThisAddIn addIn)
        {
            _customPropertyService = customPropertyService;
            _excelInteropService = excelInteropService;
            _localFileService = localFileService;
            _addIn = addIn;
        }

        public string Action => "SET_DOCUMENT_PROPERTIES";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var keyed = message.Payload?["properties"];
            if (keyed == null)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id, Action, "UNEXPECTED_ERROR",
                    "Payload is missing a \"properties\" object."));
            }

            try
            {
                var properties = keyed.ToObject<System.Collections.Generic.Dictionary<string, string>>();

                // A read-only document is moved off its read-only source into
                // the repository first so the stamp can be saved.
                var activeInfo = _excelInteropService.GetActiveDocumentInfo();
                if (activeInfo != null && activeInfo.IsReadOnly)
                {
                    var stampRecordId =
                        properties.TryGetValue("GalriMex_RecordId", out var clientRecordId) && !string.IsNullOrEmpty(clientRecordId) ? clientRecordId :
                        properties.TryGetValue("CyreZo_ID", out var legacyDocumentId) ? legacyDocumentId :
                        null;
                    if (string.IsNullOrEmpty(stampRecordId))
                    {
                        return Task.FromResult(BridgeResponse.Fail(
                            message.Id, Action, "DOCUMENT_READ_ONLY",
                            "The active document is read-only."));
                    }

                    try
                    {
                        _excelInteropService.RelocateActiveDocumentToRepository(stampRecordId);
                        activeInfo = _excelInteropService.GetActiveDocumentInfo();
                    }
                    catch (Exception relocateEx)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            "[GalriMex] Failed to relocate a read-only workbook off its read-only source: " + relocateEx);
                        return Task.FromResult(BridgeResponse.Fail(
                            message.Id, Action, "DOCUMENT_READ_ONLY",
                            "The active document is read-only."));
                    }
                }

                _customPropertyService.WriteProperties(properties);
                MirrorSidecarIfUnderRepository(activeInfo);

                // A record id arriving here completes the document profile;
                // refresh the record-id-dependent ribbon buttons immediately.
                if (properties.ContainsKey("GalriMex_RecordId") || properties.ContainsKey("CyreZo_ID"))
                {
                    _addIn.Ribbon?.CompleteNewDocumentProfile();
                    _addIn.Ribbon?.InvalidateRecordIdDependentButtons();
                }
            }
            catch (InvalidOperationException ex)
            {
                // Surface the exception type and context to the client instead of
                // a bare generic message.
                var diagnosticDetail = FormatDiagnosticDetail(ex);
                var failureCode = ex.Message == "No active document to stamp properties on."
                    ? "NO_ACTIVE_DOCUMENT"
                    : "DOCUMENT_SAVE_FAILED";
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id, Action, failureCode, diagnosticDetail));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id, Action, "DOCUMENT_SAVE_FAILED", FormatDiagnosticDetail(ex)));
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }

        /// <summary>
        /// "ExceptionType: message [top stack frame]" — the bridge only carries
        /// errorMessage, so the type and call site ride along inside it.
        /// </summary>
        private static string FormatDiagnosticDetail(Exception ex)
        {
            var topFrame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            return topFrame == null
                ? $"{ex.GetType().Name}: {ex.Message}"
                : $"{ex.GetType().Name}: {ex.Message} [{topFrame}]";
        }

        private void MirrorSidecarIfUnderRepository(ActiveDocumentInfo activeInfo)
        {
            if (activeInfo?.FullPath == null || !_localFileService.IsUnderRepository(activeInfo.FullPath))
            {
                return;
            }

            var properties = _customPropertyService.ReadProperties();
            if (!properties.TryGetValue("GalriMex_RecordId", out var recordId) || string.IsNullOrEmpty(recordId))
            {
                return;
            }

            // The sidecar mirrors the sync status and revision keys, stamped with
            // the current save time.
            properties.TryGetValue("GalriMex_SyncStatus", out var lastSyncStatus);
            properties.TryGetValue("GalriMex_LocalRevision", out var localRevision);
            properties.TryGetValue("GalriMex_LastSyncedRevision", out var lastSyncedRevision);
            properties.TryGetValue("GalriMex_LastSyncedRemoteVersion", out var lastSyncedRemoteVersion);

            _localFileService.WriteSidecar(
                recordId,
                activeInfo.Name,
                lastSyncStatus,
                localRevision,
                lastSyncedRevision,
                lastSyncedRemoteVersion,
                DateTime.UtcNow.ToString("o"));
        }
    }
}
