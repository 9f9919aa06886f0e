/*
 * Answers GET_ADDIN_INFO with one anonymous payload, serialized under the property names written
 * here. It holds the executing assembly's version, the environment and URLs from the add-in
 * configuration, and the available WebView2 runtime version.
 */
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Word.VSTO.Commands
{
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
            // The assembly version may be null, in which case addinVersion is sent as null and the
            // command still succeeds.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
            {
                addinVersion = version,
                environment = _configuration.Environment,
                webAppUrl = _configuration.WebAppUrl,
                apiBaseUrl = _configuration.ApiBaseUrl,
                webView2Version = GetWebView2VersionOrNull(),
            }));
        }

        private static string GetWebView2VersionOrNull()
        {
            try
            {
                // Any exception from the WebView2 lookup becomes null, so the rest of the info is
                // still returned.
                return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
