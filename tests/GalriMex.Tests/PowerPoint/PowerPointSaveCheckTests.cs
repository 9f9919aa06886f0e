/*
 * Drives a PowerPoint host session through the save check. A deck without a GalriMex_RecordId
 * property is cancelled on save while the page reports a logged-in user, and it saves once the
 * page stamps that property. It also saves when the server is reported unreachable, when the user
 * has the projects-manager role, or when the add-in saves the deck itself. Each test opens the
 * pane from the ribbon before sending page messages.
 */
using System.IO;
using System.Linq;
using GalriMex.Office.Shared.Auth;
using Xunit;

namespace GalriMex.Tests.PowerPoint
{
    /// <summary>The save check on PresentationBeforeSave, the ribbon and the profile workflow it drives.</summary>
    public class PowerPointSaveCheckTests : PowerPointTestBase
    {
        [Fact]
        public void SaveWhileLoggedIn_OfAnUnprofiledDeck_StartsTheProfile_WhichTheRecordIdCompletes()
        {
            string path = Deck(Path.Combine(Repo, "Deck.pptx"), Slide(null, Sp("T", "Deck")));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, "NOTIFY_LOGIN_STATE", "{'isLoggedIn':true}");
                var save = powerPoint.Command("save");
                // Without a network the check lets every save through, so the online expectations
                // below cannot hold and the test ends here.
                if (!Online)
                {
                    Assert.Contains("saved", save);
                    return;
                }

                // The cancel is reported first and the ribbon invalidated right after; the pane is
                // then sent to the save-pending route.
                Assert.Equal(new[] { "save cancelled", "ribbon< invalidate" }, save.Take(2));
                Assert.Contains(save, l => l.StartsWith("navigate< ") && l.Contains("route=save-pending"));
                // Stamping is sent as a raw page message with its own id, and its output must
                // invalidate the ribbon exactly twice.
                var stamp = powerPoint.Command("page {\"id\":\"s\",\"action\":\"SET_DOCUMENT_PROPERTIES\",\"payload\":{\"properties\":{\"GalriMex_RecordId\":\"R-1\"}}}");
                Assert.Equal(2, stamp.Count(l => l == "ribbon< invalidate"));
                Assert.Contains("saved", powerPoint.Command("save"));
            }
        }

        /// <summary>
        /// Either message alone, sent before any save, is enough for an unprofiled deck to save.
        /// </summary>
        [Theory]
        [InlineData("NOTIFY_SERVER_REACHABILITY", "{'isReachable':false}")]
        [InlineData("NOTIFY_LOGIN_STATE", "{'isLoggedIn':true,'hasProjectsManagerRole':true}")]
        public void Save_OfAnUnprofiledDeck_Passes_WhenTheServerIsUnreachableOrTheUserManagesProjects(string action, string payload)
        {
            string path = Deck(Path.Combine(Repo, "Deck.pptx"), Slide(null, Sp("T", "Deck")));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, action, payload);

                Assert.Contains("saved", powerPoint.Command("save"));
            }
        }

        [Fact]
        public void AddInsOwnSave_OfAnUnprofiledOpenDeck_PassesTheSaveCheck()
        {
            string path = Deck(Path.Combine(Repo, "Plain.pptx"), Slide(null, Sp("T", "Plain")));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                // The pane is opened with no document, the page opens the deck through
                // OPEN_LOCAL_COPY, and no login state is ever sent.
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, "OPEN_LOCAL_COPY", "{'path':'" + path + "'}");
                powerPoint.Command("type  edited");

                // Asking for the file's bytes saves the edited deck first: the document reports
                // saved=True, and the file on disk already holds the typed text after the shape's
                // own.
                Assert.True((bool)Send(powerPoint, "GET_LOCAL_FILE_BYTES", "{'path':'" + path + "'}")["success"]);
                Assert.Contains(powerPoint.Command("state"), l => l.StartsWith("document Plain.pptx") && l.Contains("saved=True"));
                Assert.Equal(new[] { "-: T=Plainedited" }, Slides(path));
            }
        }

        [Fact]
        public void Ribbon_ReloadsThePane_AndSignsOut()
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, "NOTIFY_LOGIN_STATE", "{'isLoggedIn':true}");

                Assert.Contains(powerPoint.Command("ribbon OnRefreshPanelClick"), l => l.StartsWith("navigate< ") && l.Contains("route=archive"));
                Assert.Contains("page< {\"event\":\"LOGOUT_REQUESTED\",\"data\":null}", powerPoint.Command("ribbon OnSignOutClick"));
                // Signing out tells the page, hides the pane and clears the shared login state.
                Assert.Contains(powerPoint.Command("state"), l => l.StartsWith("pane CyreZo | visible=False"));
                Assert.False(AuthSessionSharedService.LoadIsLoggedIn());
            }
        }
    }
}
