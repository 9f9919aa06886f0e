/*
 * Reports add-in and runtime details to the bridge client: the executing assembly's version, the
 * environment and URLs from AddInConfiguration, and the installed WebView2 runtime version. The
 * whole reply is built synchronously and returned as a completed task.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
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
            string addinVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            string webView2Version = GetWebView2VersionOrNull();

            var data = new
            {
                addinVersion,
                environment = _configuration.Environment,
                webAppUrl = _configuration.WebAppUrl,
                apiBaseUrl = _configuration.ApiBaseUrl,
                webView2Version
            };

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, data));
        }

        private static string GetWebView2VersionOrNull()
        {
            try
            {
                // Passing null for both arguments queries the default runtime location. Any
                // failure, such as no runtime being installed, becomes null, so the info request
                // still succeeds with an empty webView2Version.
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
