/*
 * Tests of the check that runs when Word saves. Each test starts from a saved, unprofiled
 * Minutes.docx with typed text. A save is cancelled and the pane sent to a login or save-pending
 * route, unless the person has the Projects Manager role, the server is unreachable, or the
 * document already has a CyreZo_ID. Save As is always cancelled in favour of an options dialog,
 * where each choice opens its own route or exports a PDF. A "ribbon< invalidate" line marks the
 * profile workflow beginning, and a later one marks it completing.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriMex.Tests.Word
{
    /// <summary>The save check on a person's save, its Save As choices, and the profile workflow it starts.</summary>
    public class WordSaveCheckTests : WordTestBase
    {
        /// <summary>
        /// The common prefix of every expected navigation. Each row appends its route and query.
        /// </summary>
        private const string Route = "https://office.docflow.example/vsto-taskpane.html?route=";

        /// <summary>A saved, unprofiled document of mine, with the pane shown and the page's first word said.</summary>
        private static HostSession Start(string setupAction = null, string setupPayload = null)
        {
            // The setup action runs after the file opens but before typing. Typing leaves the
            // document modified, so the save has work to do.
            var word = StartWithPane(Blank("word", "Minutes.docx"));
            if (setupAction != null) Ok(Ask(word, setupAction, JObject.Parse(setupPayload)));
            word.Command("type Agreed actions");
            return word;
        }

        /// <summary>
        /// Signed out, the save goes to login with postLogin=save-pending. Signed in without the
        /// role, it goes straight to save-pending and begins the profile workflow. The role, an
        /// unreachable server or an existing CyreZo_ID each let the save through with no
        /// navigation.
        /// </summary>
        [Theory]
        [InlineData(null, null, "save cancelled", "login&postLogin=save-pending&theme=light", false)]
        [InlineData("NOTIFY_LOGIN_STATE", "{'isLoggedIn':true}", "save cancelled", "save-pending&theme=light&nativeSessionActive=1", true)]
        [InlineData("NOTIFY_LOGIN_STATE", "{'isLoggedIn':true,'roles':['Projects Manager']}", "saved", null, false)]
        [InlineData("NOTIFY_SERVER_REACHABILITY", "{'isReachable':false}", "saved", null, false)]
        [InlineData("SET_DOCUMENT_PROPERTIES", "{'properties':{'CyreZo_ID':'R1'}}", "saved", null, false)]
        public void Save_OfAnUnprofiledDocumentIsStoppedAndSentToProfiling_UnlessBypassed(string setupAction, string setupPayload, string outcome, string route, bool profileBegun)
        {
            using (var word = Start(setupAction, setupPayload))
            {
                var lines = word.Command("save");

                Assert.Contains(outcome, lines);
                Assert.Equal(route == null ? new string[0] : new[] { Route + route }, Navigations(lines));
                Assert.Equal(profileBegun, lines.Contains("ribbon< invalidate"));
                // The document reads saved=True only in the rows where the save went through.
                Assert.Contains(Documents(word), l => l.Contains("saved=" + (outcome == "saved")));
            }
        }

        /// <summary>
        /// Signed-out rows go through login with a postLogin target. Only profiled documents reach
        /// checkout or archive-template, and Cancel navigates nowhere.
        /// </summary>
        [Theory]
        [InlineData("Add to CyreZo", false, false, "login&postLogin=save-pending&theme=light")]
        [InlineData("Add to CyreZo", true, false, "save-pending&theme=light&nativeSessionActive=1")]
        [InlineData("Update to CyreZo", true, true, "checkout&theme=light&nativeSessionActive=1")]
        [InlineData("Save as New Document", false, false, "login&postLogin=save-copy&theme=light")]
        [InlineData("Save as Template", true, true, "archive-template&theme=light&nativeSessionActive=1")]
        [InlineData("Cancel", true, false, null)]
        public void SaveAs_IsAlwaysStopped_AndEachChoiceOpensItsRoute(string choice, bool loggedIn, bool profiled, string route)
        {
            // The properties payload is used only when the row is profiled.
            using (var word = Start(profiled ? "SET_DOCUMENT_PROPERTIES" : null, "{'properties':{'CyreZo_ID':'R1'}}"))
            {
                if (loggedIn) Ok(Ask(word, "NOTIFY_LOGIN_STATE", new { isLoggedIn = true }));
                var target = Path.Combine(Repo, "Copy.docx");

                var lines = word.Command("saveas " + target);
                Assert.Contains("save cancelled", lines);
                Assert.Contains(lines, l => l.StartsWith("dialog< Save As Options — CyreZo |"));

                Assert.Equal(route == null ? new string[0] : new[] { Route + route }, Navigations(word.Command("dialog click " + choice)));
                // Whatever the choice, the Save As target file is never written.
                Assert.False(File.Exists(target));
            }
        }

        [Fact]
        public void SaveAs_PdfChoice_ExportsARealPdfWhereThePersonChooses()
        {
            var pdf = Path.Combine(Repo, "Minutes.pdf");
            using (var word = Start())
            {
                word.Command("saveas " + Path.Combine(Repo, "Copy.docx"));

                // The PDF choice opens a folder dialog. Its text box takes the output path, and
                // Save reports the export.
                Assert.Contains(word.Command("dialog click Save as PDF"), l => l.StartsWith("dialog< Save as PDF — Choose Folder"));
                word.Command("dialog text " + pdf);
                Assert.Contains("dialog< Save as PDF | PDF exported successfully to: " + pdf + " | OK", word.Command("dialog click Save"));
                word.Command("dialog click OK");

                var text = File.ReadAllText(pdf);
                // The file starts with the PDF header and holds the typed text as a parenthesised
                // PDF string literal.
                Assert.StartsWith("%PDF-", text);
                Assert.Contains("(Agreed actions)", text);
            }
        }

        [Fact]
        public void ProfileWorkflow_BegunBySave_IsCompletedByTheRecordIdOrByHidingThePane()
        {
            using (var word = Start("NOTIFY_LOGIN_STATE", "{'isLoggedIn':true}"))
            {
                Assert.Contains("ribbon< invalidate", word.Command("save")); // begun
                var lines = Send(word, "SET_DOCUMENT_PROPERTIES", new { properties = new { CyreZo_ID = "R1" } });
                // Two invalidations: one completes the workflow, the other refreshes the record-id
                // buttons. The next property change has no workflow under way and gives one.
                Assert.Equal(2, lines.Count(l => l == "ribbon< invalidate")); // completed, and the record-id buttons
                lines = Send(word, "SET_DOCUMENT_PROPERTIES", new { properties = new { CyreZo_ID = "R2" } });
                Assert.Equal(1, lines.Count(l => l == "ribbon< invalidate")); // none under way: the record-id buttons only

                word.Command("new");
                // The new document was never saved, so its first save opens the Save As options
                // dialog.
                word.Command("save"); // a first save is a Save As
                Assert.Contains("ribbon< invalidate", word.Command("dialog click Add to CyreZo")); // begun
                Assert.Contains("ribbon< invalidate", Send(word, "CLOSE_TASK_PANE")); // completed as the pane hides
            }
        }
    }
}
