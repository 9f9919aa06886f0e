/*
 * Validates the payload in a fixed order: base64 present, base64 decodable, then the file name
 * decides between an external handoff and insertion into Excel. The insertion path makes sure a
 * writable workbook exists before the interop service inserts the bytes, creating a blank one when
 * none is active. Properties are written only after a successful insert, and a failure there is
 * reported without failing the command. The final response re-reads the active document, so its
 * fields describe the workbook after insertion and stamping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Handles the INSERT_TEMPLATE action: inserts a template into the active
    /// workbook (creating a blank one if none is open) and stamps the supplied
    /// GalriMex_* properties onto it.
    ///
    /// Templates that are not native to Excel are saved and handed to their OS
    /// default application instead.
    /// </summary>
    public class InsertTemplateCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;
        private readonly CustomPropertyService _customPropertyService;
        private readonly ThisAddIn _addIn;
        private readonly LocalFileService _localFileService;

        public InsertTemplateCommandHandler(
            ExcelInteropService excelInteropService,
            CustomPropertyService customPropertyService,
            ThisAddIn addIn,
            LocalFileService localFileService)
        {
            _excelInteropService = excelInteropService;
            _customPropertyService = customPropertyService;
            _addIn = addIn;
            _localFileService = localFileService;
        }

        public string Action => "INSERT_TEMPLATE";

        /// <summary>
        /// Every early exit returns a Fail response with the message id, so nothing is inserted or
        /// launched until the base64 has decoded.
        /// </summary>
        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var base64 = message.Payload?["base64"]?.ToString();
            if (string.IsNullOrEmpty(base64))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", "Payload is missing \"base64\"."));
            }

            // Unlike base64, fileName is optional here; whatever it holds, including null, is
            // passed to the host check, the external save and blank-workbook creation.
            var fileName = message.Payload?["fileName"]?.ToString();

            byte[] bytes;
            try
            {
                // Convert.FromBase64String throws FormatException on bad characters or a bad
                // length; for example, "abc" (length 3) fails and is reported below with the
                // parser's message.
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", $"Payload \"base64\" is not valid base64: {ex.Message}"));
            }

            // The result is null when "properties" is absent or is not a JSON object, for instance
            // an array; a null map skips stamping entirely. An exception while converting values
            // is not caught here and reaches the router's catch.
            var properties = (message.Payload?["properties"] as Newtonsoft.Json.Linq.JObject)?.ToObject<System.Collections.Generic.Dictionary<string, string>>();

            // A template for another application opens in its owning OS application instead.
            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.Excel, fileName))
            {
                // The handoff has no record id; its success, path, extension and error code come
                // back in its result object and are relayed unchanged.
                var handoff = CrossAppOpenService.SaveAndLaunchExternally(_localFileService, bytes, fileName, recordId: null, properties);
                if (!handoff.Success)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, handoff.ErrorCode, handoff.ErrorMessage));
                }
                // handedOff = true tells the caller that no workbook fields follow, unlike the
                // normal insertion response.
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    handedOff = true,
                    path = handoff.Path,
                    extension = handoff.Extension
                }));
            }

            try
            {
                var preInfo = _excelInteropService.GetActiveDocumentInfo();
                if (preInfo == null)
                {
                    // No open workbook: create a fresh blank one to insert the
                    // template into rather than failing the command outright.
                    _excelInteropService.CreateNewBlankDocument(recordId: null, fileName: fileName);
                    // The snapshot is re-read after creation; a null here means creating a blank
                    // workbook did not leave an active one.
                    preInfo = _excelInteropService.GetActiveDocumentInfo();
                    if (preInfo == null)
                    {
                        return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT",
                            "Could not create a new workbook for this template."));
                    }
                }
                // The read-only check also covers a workbook that was just created, and it fails
                // before any bytes are inserted.
                if (preInfo.IsReadOnly)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "DOCUMENT_READ_ONLY",
                        "The active workbook is read-only."));
                }

                _excelInteropService.InsertTemplateFromBytes(bytes, fileName);
            }
            catch (System.InvalidOperationException ex)
            {
                // Catch order matters, because the specific InvalidOperationException must precede
                // the general Exception clause; only the latter reports UNEXPECTED_ERROR.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT", ex.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }

            // A failed stamp is best-effort, not a command failure: the error is
            // returned to the caller as stampError.
            string stampError = null;
            // Stamping runs only after a successful insert, because every failure above has
            // already returned.
            if (properties != null)
            {
                try
                {
                    _customPropertyService.WriteProperties(properties);
                }
                catch (Exception ex)
                {
                    // Only the type name and message go to the caller, for example "IOException:
                    // msg", while the full exception goes to the trace.
                    stampError = $"{ex.GetType().Name}: {ex.Message}";
                    System.Diagnostics.Trace.WriteLine("[GalriMex] INSERT_TEMPLATE: property stamp failed: " + ex);
                }
                finally
                {
                    // Stamping a template identity re-gates the record-id-dependent
                    // buttons at once.
                    if (properties.ContainsKey("GalriMex_DocumentProfileSchema") ||
                        properties.ContainsKey("GalriMex_RecordId"))
                    {
                        // Because this sits in finally, the ribbon is re-gated even when
                        // WriteProperties threw; a null Ribbon skips it.
                        _addIn.Ribbon?.InvalidateRecordIdDependentButtons();
                    }
                }
            }

            // Reads the snapshot again so that isModified and the other flags reflect the state
            // after both insertion and stamping.
            var info = _excelInteropService.GetActiveDocumentInfo();
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
            {
                name = info.Name,
                fullPath = info.FullPath,
                isSaved = info.IsSaved,
                isReadOnly = info.IsReadOnly,
                isModified = info.IsModified,
                format = info.Format,
                stampError = stampError
            }));
        }
    }
}
