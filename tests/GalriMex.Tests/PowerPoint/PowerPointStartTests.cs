/*
 * Starts the PowerPoint add-in in a host session and follows its task pane. The ribbon opens the
 * pane at the archive route, the page can ping it, and closing the document removes it. A browser
 * that failed to start comes up through the pane's Retry Connection button. An unprofiled blank
 * deck's save waits for a stamped record id, which then ends up in the file's custom properties.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using GalriMex.Office.Shared.UI;
using GalriMex.Tests.Shared;
using Xunit;

namespace GalriMex.Tests.PowerPoint
{
    public class PowerPointStartTests : PowerPointTestBase
    {
        [Fact]
        public void StartedAddIn_OpensPaneFromRibbon_AndAnswersPingFromThePage()
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Assert.Contains(powerPoint.Command("state"), l => l.StartsWith("pane CyreZo | visible=True | width=475 | url=") && l.Contains("route=archive"));

                // The page sends PING as raw JSON, and the reply carries success and a pong flag.
                var reply = powerPoint.Page("{\"id\":\"1\",\"action\":\"PING\"}");

                Assert.True((bool)reply["success"]);
                Assert.True((bool)reply["data"]["pong"]);

                // Closing the document takes its pane away with it.
                powerPoint.Command("close");
                Assert.DoesNotContain(powerPoint.Command("state"), l => l.StartsWith("pane "));
            }
        }

        [Fact]
        public void BrowserThatFailedToStart_StartsOnRetryConnection_AndAnswersAnEarlierPageReady()
        {
            // A file where the browser's user data folder belongs makes its start fail, in a process
            // that has no browser environment yet.
            ((System.Collections.IDictionary)typeof(WebView2HostControl).GetField("_environmentCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            string folder = Path.Combine(AppData, "PowerPointVstoWebView2");
            Directory.CreateDirectory(AppData);
            // An empty file at the folder's path stops the folder from being created; deleting it
            // below lets the retry succeed.
            File.WriteAllText(folder, "");
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Assert.Contains("pane CyreZo | visible=True | width=475 | url=", powerPoint.Command("state"));
                // The pane's control is read on the UI thread through OnUi.
                var control = (WebView2HostControl)HostSession.OnUi(() => powerPoint.App.AddIn.CustomTaskPanes.Single().Control);
                var pageReady = control.PageReady; // read before the browser has started
                File.Delete(folder);

                powerPoint.ClickInPane("Retry Connection");

                // The task taken before the failure still completes with true, within five
                // seconds, once the retry starts the browser.
                Assert.True(pageReady.Wait(5000) && pageReady.Result);
                Assert.Contains(powerPoint.Command("state"), l => l.StartsWith("pane CyreZo | visible=True") && l.Contains("route=archive"));
            }
        }

        [Fact]
        public void SaveOfUnprofiledDeck_IsCancelledToLogin_AndSavesOnceStamped()
        {
            string path = Blank("powerpoint", "Deck.pptx");
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");

                // With no network up the save check lets every save through.
                var cancelled = powerPoint.Command("save");
                Assert.Contains(Online ? "save cancelled" : "saved", cancelled);
                // Online, a user who has not logged in is sent to login, with save-pending to
                // follow after it.
                Assert.Equal(Online, cancelled.Any(l => l.StartsWith("navigate< ") && l.Contains("route=login&postLogin=save-pending")));

                var stamped = powerPoint.Page("{\"id\":\"2\",\"action\":\"SET_DOCUMENT_PROPERTIES\",\"payload\":{\"properties\":{\"GalriMex_RecordId\":\"R-7\"}}}");
                Assert.True((bool)stamped["success"]);
                Assert.Contains("saved", powerPoint.Command("save"));
            }

            // After the session is disposed, the saved file is read directly, and the record id is
            // found as a custom property in docProps/custom.xml.
            using (var zip = ZipFile.OpenRead(path))
            using (var stream = zip.GetEntry("docProps/custom.xml").Open())
            {
                XNamespace custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
                var property = XDocument.Load(stream).Root.Elements(custom + "property").Single(p => (string)p.Attribute("name") == "GalriMex_RecordId");
                Assert.Equal("R-7", property.Value);
            }
        }
    }
}
