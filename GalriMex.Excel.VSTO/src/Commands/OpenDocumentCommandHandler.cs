/*
 * Answers an OPEN_DOCUMENT bridge message by decoding a base64 file from the payload and opening
 * it. Files that Excel does not own are saved and launched in another application. Excel files
 * open through the interop service, whose returned info goes back to the caller. When properties
 * arrive and the open is writable, the property service writes them only after the open succeeds,
 * so the steps must run in that order.
 */
using System;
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
    /// Handles the OPEN_DOCUMENT action: opens a base64-encoded workbook and
    /// optionally stamps GalriMex properties onto it.
    ///
    /// Files that are not native to Excel are saved and handed to their OS
    /// default application instead.
    /// </summary>
    public class OpenDocumentCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;
        private readonly CustomPropertyService _customPropertyService;
        private readonly LocalFileService _localFileService;

        public OpenDocumentCommandHandler(
            ExcelInteropService excelInteropService,
            CustomPropertyService customPropertyService,
            LocalFileService localFileService)
        {
            _excelInteropService = excelInteropService;
            _customPropertyService = customPropertyService;
            _localFileService = localFileService;
        }

        public string Action => "OPEN_DOCUMENT";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var base64 = message.Payload?["base64"]?.ToString();
            if (string.IsNullOrEmpty(base64))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", "Payload is missing \"base64\"."));
            }

            var fileName = message.Payload?["fileName"]?.ToString();
            var recordId = message.Payload?["recordId"]?.ToString();
            // A missing or null readOnly value falls back to false. For example, {"readOnly":
            // null} opens the workbook writable.
            var readOnly = message.Payload?["readOnly"]?.Value<bool?>() ?? false;

            byte[] bytes;
            try
            {
                // Invalid base64 becomes a failure response here, before anything is saved or
                // opened.
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", $"Payload \"base64\" is not valid base64: {ex.Message}"));
            }

            // Only a JSON object becomes a map. A missing key or any other JSON type leaves
            // properties null, and a null map skips stamping later on.
            var properties = (message.Payload?["properties"] as Newtonsoft.Json.Linq.JObject)?.ToObject<System.Collections.Generic.Dictionary<string, string>>();

            // Non-Excel documents open in their owning OS application instead.
            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.Excel, fileName))
            {
                // The handoff reports failure through Success, and its ErrorCode and ErrorMessage
                // are forwarded unchanged.
                var handoff = CrossAppOpenService.SaveAndLaunchExternally(_localFileService, bytes, fileName, recordId, properties);
                if (!handoff.Success)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, handoff.ErrorCode, handoff.ErrorMessage));
                }
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    handedOff = true,
                    path = handoff.Path,
                    extension = handoff.Extension
                }));
            }

            ActiveDocumentInfo info;
            try
            {
                info = _excelInteropService.OpenDocumentFromBytes(bytes, fileName, recordId, readOnly, properties);
            }
            catch (LocalCopyLockedException ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "DOCUMENT_LOCKED", ex.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "DOCUMENT_OPEN_FAILED", ex.Message));
            }

            // A read-only workbook is never stamped.
            if (properties != null && !readOnly)
            {
                try
                {
                    _customPropertyService.WriteProperties(properties);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("[GalriMex] OPEN_DOCUMENT: property stamp failed: " + ex);
                    // The workbook is already open with unstamped properties; the
                    // failure is reported rather than leaving a half-stamped workbook.
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "SAVE_FAILED", ex.Message));
                }
            }

            // The response carries the info captured at open time, not a re-read taken after
            // stamping.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
        }
    }
}
