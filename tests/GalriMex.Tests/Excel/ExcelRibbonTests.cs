/*
 * Drives the ribbon callbacks by name through a host session and checks their results. It covers
 * the enabled, visible and label getters, the navigation buttons and their pane or wide-window
 * routes, the save and save-as intercepts, PDF export, sign-in and sign-out, and the shell-open
 * commands. Each test builds its own session and changes state step by step, opening a workbook,
 * opening the pane, setting a record id and signing in. Expected answers depend on the order of
 * those steps. Results are read back through the base helpers Ribbon, Shown, Page and Document.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GalriMex.Tests.Excel
{
    /// <summary>The ribbon's callbacks, invoked by name as the host invokes them, with the control's id and tag from the ribbon XML.</summary>
    public class ExcelRibbonTests : ExcelTestBase
    {
        [Fact]
        public void Getters_AnswerFromTheActiveWorkbookAndTheLoginState()
        {
            // The space-separated answers follow this order, so each expected string is read
            // position by position.
            const string getters = "OnGetProfileDocumentEnabled OnGetAttachToCyreZoEnabled OnGetSaveAsTemplateEnabled OnGetAutomationEnabled "
                + "OnGetNoRecordIdEnabled OnGetHasRecordIdEnabled OnGetHasRecordIdVisible OnGetSaveAsNewVersionEnabled OnGetLifecycleCompleteEnabled";
            using (var excel = new HostSession("excel"))
            {
                // With no workbook, and with an empty one, only the no-record-id getter answers
                // True.
                Assert.Equal("False False False False True False False False False", Ribbon(excel, getters)); // no workbook
                excel.Command("new");
                Assert.Equal("False False False False True False False False False", Ribbon(excel, getters)); // empty
                excel.Command("type {{Client}}");
                // Once the workbook has content, the profile, attach, template and automation
                // getters enable; the record-based ones stay off.
                Assert.Equal("True True True True True False False False False", Ribbon(excel, getters));

                excel.Command("ribbon OnOpenGalriMexClick");
                Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "DA-1" } });
                // Setting a record id disables profiling, attaching and the no-record getter. It
                // enables and shows the has-record getters, save-as-new-version and lifecycle
                // complete, and leaves template and automation on.
                Assert.Equal("False False True True False True True True True", Ribbon(excel, getters));
                Assert.Equal("Mark Completed Login", Ribbon(excel, "OnGetLifecycleCompleteLabel OnGetAccountButtonLabel"));
                SignIn(excel);
                // The account label switches only after signing in.
                Assert.Equal("Logout", Ribbon(excel, "OnGetAccountButtonLabel"));
            }
        }

        [Fact]
        public void PanelButtons_OpenAndReloadThePane()
        {
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");
                // Shown reports the pane as visible after the open button.
                Assert.StartsWith("pane CyreZo | visible=True", Shown(excel));

                // Refresh navigates the pane again to the archive route.
                Assert.Contains(excel.Command("ribbon OnRefreshPanelClick"), l => l.StartsWith("navigate< ") && l.Contains("route=archive&"));
            }
        }

        [Fact]
        public void NavigateButtons_TakeTheRouteFromTheTag_WideRoutesInTheWideWindowWhenSignedIn()
        {
            // Each tuple is a control id, the route its tag selects, and whether that route opens
            // in the wide window once signed in. Only attach and automation are wide.
            var buttons = new[] { ("btnProfileCurrentDocument", "archive", false), ("btnAttachToProject", "attach-galrimex", true), ("btnSaveAsDefault", "save-pending", false),
                ("btnSaveAsNewCyreZoDoc", "save-copy", false), ("btnSaveAsTemplate", "archive-template", false), ("btnAutomation", "answer-pane-wide", true) };
            using (var excel = new HostSession("excel"))
            {
                foreach (var (button, route, _) in buttons)
                {
                    excel.Command("ribbon OnNavigateButtonClick " + button);
                    // Signed out, every button navigates the pane, even the wide routes.
                    Assert.Matches("^pane .*route=" + route + "&", Shown(excel)); // signed out: all in the pane
                }
                SignIn(excel);
                foreach (var (button, route, wide) in buttons)
                {
                    excel.Command("ribbon OnNavigateButtonClick " + button);
                    // Signed in, the third tuple value picks the wide window or the pane.
                    Assert.Matches("^" + (wide ? "wide" : "pane") + " .*route=" + route + "&", Shown(excel));
                }
            }
        }

        [Fact]
        public void NewProfiledDocument_AndNewExcelWorkbook_OpenNewProfiled_AndLockTheWorkflowUntilARecordIdArrives()
        {
            using (var excel = new HostSession("excel"))
            {
                // Both entry points are checked in one session. The "new" at the end of each pass
                // gives the next pass a workbook without a record id.
                foreach (string click in new[] { "OnNewProfiledDocumentClick", "OnNewDocumentForAppClick btnNewExcel" })
                {
                    excel.Command("ribbon " + click);

                    Assert.Contains("route=new-profiled&", Shown(excel));
                    // New-document and the profile workflow stay locked until the page supplies a
                    // record id.
                    Assert.Equal("False False False", Ribbon(excel, "OnGetNewDocumentEnabled OnGetProfileWorkflowUnlocked OnGetNoRecordIdEnabled"));
                    Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "DA-1" } });
                    // The record id arriving unlocks both.
                    Assert.Equal("True True", Ribbon(excel, "OnGetNewDocumentEnabled OnGetProfileWorkflowUnlocked"));
                    excel.Command("new");
                }
            }
        }

        [Fact]
        public void NewDocumentForWordOrPowerPoint_RunsToTheLaunch_AndShowsWhatThisMachineCannotReach()
        {
            using (var excel = new HostSession("excel"))
            {
                foreach (string button in new[] { "btnNewWord", "btnNewPowerPoint" })
                {
                    // Marshal.GetActiveObject is not implemented under Mono; the code reports a failed launch.
                    Assert.Contains("dialog< CyreZo | Could not connect to the running Office application: The method or operation is not implemented. | OK",
                        excel.Command("ribbon OnNewDocumentForAppClick " + button));
                    // Each failure dialog is dismissed before the next button.
                    excel.Command("dialog click OK");
                }
            }
        }

        [Fact]
        public void ExportAsPdf_WritesTheChosenFile_WithEachSheetsRows()
        {
            // Two sheets, so the PDF must carry both sheet names and their rows in order.
            string path = Xlsx("Sales.xlsx", "Q1|A1=Region|B1=North|A2=Total|B2=42", "Notes|A1=checked");
            string pdf = Path.Combine(Home, "Sales report.pdf");
            // Deleted first, so the read below proves this run wrote the file.
            File.Delete(pdf);
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);

                // The first dialog is the folder and file chooser; the path is typed into it next.
                Assert.Contains("dialog< Save as PDF — Choose Folder | Cancel | Save | Save as type: | File name: | Save in: | Help", excel.Command("ribbon OnExportAsPdfClick"));
                excel.Command("dialog text " + pdf);
                Assert.Contains("dialog< Save as PDF | PDF exported successfully to: " + pdf + " | OK", excel.Command("dialog click Save"));
                excel.Command("dialog click OK");

                string text = File.ReadAllText(pdf);
                Assert.StartsWith("%PDF-", text);
                // Each sheet name is followed by its rows, cells tab-separated, each as a PDF '
                // text-show operator that moves to the next line.
                Assert.Contains("(Q1) '\n(Region\tNorth) '\n(Total\t42) '\n(Notes) '\n(checked) '", text);
            }
        }

        /// <summary>
        /// Per arranged state: cancelDefault says whether the native save is suppressed, saved says
        /// whether the document was saved, and route is where the pane lands. Only a Projects
        /// Manager gets an add-in save. Signed-out users are sent to login with save-pending queued
        /// after it.
        /// </summary>
        [Theory]
        [InlineData("Disabled", "False", "saved=False", "route=archive&")]
        [InlineData("ProjectsManager", "True", "saved=True", "route=archive&")]
        [InlineData("Offline", "False", "saved=False", "route=archive&")]
        [InlineData("RecordId", "False", "saved=False", "route=archive&")]
        [InlineData("SignedOut", "True", "saved=False", "route=login&postLogin=save-pending&")]
        [InlineData("SignedIn", "True", "saved=False", "route=save-pending&")]
        public void FileSave_Intercept_FollowsEnforcementRoleReachabilityAndRecordId(string state, string cancelDefault, string saved, string route)
        {
            string path = Xlsx(Path.Combine(Repo, "Work.xlsx"), "S|A1=x");
            // Disabled enforcement needs a session built with that setting; every other state uses
            // a plain session.
            using (var excel = state == "Disabled" ? ExcelWithEnforcement("Disabled") : new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("ribbon OnOpenGalriMexClick");
                Arrange(excel, state);
                // An unsaved edit made before the intercept, so saved=True can only come from a
                // save during it.
                excel.Command("type edited");

                Assert.Contains("ribbon< cancelDefault=" + cancelDefault, excel.Command("ribbon OnInterceptFileSave"));

                Assert.Contains(saved, Document(excel, "Work.xlsx")); // a Projects Manager's save is the add-in's own
                Assert.Contains(route, Shown(excel));
            }
        }

        /// <summary>
        /// Each option in the save-as dialog leads to its own pane route; Cancel leaves the pane on
        /// archive.
        /// </summary>
        [Theory]
        [InlineData("Add to CyreZo", "route=save-pending&")]
        [InlineData("Save as New Document", "route=save-copy&")]
        [InlineData("Save as Template", "route=archive-template&")]
        [InlineData("Cancel", "route=archive&")]
        public void FileSaveAs_Intercept_OffersTheChoices_EachLeadingToItsRoute(string choice, string route)
        {
            string path = Xlsx(Path.Combine(Repo, "Work.xlsx"), "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("ribbon OnOpenGalriMexClick");
                SignIn(excel);

                var lines = excel.Command("ribbon OnInterceptFileSaveAs");

                // Save-as is always suppressed natively here, because the choice is made in the
                // add-in's dialog.
                Assert.Contains("ribbon< cancelDefault=True", lines);
                Assert.Contains(lines, l => l.StartsWith("dialog< Save As Options — CyreZo | Save As Options | Select how you want to save or archive “Work.xlsx”"));
                excel.Command("dialog click " + choice);
                Assert.Contains(route, Shown(excel));
            }
        }

        [Fact]
        public void BackstageSaveAndSaveAs_RunTheIntercepts_AndSaveWhatTheyLetThrough()
        {
            string path = Xlsx(Path.Combine(Repo, "Work.xlsx"), "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);

                // Signed out, and without opening the pane first, the backstage save still routes
                // to login with the pending save queued.
                excel.Command("ribbon OnBackstageSaveClick");
                Assert.Contains("route=login&postLogin=save-pending&", Shown(excel));
                Assert.Contains(excel.Command("ribbon OnBackstageSaveAsClick"), l => l.StartsWith("dialog< Save As Options"));
                excel.Command("dialog click Save as Template");
                Assert.Contains("route=login&postLogin=archive-template&", Shown(excel));

                // With a record id, the save intercept lets the save through.
                Arrange(excel, "RecordId");
                excel.Command("type edited");
                excel.Command("ribbon OnBackstageSaveClick"); // let through: with no native command behind it, the add-in saves
                Assert.Contains("saved=True", Document(excel, "Work.xlsx"));
            }
        }

        [Fact]
        public void AccountButton_SignsInThroughThePane_AndSignsOutEverySurface()
        {
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnAccountButtonClick");
                Assert.Contains("route=login&", Shown(excel));
                SignIn(excel);

                // Signing out sends LOGOUT_REQUESTED to the page.
                Assert.Contains("page< {\"event\":\"LOGOUT_REQUESTED\",\"data\":null}", excel.Command("ribbon OnAccountButtonClick"));

                // Signing out hides the pane, resets the label and writes the logged-out state
                // file.
                Assert.Null(Shown(excel));
                Assert.Equal("Login", Ribbon(excel, "OnGetAccountButtonLabel"));
                Assert.Equal("logged-out", File.ReadAllText(Path.Combine(AppData, "auth-session.state")));
            }
        }

        [Fact]
        public void ShellOpens_OfTheCheckInFolderTheLogFolderAndHelp_RunToTheShellCall_AndReportItsFailureHere()
        {
            using (var excel = new HostSession("excel"))
            {
                // Mono's Process.Start cannot shell-open a folder or a URL here; each caller reports that in its own way.
                Assert.Contains(excel.Command("ribbon OnOpenCheckInDocumentsClick"), l => l.StartsWith("dialog< CyreZo | CyreZo couldn't complete that action.  System.ComponentModel.Win32Exception"));
                excel.Command("dialog click OK");
                // The check-in folder exists even though the shell open failed.
                Assert.True(Directory.Exists(Repo));
                // The help error names the callback it came from.
                Assert.Contains(excel.Command("ribbon OnHelpButtonClick"), l => l.Contains("Win32Exception") && l.Contains("OnHelpButtonClick"));
                excel.Command("dialog click OK");

                excel.Command("ribbon OnOpenGalriMexClick");
                // With the folder deleted, the page command reports UNEXPECTED_ERROR yet recreates
                // the folder.
                Directory.Delete(Repo, true);
                Assert.Equal("UNEXPECTED_ERROR", Code(Page(excel, "OPEN_LOCAL_DOCUMENTS_FOLDER")));
                Assert.True(Directory.Exists(Repo));
                // Exporting logs reports success even when asked to open the folder, unlike the
                // failure paths above.
                Assert.True((bool)Page(excel, "EXPORT_LOGS", new { openFolder = true })["success"]);
            }
        }
    }
}
