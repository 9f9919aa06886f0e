/*
 * Handles OPEN_LOCAL_COPY for a file path taken from the payload. It first writes any supplied
 * custom properties into the file. Files that aren't native to Word go to an external launcher;
 * the rest are opened in Word through the interop service, whose result becomes the response data.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    public class OpenLocalCopyCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;

        public OpenLocalCopyCommandHandler(WordInteropService wordInteropService)
        {
            _wordInteropService = wordInteropService;
        }

        public string Action => "OPEN_LOCAL_COPY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var path = message.Payload?["path"]?.ToString();
            if (string.IsNullOrEmpty(path))
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "UNEXPECTED_ERROR",
                    "Payload is missing \"path\".",
                    null));
            }

            // An absent or null readOnly means the file opens for editing.
            var readOnly = message.Payload?["readOnly"]?.Value<bool?>() ?? false;
            // Only a JSON object under properties becomes a dictionary; anything else leaves
            // properties null.
            var properties = (message.Payload?["properties"] as Newtonsoft.Json.Linq.JObject)
                ?.ToObject<System.Collections.Generic.Dictionary<string, string>>();
            // This runs before either branch, so external files get the properties too. Its result
            // isn't checked, so the open goes ahead whatever it returns.
            OoxmlCustomPropertyWriter.TryWriteProperties(path!, properties);

            // Files that aren't native to Word are launched outside Word. On failure, the
            // launcher's own error code and message are passed through.
            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.Word, path!))
            {
                var external = CrossAppOpenService.LaunchExistingPathExternally(path!);
                return Task.FromResult(external.Success
                    ? BridgeResponse.Ok(message.Id, Action, new { opened = true, path = external.Path, extension = external.Extension })
                    : BridgeResponse.Fail(message.Id, Action, external.ErrorCode, external.ErrorMessage, null));
            }

            try
            {
                // Any exception while opening in Word is reported as DOCUMENT_OPEN_FAILED with its
                // message.
                var info = _wordInteropService.OpenLocalCopy(path!, readOnly);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "DOCUMENT_OPEN_FAILED",
                    ex.Message,
                    null));
            }
        }
    }
}
