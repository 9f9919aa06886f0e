using System.Linq;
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

                var reply = word.Page("{\"id\":\"1\",\"action\":\"PING\"}");

                Assert.True((bool)reply["success"]);
                Assert.True((bool)reply["data"]["pong"]);
            }
        }
    }
}
