/*
 * Handles OPEN_DOCUMENT. It validates and decodes the base64 payload, reads the optional fileName,
 * recordId, readOnly and properties, and then takes one of two paths. When CrossAppOpenService
 * says Word is not the native host for the file name, the bytes are saved and launched through
 * CrossAppOpenService with LocalFileService. Otherwise WordInteropService opens the bytes and
 * returns an ActiveDocumentInfo. After a Word open, properties are stamped through
 * CustomPropertyService unless the document was opened read-only. Validation and open failures
 * become Fail responses with error codes, while a stamp failure only reaches the trace log.
 */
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
    /// Opens a downloaded document in Word, or saves and launches it externally when
    /// Word is not its native host, then stamps the supplied custom properties.
    /// </summary>
    public class OpenDocumentCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;
        private readonly CustomPropertyService _customPropertyService;
        private readonly LocalFileService _localFileService;

        public OpenDocumentCommandHandler(
            WordInteropService wordInteropService,
            CustomPropertyService customPropertyService,
            LocalFileService localFileService)
        {
            _wordInteropService = wordInteropService;
            _customPropertyService = customPropertyService;
            _localFileService = localFileService;
        }

        public string Action { get { return "OPEN_DOCUMENT"; } }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var base64Token = message.Payload != null ? message.Payload["base64"] : null;
            // An empty base64 string is rejected together with a missing one, before any decoding
            // is attempted.
            if (base64Token == null || string.IsNullOrEmpty(base64Token.ToString()))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload is missing \"base64\"."));
            }

            var fileNameToken = message.Payload != null ? message.Payload["fileName"] : null;
            var fileName = fileNameToken == null ? null : fileNameToken.ToString();

            var recordIdToken = message.Payload != null ? message.Payload["recordId"] : null;
            var recordId = recordIdToken == null ? null : recordIdToken.ToString();

            // readOnly defaults to false when the payload, the key or the value is absent. A JSON
            // null becomes a null bool?, which GetValueOrDefault turns into false.
            bool readOnly = message.Payload != null && message.Payload["readOnly"] != null && message.Payload["readOnly"].Value<bool?>().GetValueOrDefault();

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

            // A file Word does not host natively is saved to the local repository and
            // launched with its associated application instead.
            var properties = (message.Payload != null ? message.Payload["properties"] as JObject : null)
                ?.ToObject<Dictionary<string, string>>();

            // The external path returns before any Word interop runs. readOnly is not applied
            // there, and properties go to SaveAndLaunchExternally instead of
            // CustomPropertyService.
            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.Word, fileName))
            {
                var save = CrossAppOpenService.SaveAndLaunchExternally(_localFileService, bytes, fileName, recordId, properties);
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

            ActiveDocumentInfo info;
            try
            {
                // properties are passed into OpenDocumentFromBytes and are also written separately
                // by WriteProperties below.
                info = _wordInteropService.OpenDocumentFromBytes(bytes, fileName, recordId, readOnly, properties);
            }
            catch (LocalCopyLockedException lockEx)
            {
                // A locked local copy gets its own DOCUMENT_LOCKED code. Every other open failure
                // falls through to DOCUMENT_OPEN_FAILED and carries only the exception message.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "DOCUMENT_LOCKED", lockEx.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "DOCUMENT_OPEN_FAILED", ex.Message));
            }

            // A failure here is logged but swallowed: the document is already open.
            if (properties != null && !readOnly)
            {
                try
                {
                    _customPropertyService.WriteProperties(properties);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("[GalriMex] OPEN_DOCUMENT: property stamp failed: " + ex);
                }
            }

            // The response body is the ActiveDocumentInfo returned by the open call, captured
            // before the stamp ran.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
        }
    }
}
