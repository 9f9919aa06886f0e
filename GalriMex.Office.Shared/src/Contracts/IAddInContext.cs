using GalriMex.Office.Shared.Configuration;

namespace GalriMex.Office.Shared.Contracts
{
    public interface IAddInContext
    {
        AddInConfiguration Configuration { get; }
        bool IsLoggedIn { get; }

        /// <summary>
        /// True when the signed-in account's role list includes "Projects Manager".
        /// </summary>
        bool HasProjectsManagerRole { get; }

        /// <summary>
        /// hasProjectsManagerRole defaults to false, so a call that passes only the login state
        /// reports no Projects Manager role.
        /// </summary>
        void NotifyLoginState(bool isLoggedIn, bool hasProjectsManagerRole = false);
        string HostApplicationName { get; }
        string HostApplicationVersion { get; }
    }
}
