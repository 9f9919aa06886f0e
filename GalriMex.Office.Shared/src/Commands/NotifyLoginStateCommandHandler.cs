/*
 * Takes login state pushed over the bridge, works out the projects-manager flag, persists state
 * through AuthSessionSharedService and tells the add-in context. The stored session snapshot,
 * roles and flags are shared state that other code reads back from AuthSessionSharedService.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class NotifyLoginStateCommandHandler : ICommandHandler
    {
        private readonly IAddInContext _context;

        public NotifyLoginStateCommandHandler(IAddInContext context)
        {
            _context = context;
        }

        public string Action
        {
            get { return "NOTIFY_LOGIN_STATE"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing message or payload, or a null flag, means logged out, with no
            // projects-manager role.
            var isLoggedIn = message?.Payload?.Value<bool?>("isLoggedIn") ?? false;
            var hasProjectsManagerRole = message?.Payload?.Value<bool?>("hasProjectsManagerRole") ?? false;
            var roles = new System.Collections.Generic.List<string>();
            // Roles are read only when "roles" is a JSON array, and any other shape leaves the
            // list empty. Null and empty entries are dropped.
            var parsedRoles = message?.Payload?["roles"] as JArray;
            if (parsedRoles != null)
            {
                roles.AddRange(parsedRoles
                    .Select(r => r == null ? null : r.ToString())
                    .Where(s => !string.IsNullOrEmpty(s)));

                // The role list can only raise the flag. An explicit true is never lowered, and
                // false becomes true when any role name passes IsProjectsManagerRoleName.
                if (!hasProjectsManagerRole)
                {
                    var rolesIncludeProjectsManager = roles.Any(r => AuthSessionSharedService.IsProjectsManagerRoleName(r));
                    if (rolesIncludeProjectsManager)
                    {
                        hasProjectsManagerRole = true;
                    }
                }
            }

            var sessionSnapshot = message?.Payload?.Value<string>("sessionSnapshot");
            // The snapshot is saved only when it is non-empty.
            if (!string.IsNullOrEmpty(sessionSnapshot))
            {
                AuthSessionSharedService.SaveSessionSnapshot(sessionSnapshot);
            }

            // Roles are saved on every call, even when the list is empty or the user is logged
            // out.
            AuthSessionSharedService.SaveRoles(isLoggedIn, hasProjectsManagerRole, roles);

            // The context is optional, but the response still echoes the final flags, including a
            // flag raised by the role list.
            _context?.NotifyLoginState(isLoggedIn, hasProjectsManagerRole);

            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
            {
                received = true,
                isLoggedIn = isLoggedIn,
                hasProjectsManagerRole = hasProjectsManagerRole
            }));
        }
    }
}
