using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalriMex.Office.Shared.Auth
{
    /// <summary>
    /// Single-source auth/session logic shared by CyreZo and WhatsProjects.
    ///
    /// Both plugins persist to the same local application data directory using the same
    /// file format and enforce the same staleness policy, so an action in one plugin
    /// is reflected in the other.
    ///
    /// Staleness is evaluated via DateTime.TryParse on the stored timestamp, falling
    /// back to File.GetLastWriteTimeUtc of the persisted file.
    /// </summary>
    public static class AuthSessionSharedService
    {
        /// <summary>
        /// All four state files sit in one GalriMex folder under the per-user local application
        /// data folder, which is how both add-ins share state. The path is rebuilt on every access.
        /// </summary>
        private static string StateFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalriMex", "auth-session.state");

        private static string SnapshotFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalriMex", "session-snapshot.json");

        private static string RolesFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalriMex", "user-roles.json");

        private static string ReachabilityFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalriMex", "server-reachability.state");

        // ---------------------------------------------------------------------
        // Login state
        // ---------------------------------------------------------------------

        /// <summary>
        /// Returns the persisted login state. A stale "logged-in" state (older than
        /// <see cref="SessionCacheMaxAge"/>) is treated as logged out.
        ///
        /// Staleness uses the file's last-modified time.
        /// </summary>
        public static bool LoadIsLoggedIn()
        {
            try
            {
                var path = StateFilePath;
                if (!File.Exists(path)) return false;
                // Only the text "logged-in" counts as logged in, ignoring case and surrounding
                // whitespace. "logged-out", an empty file or anything else reads as logged out.
                if (!string.Equals(File.ReadAllText(path).Trim(), "logged-in",
                        StringComparison.OrdinalIgnoreCase))
                    return false;

                // Staleness keyed to the file's last-modified time.
                if (IsPersistedStateExpired(null, path))
                {
                    Trace.WriteLine("[GalriMex Shared Auth] Persisted login state is older than " +
                        SessionCacheMaxAge + " — treating as logged out until the next login.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any read failure, such as a locked or unreadable file, is reported as logged
                // out.
                Trace.WriteLine("[GalriMex Shared Auth] Failed to read persisted login state: " + ex);
                return false;
            }
        }

        public static void SaveIsLoggedIn(bool isLoggedIn)
        {
            try
            {
                var path = StateFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The flag is written before the follow-up steps. If this write throws, the
                // snapshot, roles and reachability stay as they were.
                File.WriteAllText(path, isLoggedIn ? "logged-in" : "logged-out");

                if (!isLoggedIn)
                {
                    // Logging out removes the snapshot and the roles, so neither add-in can read
                    // role data left from the old session. ClearRoles deletes the snapshot again,
                    // which does nothing once the file is gone.
                    ClearSessionSnapshot();
                    ClearRoles();
                }
                else
                {
                    // A fresh login resets the marker to "reachable", which ends the 15-minute
                    // unreachable window at once.
                    SaveServerUnreachable(false);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex Shared Auth] Failed to persist login state: " + ex);
            }
        }

        public static void SaveServerUnreachable(bool unreachable)
        {
            try
            {
                var path = ReachabilityFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // Format: "unreachable|2026-05-23T03:59:34.147Z"
                var content = unreachable ? "unreachable|" + DateTime.UtcNow.ToString("o") : "reachable";
                // The "o" timestamp is UTC and round-trips through the RoundtripKind parse in
                // IsOfflineOrServerUnreachable.
                File.WriteAllText(path, content);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex Shared Auth] Failed to persist server reachability: " + ex);
            }
        }

        public static bool IsOfflineOrServerUnreachable()
        {
            try
            {
                // With no network interface available the result is true, and the file is not
                // read.
                if (!NetworkInterface.GetIsNetworkAvailable()) return true;

                var path = ReachabilityFilePath;
                if (File.Exists(path))
                {
                    var content = File.ReadAllText(path).Trim();
                    if (content.StartsWith("unreachable", StringComparison.OrdinalIgnoreCase))
                    {
                        // "unreachable" with no "|timestamp" part, or with a timestamp that won't
                        // parse, reads as reachable.
                        var parts = content.Split('|');
                        DateTime savedAt;
                        if (parts.Length > 1 && DateTime.TryParse(parts[1], null,
                                System.Globalization.DateTimeStyles.RoundtripKind, out savedAt))
                        {
                            // The marker holds for 15 minutes. If it was saved at 10:00Z, this
                            // reports unreachable until just before 10:15Z and false after that,
                            // even if the file is never rewritten.
                            if (DateTime.UtcNow - savedAt < TimeSpan.FromMinutes(15))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex Shared Auth] Failed to check reachability state: " + ex);
            }
            // Read errors fall through to false, which means reachable.
            return false;
        }


        // ---------------------------------------------------------------------
        // Role flag
        // ---------------------------------------------------------------------

        /// <summary>
        /// Persists the Projects Manager role flag and the full role list.
        /// Best-effort only — failures never block login.
        /// </summary>
        public static void SaveRoles(bool isLoggedIn, bool hasProjectsManagerRole,
            IEnumerable<string> roles)
        {
            try
            {
                // A logged-out call deletes the roles and the snapshot and writes nothing.
                if (!isLoggedIn)
                {
                    ClearRoles();
                    return;
                }

                var path = RolesFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // Null roles are stored as an empty array, so the file always holds a "roles"
                // list.
                var list = roles != null ? roles.ToList() : new List<string>();
                // savedAt is stored as a UTC "o" string. IsPersistedStateExpired uses it in
                // preference to the file's write time.
                var state = new
                {
                    hasProjectsManagerRole,
                    roles = list,
                    savedAt = DateTime.UtcNow.ToString("o")
                };
                File.WriteAllText(path, JsonConvert.SerializeObject(state));
                // A successful roles save also marks the server reachable.
                SaveServerUnreachable(false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex Shared Auth] Failed to save user roles: " + ex);
            }
        }

        /// <summary>
        /// Reads back the Projects Manager boolean.
        /// Checks the dedicated roles state file first, then falls back to the
        /// session snapshot.
        /// </summary>
        public static bool LoadHasProjectsManagerRole()
        {
            try
            {
                var rolesPath = RolesFilePath;
                if (File.Exists(rolesPath))
                {
                    var content = File.ReadAllText(rolesPath);
                    // A roles file with content decides the answer on its own, and the snapshot is
                    // never consulted, even when this file yields false. A blank file falls
                    // through to the snapshot.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        // Malformed JSON throws here and ends as false in the catch. savedAt stays
                        // the stored "o" text, so no culture reads its day and month.
                        var data = JsonConvert.DeserializeObject<JObject>(content, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

                        if (IsPersistedStateExpired(data.Value<string>("savedAt"), rolesPath))
                        {
                            Trace.WriteLine("[GalriMex Shared Auth] Cached Projects Manager role " +
                                "snapshot is older than " + SessionCacheMaxAge +
                                " — treating as unknown/expired until the next login.");
                            return false; // fail closed — default user view
                        }

                        // camelCase and PascalCase keys are both accepted. The flag may be a JSON
                        // boolean or a string that bool.TryParse accepts, such as "True".
                        var hpm = data["hasProjectsManagerRole"] ?? data["HasProjectsManagerRole"];
                        if (hpm != null)
                        {
                            if (hpm.Type == JTokenType.Boolean)
                            {
                                if ((bool)hpm) return true;
                            }
                            else if (bool.TryParse(hpm.ToString(), out var hpmBool) && hpmBool)
                            {
                                return true;
                            }
                        }

                        // A false or missing flag can still be overridden by a "Projects Manager"
                        // entry in the roles list.
                        var roles = (data["roles"] ?? data["Roles"]) as JArray;
                        if (roles != null && roles.Any(r => IsProjectsManagerRoleName(r?.ToString())))
                        {
                            return true;
                        }

                        return false;
                    }
                }

                // Fall back to the session snapshot.
                var snapshot = LoadSessionSnapshot();
                // LoadSessionSnapshot already returns null for an expired snapshot, so no separate
                // age check is needed here.
                if (!string.IsNullOrEmpty(snapshot))
                {
                    var data = JObject.Parse(snapshot);

                    // The snapshot keeps the flag as "1" or "true" in any case. It keeps the roles
                    // as a JSON array encoded inside a string, which is why that value is parsed a
                    // second time.
                    var hpmRaw = data.Value<string>("has_projects_manager_role");
                    if (hpmRaw == "1" || string.Equals(hpmRaw, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    var rolesRaw = data.Value<string>("user_roles");
                    if (!string.IsNullOrEmpty(rolesRaw))
                    {
                        var rolesArr = JArray.Parse(rolesRaw);
                        if (rolesArr.Any(r => IsProjectsManagerRoleName(r?.ToString())))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex Shared Auth] Failed to load Projects Manager role flag: " + ex);
                // Every failure fails closed to false.
                return false;
            }
        }

        /// <summary>
        /// Staleness predicate for all persisted auth/role/snapshot files.
        ///
        /// Uses DateTime.TryParse on the inner ISO timestamp when available, falling
        /// back to the file's last-modified time.
        /// </summary>
        /// <param name="savedAtIso">ISO-8601 savedAt value from the file, or null.</param>
        /// <param name="path">File path, used for the last-write-time fallback.</param>
        private static bool IsPersistedStateExpired(string savedAtIso, string path)
        {
            DateTime savedAt;
            // A missing or unparsable savedAt falls back to the file's last write time. For a file
            // that doesn't exist that time is 1601-01-01 UTC, which always counts as expired.
            if (string.IsNullOrEmpty(savedAtIso) ||
                !DateTime.TryParse(savedAtIso, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out savedAt))
            {
                savedAt = File.GetLastWriteTimeUtc(path);
            }
            // The comparison is strictly greater, so state saved at 01:00Z is still valid at
            // exactly 09:00Z and expired just after. savedAt must be UTC, because it is subtracted
            // from UtcNow with no conversion.
            return DateTime.UtcNow - savedAt > SessionCacheMaxAge;
        }

        public static bool IsProjectsManagerRoleName(string roleName)
        {
            if (string.IsNullOrWhiteSpace(roleName)) return false;
            // The whole trimmed name must match, ignoring case. " projects manager " matches, but
            // "Projects Manager Lead" does not.
            return string.Equals(roleName.Trim(), "Projects Manager", StringComparison.OrdinalIgnoreCase);
        }

        public static void ClearRoles()
        {
            try
            {
                var path = RolesFilePath;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // The snapshot is deleted together with the roles because it has its own role
                // fields, and LoadHasProjectsManagerRole falls back to them when the roles file is
                // gone.
                ClearSessionSnapshot();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex Shared Auth] Failed to clear roles: " + ex);
            }
        }

        // ---------------------------------------------------------------------
        // Session snapshot (cross-plugin, cross-host project list cache)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Session safety ceiling applied to all persisted auth/role/snapshot state:
        /// the logged-in/out flag, the role flag, and the cached session snapshot.
        /// Expired state fails closed to the default user view.
        /// </summary>
        static readonly TimeSpan SessionCacheMaxAge = TimeSpan.FromHours(8);

        public static void SaveSessionSnapshot(string json)
        {
            try
            {
                // Empty or "{}" input is ignored and leaves any earlier snapshot in place rather
                // than clearing it.
                if (string.IsNullOrEmpty(json) || json == "{}") return;
                var path = SnapshotFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[GalriMex Shared Auth] Failed to save session snapshot: " + ex);
            }
        }

        /// <summary>
        /// Returns null when there is no usable snapshot. If the persisted snapshot's
        /// file is older than <see cref="SessionCacheMaxAge"/>, the snapshot is treated
        /// as absent (fail closed → default user view).
        ///
        /// Staleness is keyed to the file's last-modified time.
        /// </summary>
        public static string LoadSessionSnapshot()
        {
            try
            {
                var path = SnapshotFilePath;
                if (!File.Exists(path)) return null;

                // The snapshot text holds no timestamp, so its age comes from the file's last
                // write time, and each save restarts the eight hours.
                if (IsPersistedStateExpired(null, path))
                {
                    Trace.WriteLine("[GalriMex Shared Auth] Cached session snapshot is older " +
                        "than " + SessionCacheMaxAge +
                        " — treating as absent until the next login.");
                    return null; // fail closed — default user view, no silent offline fallback
                }

                var content = File.ReadAllText(path);
                // Blank or "{}" content is reported as null, the same as a missing file.
                return !string.IsNullOrWhiteSpace(content) && content != "{}"
                    ? content
                    : null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[GalriMex Shared Auth] Failed to load session snapshot: " + ex);
                return null;
            }
        }

        public static void ClearSessionSnapshot()
        {
            try
            {
                var path = SnapshotFilePath;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[GalriMex Shared Auth] Failed to clear session snapshot: " + ex);
            }
        }
    }
}
