/*
 * Exercises the static auth-session store through its public save and load calls, starting from
 * the empty folders that SharedTestBase's constructor leaves. The logged-in flag, the session
 * snapshot and the roles list with its projects-manager flag are saved and read back. Logging out
 * clears the other two. When there is no roles file, the snapshot answers for the roles. Saved
 * state lapses past eight hours, judged by file write times, or for roles by the savedAt stored
 * inside.
 */
using System;
using System.Globalization;
using System.IO;
using GalriMex.Office.Shared.Auth;
using Xunit;

namespace GalriMex.Tests.Shared
{
    public class AuthSessionSharedServiceTests : SharedTestBase
    {
        [Fact]
        public void SessionSnapshot_SavedLoadedAndCleared()
        {
            AuthSessionSharedService.SaveSessionSnapshot("{\"base_url\":\"http://127.0.0.1:1\"}");
            AuthSessionSharedService.SaveSessionSnapshot("{}"); // ignored: keeps the earlier snapshot

            Assert.Equal("{\"base_url\":\"http://127.0.0.1:1\"}", AuthSessionSharedService.LoadSessionSnapshot());

            AuthSessionSharedService.ClearSessionSnapshot();

            Assert.Null(AuthSessionSharedService.LoadSessionSnapshot());
        }

        /// <summary>
        /// Each row is loggedIn, the stored flag, a comma-separated role list and the expected
        /// answer. The flag alone grants the role. A list entry also grants it after trimming and
        /// ignoring case, but only when the whole name matches.
        /// </summary>
        [Theory]
        [InlineData(true, true, "", true)]
        [InlineData(true, false, " projects manager ,Auditor", true)] // the list alone grants it
        [InlineData(true, false, "Projects Manager Lead", false)]      // the whole name must match
        [InlineData(false, true, "Projects Manager", false)]           // logged out: nothing kept
        public void Roles_DecideProjectsManagerFlag(bool loggedIn, bool flag, string roles, bool expected)
        {
            // Split keeps the spaces around each name, so the trimming seen in the second row is
            // done by SaveRoles.
            AuthSessionSharedService.SaveRoles(loggedIn, flag, roles.Split(','));

            Assert.Equal(expected, AuthSessionSharedService.LoadHasProjectsManagerRole());
        }

        /// <summary>
        /// No roles file is written here, so the snapshot decides. A has_projects_manager_role of
        /// "1" grants the role, and so does a user_roles value that is a JSON array encoded as a
        /// string. A "0" together with a list without the role gives false.
        /// </summary>
        [Theory]
        [InlineData("{\"has_projects_manager_role\":\"1\"}", true)]
        [InlineData("{\"user_roles\":\"[\\\"Auditor\\\",\\\"Projects Manager\\\"]\"}", true)]
        [InlineData("{\"has_projects_manager_role\":\"0\",\"user_roles\":\"[\\\"Auditor\\\"]\"}", false)]
        public void ProjectsManagerFlag_FallsBackToSnapshotWithoutRolesFile(string snapshot, bool expected)
        {
            AuthSessionSharedService.SaveSessionSnapshot(snapshot);

            Assert.Equal(expected, AuthSessionSharedService.LoadHasProjectsManagerRole());
        }

        [Fact]
        public void LoginFlag_LogoutClearsSnapshotAndRoles()
        {
            AuthSessionSharedService.SaveIsLoggedIn(true);
            // A null list with the flag set still grants the role, so the false result later can
            // only come from logging out.
            AuthSessionSharedService.SaveRoles(true, true, null);
            AuthSessionSharedService.SaveSessionSnapshot("{\"has_projects_manager_role\":\"1\"}");
            Assert.True(AuthSessionSharedService.LoadIsLoggedIn());

            // Saving false also wipes the snapshot and the roles, which the three asserts below
            // check.
            AuthSessionSharedService.SaveIsLoggedIn(false);

            Assert.False(AuthSessionSharedService.LoadIsLoggedIn());
            Assert.Null(AuthSessionSharedService.LoadSessionSnapshot());
            Assert.False(AuthSessionSharedService.LoadHasProjectsManagerRole());
        }

        [Theory]
        [InlineData(7, true)]
        [InlineData(9, false)]
        public void SavedState_ExpiresAfterEightHours(int ageHours, bool valid)
        {
            AuthSessionSharedService.SaveIsLoggedIn(true);
            AuthSessionSharedService.SaveSessionSnapshot("{\"user\":\"u\"}");
            // At 7 hours old every load still succeeds; at 9 hours each one reports nothing.
            var savedAt = DateTime.UtcNow.AddHours(-ageHours);
            File.SetLastWriteTimeUtc(Path.Combine(AppData, "auth-session.state"), savedAt);
            File.SetLastWriteTimeUtc(Path.Combine(AppData, "session-snapshot.json"), savedAt);
            // The roles file's own savedAt counts, not its (fresh) write time.
            File.WriteAllText(Path.Combine(AppData, "user-roles.json"),
                "{\"hasProjectsManagerRole\":true,\"roles\":[],\"savedAt\":\"" + savedAt.ToString("o") + "\"}");

            Assert.Equal(valid, AuthSessionSharedService.LoadIsLoggedIn());
            Assert.Equal(valid, AuthSessionSharedService.LoadSessionSnapshot() != null);
            var culture = CultureInfo.CurrentCulture;
            // savedAt was written in the round-trip "o" format, so reading it under a day-first
            // culture checks that parsing does not follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB"); // day before month
            // finally restores the culture even when the assert fails, so later tests run under
            // the usual one.
            try { Assert.Equal(valid, AuthSessionSharedService.LoadHasProjectsManagerRole()); }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }
}
