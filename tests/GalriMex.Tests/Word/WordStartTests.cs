/*
 * Starts Word with no pane and no document opened by the test. One test checks that the ribbon
 * button shows the docked pane at width 475 on the archive route, that the page's PING is
 * answered, and that closing the document removes its pane. The other checks that a browser which
 * failed to start recovers through the pane's Retry Connection button.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using GalriMex.Tests.Shared;
using Xunit;

namespace GalriMex.Tests.Word
{
    public class WordStartTests : SharedTestBase
    {
        [Fact]
        public void StartedAddIn_OpensPaneFromRibbon_AndAnswersPingFromThePage()
        {
            using (var word = new HostSession("word"))
            {
                word.Command("ribbon OnOpenGalriMexClick");
                Assert.Contains(word.Command("state"), l => l.StartsWith("pane CyreZo | visible=True | width=475 | url=") && l.Contains("route=archive"));

                // A raw page message with an uppercase action, answered with success and pong.
                var reply = word.Page("{\"id\":\"1\",\"action\":\"PING\"}");

                Assert.True((bool)reply["success"]);
                Assert.True((bool)reply["data"]["pong"]);

                // Closing the document takes its pane away with it.
                word.Command("close");
                // After "close", no pane line remains in the state.
                Assert.DoesNotContain(word.Command("state"), l => l.StartsWith("pane "));
            }
        }

        [Fact]
        public void BrowserThatFailedToStart_StartsOnRetryConnection()
        {
            // A file where the browser's user data folder belongs makes its start fail, in a process
            // that has no browser environment yet.
            ((System.Collections.IDictionary)typeof(GalriMex.Word.VSTO.TaskPane.WebView2HostControl).GetField("_environmentCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            string folder = Path.Combine(AppData, "WordVstoWebView2");
            Directory.CreateDirectory(AppData);
            // A file now sits at the path of the browser's user data folder.
            File.WriteAllText(folder, "");
            using (var word = new HostSession("word"))
            {
                word.Command("ribbon OnOpenGalriMexClick");
                // The pane is shown with a URL even though the browser could not start.
                Assert.Contains("pane CyreZo | visible=True | width=475 | url=", word.Command("state"));
                // Deleting the file before the retry lets the second start succeed, and the pane
                // then reaches the archive route.
                File.Delete(folder);

                word.ClickInPane("Retry Connection");

                Assert.Contains(word.Command("state"), l => l.StartsWith("pane CyreZo | visible=True") && l.Contains("route=archive"));
            }
        }
    }
}
