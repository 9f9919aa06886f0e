/*
 * Runs EXECUTE_PRESENTATION_SCHEMA against generated decks and checks the slides that result.
 * Targets fill a shape found by name, by a tag naming the field, or as a table or picture.
 * Repeaters copy a tagged template slide once per data row, conditions keep or delete a tagged
 * slide, and {{markers}} still in the text are filled from the data. Results are read through
 * Slides, either from the saved deck or from bytes fetched with GET_ACTIVE_DOCUMENT_BYTES and
 * written out by Save.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace GalriMex.Tests.PowerPoint
{
    /// <summary>EXECUTE_PRESENTATION_SCHEMA on decks with tagged slides and named shapes, as the page sends it.</summary>
    public class PowerPointSchemaTests : PowerPointTestBase
    {
        [Fact]
        public void Schema_RemovesFailedConditions_RepeatsRows_FillsTargetsByNameTagAndMarker_ThenRemainingMarkers()
        {
            // Intro fills by shape name (ClientBox), by the shape tag Field=Manager (Box 3) and by
            // a doubled marker (Codes); Discount and Legal are conditional, ItemSlide is the
            // repeater template, and Summary holds a table, a picture box and two markers.
            string path = Deck(Path.Combine(Repo, "Proposal.pptx"),
                Slide("Section=Intro", Sp("Title", "Proposal for {{Client}}"), Sp("ClientBox", "client"), Sp("Box 3", "manager", "Field=Manager"), Sp("Codes", "{{Code}}{{Code}}")),
                Slide("Section=Discount", Sp("Body", "Discount: {{Discount}}")),
                Slide("Section=Legal", Sp("Body", "Legal terms for {{Region}}")),
                Slide("Section=ItemSlide", Sp("Item", "{{Name}} costs {{Price}}")),
                Slide("Section=Summary", Table("Lines", "Item", "Qty"), Sp("Logo", "logo"), Sp("Foot", "Total {{Total}}, due {{Due}}")));
            string logo = Path.Combine(Repo, "logo.png");
            // The image is twice as tall as wide, so fitting it into the wide Logo box shows in
            // the picture's size.
            using (var image = new Bitmap(1, 2)) image.Save(logo, ImageFormat.Png);

            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                powerPoint.Command("type (note)");
                // Region is US, so the Legal condition (equals EU) fails and that slide goes;
                // Discount 5 is greater than 0, so its slide stays; the two Items rows give two
                // copies of ItemSlide.
                var reply = Send(powerPoint, "EXECUTE_PRESENTATION_SCHEMA", "{'schema':{"
                    + "'targets':[{'fieldName':'Client','targetType':'TextPlaceholder','target':'ClientBox'},{'fieldName':'Manager','targetType':'TextPlaceholder'},"
                    + "{'fieldName':'Total','targetType':'RichTextPlaceholder'},{'fieldName':'Lines','targetType':'Table','target':'Lines'},"
                    + "{'fieldName':'Logo','targetType':'ImageFile','target':'Logo'},{'fieldName':'Region','targetType':'TextPlaceholder'},{'fieldName':'Missing','targetType':'TextPlaceholder','target':'Foot'}],"
                    + "'repeaters':[{'source':'Items','templateSlideTag':'ItemSlide'}],"
                    + "'conditions':[{'slideTag':'Discount','field':'Discount','operator':'greaterThan','value':0},{'slideTag':'Legal','field':'Region','operator':'equals','value':'EU'}]},"
                    + "'data':{'Client':'Acme','Manager':'Dana','Region':'US','Total':1200,'Due':'May','Discount':5,'Code':'X',"
                    + "'Items':[{'Name':'Bolt','Price':2},{'Name':'Nut','Price':1.5}],'Lines':[{'Item':'Bolt','Qty':10},{'Item':'Nut','Qty':20}],'Logo':'" + logo + "'}}");
                Send(powerPoint, "SET_DOCUMENT_PROPERTIES", "{'properties':{'GalriMex_RecordId':'R-1'}}");
                Assert.Contains("saved", powerPoint.Command("save"));

                Assert.Empty(reply["data"]["errors"]);
                Assert.True(File.Exists(logo));
                // Region has no named or tagged shape, and Missing has no value in the data, so
                // both are reported skipped rather than as errors.
                Assert.Equal(new[] { "Region", "Missing" }, reply["data"]["skippedTargets"].Select(t => (string)t));
            }

            Assert.Equal(new[]
            {
                "Intro: Title=Proposal for Acme(note); ClientBox=Acme; Box 3=Dana; Codes=XX",
                "Discount: Body=Discount: 5",
                "ItemSlide: Item=Bolt costs 2",
                "ItemSlide: Item=Nut costs 1.5",
                "Summary: Lines=Item|Qty/Bolt|10/Nut|20; Foot=Total 1200, due May; Picture 3=[picture]",
            }, Slides(path));
            // The 1x2 logo is contained in the 100x50 pt box, keeping its proportions: 25x50 pt, centred.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
            {
                // At 12700 EMU per point the box is 1270000 by 635000, so the picture is 317500 by
                // 635000 at x = (1270000 - 317500) / 2 = 476250, y = 0, read as the off then ext
                // attributes.
                var xfrm = System.Xml.Linq.XDocument.Load(zip.GetEntry("ppt/slides/slide5.xml").Open()).Descendants().Single(e => e.Name.LocalName == "pic")
                    .Descendants().Single(e => e.Name.LocalName == "xfrm").Elements().SelectMany(e => e.Attributes()).Select(a => a.Value);
                Assert.Equal(new[] { "476250", "0", "317500", "635000" }, xfrm);
            }
        }

        /// <summary>The condition's slide stays when the condition holds for the answer the page sends.</summary>
        [Theory]
        [InlineData("equals", "'eu'", "'EU'", true)]
        [InlineData("equals", "5", "'5.0'", true)]
        [InlineData("notEquals", "'US'", "'EU'", true)]
        [InlineData("notEquals", "'EU'", "'EU'", false)]
        [InlineData("greaterThan", "10", "9", true)]
        [InlineData("greaterThan", "null", "0", false)]
        [InlineData("lessThan", "2", "10", true)]
        [InlineData("lessThan", "12", "10", false)]
        [InlineData("contains", "['Tax','Audit']", "'audit'", true)]
        [InlineData("contains", "'Annual report'", "'budget'", false)]
        [InlineData("isEmpty", "[]", "null", true)]
        [InlineData("isEmpty", "' '", "null", true)]
        [InlineData("isNotEmpty", "''", "null", false)]
        [InlineData("isNotEmpty", "{'a':1}", "null", true)]
        [InlineData("atLeast", "1", "5", true)]
        public void Condition_KeepsItsSlide_WhenItHolds(string op, string answer, string value, bool kept)
        {
            // Only the slide tagged Optional carries the condition, so 2 slides remain when it
            // holds and 1 when it fails. The cases show that equals ignores case and compares 5
            // with '5.0' as numbers, and that contains finds an array item regardless of case.
            // isEmpty counts [] and a blank string as empty, a null answer fails greaterThan, and
            // the unknown atLeast keeps the slide.
            string path = Deck(Path.Combine(Repo, "Conditional.pptx"), Slide("Section=Always", Sp("T", "a")), Slide("Section=Optional", Sp("T", "b")));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                // Doubled braces are literal; for greaterThan, 10 and 9 the payload reads
                // {'schema':{'conditions':[{'slideTag':'Optional','field':'F','operator':'greaterThan','value':9}]},'data':{'F':10}}.
                var reply = Send(powerPoint, "EXECUTE_PRESENTATION_SCHEMA",
                    $"{{'schema':{{'conditions':[{{'slideTag':'Optional','field':'F','operator':'{op}','value':{value}}}]}},'data':{{'F':{answer}}}}}");

                var bytes = System.Convert.FromBase64String((string)Send(powerPoint, "GET_ACTIVE_DOCUMENT_BYTES")["data"]["contentBase64"]);

                Assert.Equal(kept, !reply["data"]["affectedTargets"].Any(t => (string)t == "DeletedConditionalSlide:Optional"));
                Assert.Equal(kept ? 2 : 1, Slides(Save(bytes)).Count);
            }
        }

        [Fact]
        public void Repeater_WithoutRows_RemovesItsTemplate_AndEachRowFillsItsOwnKeys_NullEmptyingTheMarker()
        {
            // Each row fills {{Name}}, no row has Client, and only the second row sets Extra, to
            // null; Empty is the template of a repeater whose source has no rows.
            string path = Deck(Path.Combine(Repo, "Rows.pptx"), Slide("Section=Row", Sp("T", "{{Name}} for {{Client}}{{Extra}}")), Slide("Section=Empty", Sp("T", "{{X}}")));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, "EXECUTE_PRESENTATION_SCHEMA", "{'schema':{'repeaters':[{'source':'Rows','templateSlideTag':'Row'},{'source':'None','templateSlideTag':'Empty'}]},"
                    + "'data':{'Rows':[{'Name':'A'},{'Name':'B','Extra':null}],'None':[]}}");
                var bytes = System.Convert.FromBase64String((string)Send(powerPoint, "GET_ACTIVE_DOCUMENT_BYTES")["data"]["contentBase64"]);

                // Row A leaves the markers it has no keys for untouched, row B's null empties
                // {{Extra}} only, and the Empty slide is gone.
                Assert.Equal(new[] { "Row: T=A for {{Client}}{{Extra}}", "Row: T=B for {{Client}}" }, Slides(Save(bytes)));
            }
        }

        /// <summary>
        /// Each call overwrites the same copy.pptx in Repo.
        /// </summary>
        private static string Save(byte[] bytes)
        {
            string path = Path.Combine(Repo, "copy.pptx");
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
