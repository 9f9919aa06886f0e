using System;
using System.Collections.Generic;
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
    /// Inserts a .docx's content into the ACTIVE Word document
    /// (insert-into-current-document, not replace-from-file).
    /// </summary>
    /// <remarks>
    /// When no document is open, a new blank document is created first.  A file Word
    /// does not host natively is saved and launched externally instead.
    /// </remarks>
    public class InsertTemplateCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;
        private readonly CustomPropertyService _customPropertyService;
        private readonly ThisAddIn _addIn;
        private readonly LocalFileService _localFileService;

        public InsertTemplateCommandHandler(WordInteropService wordInteropService, CustomPropertyService customPropertyService, ThisAddIn addIn, LocalFileService localFileService)
        {
            _wordInteropService = wordInteropService;
            _customPropertyService = customPropertyService;
            _addIn = addIn;
            _localFileService = localFileService;
        }

        public string Action { get { return "INSERT_TEMPLATE"; } }

        /// <summary>
        /// Steps: validate and decode base64, send non-Word files outside Word, make sure a
        /// writable document is active, insert, then stamp properties.
        /// </summary>
        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var base64Token = message.Payload != null ? message.Payload["base64"] : null;
            if (base64Token == null || string.IsNullOrEmpty(base64Token.ToString()))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload is missing \"base64\"."));
            }

            var fileNameToken = message.Payload != null ? message.Payload["fileName"] : null;
            var fileName = fileNameToken == null ? null : fileNameToken.ToString();

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64Token.ToString());
            }
            catch (FormatException ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload \"base64\" is not valid base64: " + ex.Message));
            }

            var properties = (message.Payload != null ? message.Payload["properties"] as JObject : null)
                ?.ToObject<Dictionary<string, string>>();

            // Unlike OPEN_DOCUMENT, no record id is passed to the external save.
            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.Word, fileName))
            {
                var save = CrossAppOpenService.SaveAndLaunchExternally(_localFileService, bytes, fileName, null, properties);
                if (!save.Success)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, save.ErrorCode, save.ErrorMessage));
                }
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    launchedExternally = true,
                    localPath = save.Path,
                    extension = save.Extension
                }));
            }

            try
            {
                var currentDoc = _wordInteropService.GetActiveDocumentInfo();
                // With nothing open, a blank document is created under fileName with no record id.
                // The active document is then re-read to confirm it exists.
                if (currentDoc == null)
                {
                    _wordInteropService.CreateNewBlankDocument(null, fileName);
                    currentDoc = _wordInteropService.GetActiveDocumentInfo();
                    if (currentDoc == null)
                    {
                        return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                            "NO_ACTIVE_DOCUMENT", "Could not create a new Word document for this template."));
                    }
                }

                // Checked after any blank creation, so a just-created document passes through the
                // same check.
                if (currentDoc.IsReadOnly)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                        "DOCUMENT_READ_ONLY", "The active document is read-only."));
                }

                // The content goes into the active document rather than replacing it.
                _wordInteropService.InsertTemplateFromBytes(bytes, fileName);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from the lookup, the creation or the insert is
                // reported as NO_ACTIVE_DOCUMENT with that exception's message.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "NO_ACTIVE_DOCUMENT", ex.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", ex.Message));
            }

            // When properties were supplied, stamp them and refresh the ribbon's
            // record-id dependent buttons if the record id or profile schema is among them.
            string stampWarning = null;
            // Properties are stamped only after a successful insert, so a failed insert never
            // stamps.
            if (properties != null)
            {
                try
                {
                    _customPropertyService.WriteProperties(properties);
                }
                catch (Exception stampEx)
                {
                    // A failed stamp never fails the insert itself, but it is reported
                    // back to the caller as a warning.
                    stampWarning = stampEx.GetType().Name + ": " + stampEx.Message;
                    System.Diagnostics.Trace.WriteLine("[GalriMex] INSERT_TEMPLATE: property stamp failed: " + stampEx);
                }
                finally
                {
                    // This runs in finally so the ribbon refreshes even when the stamp threw. The
                    // trigger keys here are GalriMex_DocumentProfileSchema or GalriMex_RecordId.
                    // SET_DOCUMENT_PROPERTIES uses GalriMex_RecordId or CyreZo_ID instead.
                    if (properties.ContainsKey("GalriMex_DocumentProfileSchema")
                        || properties.ContainsKey("GalriMex_RecordId"))
                    {
                        _addIn.Ribbon?.InvalidateRecordIdDependentButtons();
                    }
                }
            }

            // Return fresh post-insert info for the active document.
            var afterInfo = _wordInteropService.GetActiveDocumentInfo();
            // The reply is still Ok when the stamp failed, and only the warning field signals it.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
            {
                name = afterInfo.Name,
                fullPath = afterInfo.FullPath,
                isSaved = afterInfo.IsSaved,
                isReadOnly = afterInfo.IsReadOnly,
                isModified = afterInfo.IsModified,
                format = afterInfo.Format,
                // Non-null only when properties were requested but the stamp failed.
                warning = stampWarning
            }));
        }
    }
}
