using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    /// <summary>
    /// Native host version reply. The command name is supplied by the caller
    /// so the same handler can answer under different actions.
    /// </summary>
    public class GetHostVersionCommandHandler : ICommandHandler
    {
        private readonly IAddInContext _context;
        private readonly string _action;

        /// <summary>
        /// The default answers GET_WORD_VERSION. Each additional action name needs its own
        /// registered instance.
        /// </summary>
        public GetHostVersionCommandHandler(IAddInContext context, string action = "GET_WORD_VERSION")
        {
            _context = context;
            _action = action;
        }

        public string Action => _action;

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Without a context the reply still succeeds, reporting "Unknown" and "Office".
            var version = _context?.HostApplicationVersion ?? "Unknown";
            var appName = _context?.HostApplicationName ?? "Office";

            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
            {
                version,
                appName
            }));
        }
    }
}
