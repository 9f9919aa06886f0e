/*
 * Tests that drive the Word add-in through a host session opened with the pane already shown. Page
 * messages go in through Ask, which returns the reply, or Send, which returns everything the host
 * printed. The pane's layout is read back from the `state` lines. The tests cover add-in info,
 * login state, routes and pane widths, log export and the ribbon buttons. Login state is checked
 * in two places, on ThisAddIn and in AuthSessionSharedService. Each session is disposed at the end
 * of its using block, and the log test depends on that shutdown.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Logging;
using GalriMex.Word.VSTO;
using Xunit;

namespace GalriMex.Tests.Word
{
    /// <summary>The pane's own jobs: info, login state, routes and widths, logs, and the ribbon.</summary>
    public class WordPaneTests : WordTestBase
    {
        [Fact]
        public void AddInInfoAndWordVersion_AndActionsMatchIgnoringCaseOrAreUnknown()
        {
            using (var word = StartWithPane())
            {
                // Only the end of webAppUrl is pinned down, so the test does not depend on the
                // host part of the page address.
                var info = Ok(Ask(word, "GET_ADDIN_INFO"));
                Assert.Equal("1.0.0.0", (string)info["addinVersion"]);
                Assert.Equal("Production", (string)info["environment"]);
                Assert.EndsWith("/vsto-taskpane.html", (string)info["webAppUrl"]);
                Assert.Equal("16.0", (string)Ok(Ask(word, "GET_WORD_VERSION"))["version"]);

                // The lowercase "ping" is still answered, so action names match regardless of
                // case. An unknown action fails with UNKNOWN_COMMAND, and its name is echoed in
                // the message.
                Assert.True((bool)Ok(Ask(word, "ping"))["pong"]);
                Fails(Ask(word, "PRINT_DOCUMENT"), "UNKNOWN_COMMAND", "Unrecognized command: PRINT_DOCUMENT");
            }
        }

        [Fact]
        public void LoginState_IsKeptForTheAddInAndTheSaveCheck_AndLogoutClearsIt()
        {
            using (var word = StartWithPane())
            {
                // The roles list includes "Projects Manager", so the reply reports
                // hasProjectsManagerRole. The session snapshot is passed as a JSON string.
                var reply = Ok(Ask(word, "NOTIFY_LOGIN_STATE", new { isLoggedIn = true, roles = new[] { "Staff", "Projects Manager" }, sessionSnapshot = "{\"user\":\"ana\"}" }));

                Assert.True((bool)reply["hasProjectsManagerRole"]);
                var addIn = (ThisAddIn)word.App.AddIn;
                Assert.True(addIn.IsLoggedIn && addIn.HasLiveExplicitLogin && addIn.HasProjectsManagerRole);
                // The same state is read back from the shared auth store as well as from the
                // add-in object.
                Assert.True(AuthSessionSharedService.LoadIsLoggedIn() && AuthSessionSharedService.LoadHasProjectsManagerRole());
                Assert.Contains("ana", AuthSessionSharedService.LoadSessionSnapshot());
                // While logged in, an opened route's URL gets "&nativeSessionActive=1" appended.
                Assert.Contains(Navigations(Send(word, "OPEN_TASK_PANE_ROUTE", new { route = "?route=archive" })), u => u.EndsWith("&nativeSessionActive=1"));

                // A logout payload carrying only isLoggedIn=false is enough to clear the flag, the
                // role and the snapshot from the store.
                Ok(Ask(word, "NOTIFY_LOGIN_STATE", new { isLoggedIn = false }));
                Assert.False(addIn.IsLoggedIn || AuthSessionSharedService.LoadIsLoggedIn() || AuthSessionSharedService.LoadHasProjectsManagerRole());
                Assert.Null(AuthSessionSharedService.LoadSessionSnapshot());
            }
        }

        [Fact]
        public void Routes_DocumentsOpenWide_WidthSwitchesBack_AndClosingHidesBoth()
        {
            using (var word = StartWithPane())
            {
                // The local-documents route opens in the wide pane, and the docked pane stays
                // hidden.
                Ok(Ask(word, "OPEN_TASK_PANE_ROUTE", new { route = "?route=local-documents" }));
                var state = word.Command("state");
                Assert.Contains(state, l => l.StartsWith("wide CyreZo | visible=True") && l.Contains("route=local-documents"));
                Assert.Contains(state, l => l.StartsWith("pane CyreZo | visible=False"));

                // With wide=false, the same route moves into the docked pane at width 475, and the
                // wide pane is hidden.
                Ok(Ask(word, "SET_TASK_PANE_WIDTH", new { wide = false }));
                state = word.Command("state");
                Assert.Contains(state, l => l.StartsWith("pane CyreZo | visible=True | width=475") && l.Contains("route=local-documents"));
                Assert.Contains(state, l => l.StartsWith("wide CyreZo | visible=False"));

                // Signed out, a route that needs a login stays in the docked pane.
                Ok(Ask(word, "OPEN_TASK_PANE_ROUTE", new { route = "?route=templates" }));
                Assert.Contains(word.Command("state"), l => l.StartsWith("pane CyreZo | visible=True") && l.Contains("route=templates"));

                // After CLOSE_TASK_PANE, no pane line reports visible=True.
                Ok(Ask(word, "CLOSE_TASK_PANE"));
                Assert.DoesNotContain(word.Command("state"), l => l.Contains("visible=True"));
            }
        }

        [Fact]
        public void ExportLogs_TailsWhatTheAddInTraced_UntilShutdown()
        {
            // The log folder is made before Word starts, so the exported tail can hold lines
            // traced during start-up, such as the first navigation.
            Directory.CreateDirectory(FileLogger.LogDir);
            using (var word = StartWithPane())
            {
                var reply = Ok(Ask(word, "EXPORT_LOGS", new { openFolder = false }));

                Assert.Equal(FileLogger.LogPath, (string)reply["logPath"]);
                Assert.Contains("[INFO] [CyreZo] [GalriMex] Navigation completed for", (string)reply["tail"]);
            }
            // This line is traced after the session is disposed and must not reach the log file.
            // That shows tracing to the file stops at shutdown.
            Trace.WriteLine("after shutdown");
            Assert.DoesNotContain("after shutdown", File.ReadAllText(FileLogger.LogPath));
        }

        [Fact]
        public void Ribbon_ReloadsThePane_AndSignOutTellsEveryPageAndHidesIt()
        {
            using (var word = StartWithPane())
            {
                Ok(Ask(word, "NOTIFY_LOGIN_STATE", new { isLoggedIn = true }));
                // Takes the docked pane's URL from its state line. For example, "pane CyreZo |
                // visible=True | width=475 | url=X" splits on '|' into four parts. Part 3 is "
                // url=X", which trims to "url=X", and Substring(4) drops "url=" to leave X.
                var url = word.Command("state").Single(l => l.StartsWith("pane ")).Split('|')[3].Trim().Substring(4);

                // The refresh button navigates exactly once, to the URL the pane already showed.
                Assert.Equal(new[] { url }, Navigations(word.Command("ribbon OnRefreshPanelClick")));

                // Sign-out posts LOGOUT_REQUESTED with null data to the page, hides the pane, and
                // clears login in both the add-in and the store.
                var lines = word.Command("ribbon OnSignOutClick");
                Assert.Contains("page< {\"event\":\"LOGOUT_REQUESTED\",\"data\":null}", lines);
                Assert.Contains(word.Command("state"), l => l.StartsWith("pane CyreZo | visible=False"));
                Assert.False(((ThisAddIn)word.App.AddIn).IsLoggedIn || AuthSessionSharedService.LoadIsLoggedIn());
            }
        }
    }
}
