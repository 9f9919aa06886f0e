using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    /// <summary>
    /// Stamps GalriMex_* custom properties onto the active document.
    /// </summary>
    /// <remarks>
    /// A read-only active document is first relocated into the local repository under
    /// its record id (see WordInteropService.RelocateActiveDocumentToRepository), and
    /// the properties are then written to the relocated document.
    /// </remarks>
    public class SetDocumentPropertiesCommandHandler : ICommandHandler
    {
        private readonly CustomPropertyService _customPropertyService;
        private readonly WordInteropService _wordInteropService;
        private readonly LocalFileService _localFileService;
        private readonly ThisAddIn _addIn;

        public SetDocumentPropertiesCommandHandler(
            CustomPropertyService customPropertyService,
            WordInteropService wordInteropService,
            LocalFileService localFileService,
            ThisAddIn addIn)
        {
            _customPropertyService = customPropertyService;
            _wordInteropService = wordInteropService;
            _localFileService = localFileService;
            _addIn = addIn;
        }

        public string Action { get { return "SET_DOCUMENT_PROPERTIES"; } }

        /// <summary>
        /// The order matters. A read-only document is relocated first, the properties are written
        /// second, and the sidecar is mirrored last. The mirror rereads the document's properties,
        /// so it must follow the write.
        /// </summary>
        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var propertiesToken = message.Payload != null ? message.Payload["properties"] : null;
            if (propertiesToken == null)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload is missing a \"properties\" object."));
            }

            try
            {
                // A value that cannot be converted to a string ends in the generic catch as
                // DOCUMENT_SAVE_FAILED.
                var properties = propertiesToken.ToObject<Dictionary<string, string>>();

                var activeInfo = _wordInteropService.GetActiveDocumentInfo();
                // A read-only document is stamped only after it has been moved into the repository
                // under a record id. Without a record id there is no target, so the request fails
                // as DOCUMENT_READ_ONLY.
                if (activeInfo != null && activeInfo.IsReadOnly)
                {
                    // Pick the record id: prefer GalriMex_RecordId, fall back to CyreZo_ID
                    string recordId = null;
                    string idValue;
                    // An empty value counts as absent, so an empty GalriMex_RecordId falls through
                    // to CyreZo_ID.
                    if (properties.TryGetValue("GalriMex_RecordId", out idValue) && !string.IsNullOrEmpty(idValue))
                    {
                        recordId = idValue;
                    }
                    else if (properties.TryGetValue("CyreZo_ID", out idValue) && !string.IsNullOrEmpty(idValue))
                    {
                        recordId = idValue;
                    }

                    if (string.IsNullOrEmpty(recordId))
                    {
                        return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                            "DOCUMENT_READ_ONLY", "The active document is read-only."));
                    }

                    try
                    {
                        _wordInteropService.RelocateActiveDocumentToRepository(recordId, null);
                        // Re-read after the move so the sidecar mirror below sees the relocated
                        // path, not the read-only source.
                        activeInfo = _wordInteropService.GetActiveDocumentInfo();
                    }
                    catch (Exception relocateEx)
                    {
                        // The full exception goes only to the trace. The caller gets the same code
                        // and message as when no record id was supplied.
                        System.Diagnostics.Trace.WriteLine(
                            "[GalriMex] Failed to relocate a read-only document off its read-only source: " + relocateEx);
                        return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                            "DOCUMENT_READ_ONLY", "The active document is read-only."));
                    }
                }

                _customPropertyService.WriteProperties(properties);

                // Mirror the just-stamped GalriMex_* status to the working folder's
                // sidecar when the active document actually lives under the
                // configured work folder.
                MirrorSidecarIfUnderRepository(activeInfo);

                // When the record id was (re)stamped, refresh the ribbon immediately.
                if (properties.ContainsKey("GalriMex_RecordId") || properties.ContainsKey("CyreZo_ID"))
                {
                    // Both calls are skipped while no ribbon exists. They run only when the
                    // request carried one of the two id keys.
                    _addIn.Ribbon?.CompleteNewDocumentProfile();
                    _addIn.Ribbon?.InvalidateRecordIdDependentButtons();
                }
            }
            catch (InvalidOperationException ex)
            {
                // CustomPropertyService.WriteProperties guard clauses and save failures.
                var detail = FormatDiagnosticDetail(ex);
                // The error code is chosen by exact message text. Rewording that message in
                // CustomPropertyService turns this case into DOCUMENT_SAVE_FAILED.
                var errorCode = ex.Message == "No active document to stamp properties on."
                    ? "NO_ACTIVE_DOCUMENT"
                    : "DOCUMENT_SAVE_FAILED";
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, errorCode, detail));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "DOCUMENT_SAVE_FAILED", FormatDiagnosticDetail(ex)));
            }

            // Reached only when every step succeeded. The sidecar mirror and ribbon refresh run
            // inside the try, so their failures also return DOCUMENT_SAVE_FAILED, even though the
            // properties were already written.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }

        private static string FormatDiagnosticDetail(Exception ex)
        {
            // See GetActiveDocumentBytesCommandHandler -- "ExceptionType: message [first
            // stack frame]" instead of a bare, unactionable message.
            var firstFrame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            return firstFrame != null
                ? ex.GetType().Name + ": " + ex.Message + " [" + firstFrame + "]"
                : ex.GetType().Name + ": " + ex.Message;
        }

        /// <summary>
        /// Mirrors the just-stamped upload status to the working folder's sidecar
        /// when the document being stamped actually lives under the
        /// configured work folder.
        /// </summary>
        private void MirrorSidecarIfUnderRepository(ActiveDocumentInfo activeInfo)
        {
            // No sidecar is written when there is no active document, no saved path, or the path
            // is outside the repository.
            if (activeInfo == null || activeInfo.FullPath == null
                || !_localFileService.IsUnderRepository(activeInfo.FullPath))
            {
                return;
            }

            // The values come from ReadProperties rather than the request dictionary. A request
            // carrying only some keys therefore still mirrors the rest of what ReadProperties
            // returns.
            var properties = _customPropertyService.ReadProperties(null);
            string recordId;
            if (!properties.TryGetValue("GalriMex_RecordId", out recordId) || string.IsNullOrEmpty(recordId))
            {
                return;
            }

            string syncStatus, localRevision, lastSyncedRevision, lastSyncedRemoteVersion;
            // Missing keys leave their variables null, and those nulls go to WriteSidecar
            // unchanged.
            properties.TryGetValue("GalriMex_SyncStatus", out syncStatus);
            properties.TryGetValue("GalriMex_LocalRevision", out localRevision);
            properties.TryGetValue("GalriMex_LastSyncedRevision", out lastSyncedRevision);
            properties.TryGetValue("GalriMex_LastSyncedRemoteVersion", out lastSyncedRemoteVersion);

            // The timestamp is UTC in the round-trip "o" format, which ends in "Z".
            _localFileService.WriteSidecar(recordId, activeInfo.Name, syncStatus, localRevision, lastSyncedRevision,
                lastSyncedRemoteVersion, DateTime.UtcNow.ToString("o"));
        }
    }
}
