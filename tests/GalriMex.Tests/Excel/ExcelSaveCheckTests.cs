/*
 * Drives Excel through a HostSession to check what happens when a person saves an edited workbook.
 * Each test opens a generated .xlsx, puts the add-in in a state with the page messages of
 * ExcelTestBase, and sends the host's save or saveas command. It then reads the host's state lines
 * to see whether the save went through, which route the shown pane or window carries, and what
 * became of the files. The Save As tests walk the resulting dialogs click by click, because each
 * click's output names the next dialog.
 */
using System.IO;
using Xunit;

namespace GalriMex.Tests.Excel
{
    /// <summary>The save check on WorkbookBeforeSave (SaveNudgeService): a person's Save and Save As from the host.</summary>
    public class ExcelSaveCheckTests : ExcelTestBase
    {
        /// <summary>
        /// Each row pairs an add-in state with the save outcome and the route the shown pane must
        /// carry. With enforcement Disabled, a Projects Manager role, no server reach or a record
        /// id already stamped, the save passes and the pane stays on archive. Otherwise the save is
        /// cancelled and the pane goes to save-pending, through login first when nobody has signed
        /// in.
        /// </summary>
        [Theory]
        [InlineData("Disabled", "saved", "route=archive&")]
        [InlineData("ProjectsManager", "saved", "route=archive&")]
        [InlineData("Offline", "saved", "route=archive&")]
        [InlineData("RecordId", "saved", "route=archive&")]
        [InlineData("SignedOut", "save cancelled", "route=login&postLogin=save-pending&")]
        [InlineData("SignedIn", "save cancelled", "route=save-pending&")]
        public void Save_PassesOrIsSentToProfiling_ByEnforcementRoleReachabilityAndRecordId(string state, string result, string route)
        {
            // Xlsx deletes any earlier file at the path and writes a fresh workbook with one sheet
            // S whose A1 holds the text x.
            string path = Xlsx(Path.Combine(Repo, "Work.xlsx"), "S|A1=x");
            // Only the Disabled row writes an appsettings.json setting the enforcement mode, and
            // ExcelWithEnforcement deletes it again once the session has started, so it bears on
            // this start alone.
            using (var excel = state == "Disabled" ? ExcelWithEnforcement("Disabled") : new HostSession("excel"))
            {
                excel.Command("open " + path);
                // Opening the pane first gives the page messages sent by Arrange a visible pane to
                // come from.
                excel.Command("ribbon OnOpenGalriMexClick");
                // SignedOut and Disabled match no case in Arrange, so they leave the add-in as it
                // started.
                Arrange(excel, state);
                excel.Command("type edited");

                // Command returns the host's output lines, and Contains needs one line equal to
                // result, not merely containing it.
                Assert.Contains(result, excel.Command("save"));

                // The trailing & stops a route name from matching a longer one that starts the
                // same way; a null from Shown, when nothing is visible, also fails.
                Assert.Contains(route, Shown(excel));
                // Ribbon returns the callback's printed answer, so the bool is compared as the
                // text True.
                Assert.Equal(state != "SignedIn", Ribbon(excel, "OnGetProfileWorkflowUnlocked") == "True"); // signed in, the profile has begun
            }
        }

        /// <summary>
        /// Once the workbook is stamped with a record id, Save As is cancelled even though the
        /// person is signed in, and its dialog's Update button sends the pane to checkout without
        /// writing Other.xlsx.
        /// </summary>
        [Fact]
        public void SaveAs_OfAProfiledWorkbook_IsAlwaysChecked_AndOffersUpdateToCheckout()
        {
            string path = Xlsx(Path.Combine(Repo, "Work.xlsx"), "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("ribbon OnOpenGalriMexClick");
                SignIn(excel);
                Arrange(excel, "RecordId");

                var lines = excel.Command("saveas " + Path.Combine(Repo, "Other.xlsx"));

                Assert.Contains("save cancelled", lines);
                // A dialog line starts with dialog<, then its title, then its buttons between
                // pipes.
                Assert.Contains(lines, l => l.StartsWith("dialog< Save As Options — CyreZo") && l.Contains("| Update to CyreZo |"));
                excel.Command("dialog click Update to CyreZo");
                Assert.Contains("route=checkout&", Shown(excel));
                Assert.False(File.Exists(Path.Combine(Repo, "Other.xlsx")));
            }
        }

        /// <summary>
        /// With no sign-in and no pane opened, Save As still offers Save as PDF; choosing it
        /// exports the edited content while the workbook stays unsaved.
        /// </summary>
        [Fact]
        public void SaveAs_SaveAsPdfChoice_ExportsThePdfWithoutSavingTheWorkbook()
        {
            string path = Xlsx(Path.Combine(Repo, "Work.xlsx"), "S|A1=x");
            string pdf = Path.Combine(Home, "Work.pdf");
            // Deleting first means the later read can only see this test's export.
            File.Delete(pdf);
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("type edited");

                Assert.Contains("save cancelled", excel.Command("saveas " + Path.Combine(Repo, "Other.xlsx")));
                Assert.Contains(excel.Command("dialog click Save as PDF"), l => l.StartsWith("dialog< Save as PDF — Choose Folder"));
                excel.Command("dialog text " + pdf);
                Assert.Contains(excel.Command("dialog click Save"), l => l.StartsWith("dialog< Save as PDF | PDF exported successfully"));
                excel.Command("dialog click OK");

                // The exported text holds the typed edit, so the export took the unsaved content.
                Assert.Contains("(edited) '", File.ReadAllText(pdf));
                // saved=False on the workbook's state line shows Save As wrote no workbook.
                Assert.Contains("saved=False", Document(excel, "Work.xlsx"));
            }
        }
    }
}
