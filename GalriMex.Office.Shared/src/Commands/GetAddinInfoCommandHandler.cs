/*
 * Reports the add-in's assembly version and its loaded configuration values in reply to
 * GET_ADDIN_INFO, with no disk or network access.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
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
            var info = new
            {
                version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                environment = _configuration.Environment,
                apiBaseUrl = _configuration.ApiBaseUrl,
                webAppUrl = _configuration.WebAppUrl,
                approvedOrigins = _configuration.ApprovedOrigins,
                profilingEnforcementMode = _configuration.ProfilingEnforcementMode,
                useSharedWebView2Profile = _configuration.UseSharedWebView2Profile
            };

            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, info));
        }
    }
}
