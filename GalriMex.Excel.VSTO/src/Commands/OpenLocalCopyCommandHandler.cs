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
    /// Handles the OPEN_LOCAL_COPY action: opens an already-acquired local-repository
    /// copy by explicit path.
    ///
    /// A file that is not native to Excel opens in its owning OS application.
    /// </summary>
    public class OpenLocalCopyCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;

        public OpenLocalCopyCommandHandler(ExcelInteropService excelInteropService)
        {
            _excelInteropService = excelInteropService;
        }

        public string Action => "OPEN_LOCAL_COPY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var path = message.Payload?["path"]?.ToString();
            if (string.IsNullOrEmpty(path))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", "Payload is missing \"path\"."));
            }

            var readOnly = message.Payload?["readOnly"]?.Value<bool?>() ?? false;
            var properties = (message.Payload?["properties"] as Newtonsoft.Json.Linq.JObject)?.ToObject<System.Collections.Generic.Dictionary<string, string>>();

            // Write the supplied properties into the file's custom-properties part
            // before it is opened, whichever application opens it.
            OoxmlCustomPropertyWriter.TryWriteProperties(path, properties);

            // Non-Excel documents open in their owning OS application instead.
            if (!CrossAppOpenService.IsNativeToHost(CrossAppOpenService.HostApp.Excel, path))
            {
                var launch = CrossAppOpenService.LaunchExistingPathExternally(path);
                if (!launch.Success)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, launch.ErrorCode, launch.ErrorMessage));
                }
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    handedOff = true,
                    path = launch.Path,
                    extension = launch.Extension
                }));
            }

            try
            {
                var info = _excelInteropService.OpenLocalCopy(path, readOnly);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "DOCUMENT_OPEN_FAILED", ex.Message));
            }
        }
    }
}
