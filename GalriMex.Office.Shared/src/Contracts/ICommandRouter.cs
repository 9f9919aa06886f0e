using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Contracts
{
    /// <summary>
    /// An add-in's CommandRouter as the shared WebView2HostControl uses it: each bridge message
    /// from the page goes to RouteAsync, and the response goes back to the page.
    /// </summary>
    public interface ICommandRouter
    {
        Task<BridgeResponse> RouteAsync(BridgeMessage message, CancellationToken cancellationToken);
    }
}
