/*
 * Implements the pre-save gate for Word documents that lack a CyreZo identity, plus two modal
 * choosers whose Choice property the caller reads after ShowDialog returns.
 * SaveNudgeService.EvaluateBeforeSave runs a chain of early exits: a null document, a "Disabled"
 * enforcement mode, the Projects Manager role, or an offline session. It then cancels Word's own
 * save for any Save As and for a plain save of an unprofiled document. The follow-up work is
 * deferred to the next WinForms Idle event. That handler either shows SaveAsChoiceDialog or goes
 * straight to task-pane navigation, then routes the pane (via login when signed out) or exports a
 * PDF.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.UI;

namespace GalriMex.Word.VSTO.TaskPane
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Modal chooser shown for a document not yet in CyreZo. The caller reads Choice after
    /// ShowDialog returns. Each button and the link set Choice and then close the dialog.
    /// </summary>
    public class SaveNudgeDialog : Form
    {
        /// <summary>
        /// Defaults to NotNow, so closing the dialog through the title-bar X or Alt+F4, which
        /// bypasses every handler below, reports "Not now" to the caller.
        /// </summary>
        public SaveNudgeChoice Choice { get; private set; } = SaveNudgeChoice.NotNow;

        /// <summary>
        /// documentName is placed verbatim between curly quotes; because the label has AutoSize off
        /// and a fixed 464x64 box, the text wraps inside that box rather than resizing the form.
        /// </summary>
        public SaveNudgeDialog(string documentName)
        {
            Text = "CyreZo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.0f);
            // Layout arithmetic: buttons sit at y=104 with height 46 (bottom at 150), the link at
            // y=166, so everything fits the 210-pixel client height.
            ClientSize = new Size(520, 210);

            var message = new Label
            {
                Text = "“" + documentName + "” isn’t saved to CyreZo yet.\nSave it now?",
                ForeColor = BodyText,
                Font = new Font("Segoe UI", 12.5f),
                AutoSize = false,
                Location = new Point(28, 24),
                Size = new Size(464, 64)
            };
            Controls.Add(message);

            // Horizontal layout: 28+180=208, then an 8-pixel gap to 216+155=371, another gap to
            // 379+110=489, leaving about 31 pixels of right margin inside the 520-pixel width.
            var saveButton = new Button
            {
                Text = "Save to CyreZo",
                Location = new Point(28, 104),
                Size = new Size(180, 46),
                FlatStyle = FlatStyle.Flat,
                BackColor = BrandGreen,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // With FlatStyle.Flat and no border, the hover and pressed feedback comes only from
            // the darker green set on the next lines.
            saveButton.FlatAppearance.BorderSize = 0;
            saveButton.FlatAppearance.MouseOverBackColor = BrandGreenHover;
            saveButton.FlatAppearance.MouseDownBackColor = BrandGreenHover;
            // Choice is assigned before Close so the value is already in place when ShowDialog
            // returns to the caller.
            saveButton.Click += (sender, e) => { Choice = SaveNudgeChoice.SaveToCyreZo; Close(); };
            Controls.Add(saveButton);

            var templateButton = new Button
            {
                Text = "Create Template",
                Location = new Point(216, 104),
                Size = new Size(155, 46),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = BodyText,
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // Secondary buttons get a 1-pixel gray border so a white button stays visible against
            // the white form.
            templateButton.FlatAppearance.BorderSize = 1;
            templateButton.FlatAppearance.BorderColor = BorderGray;
            templateButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
            templateButton.Click += (sender, e) => { Choice = SaveNudgeChoice.CreateTemplate; Close(); };
            Controls.Add(templateButton);

            var notNowButton = new Button
            {
                Text = "Not now",
                Location = new Point(379, 104),
                Size = new Size(110, 46),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = BodyText,
                Font = new Font("Segoe UI", 10.5f),
                Cursor = Cursors.Hand
            };
            notNowButton.FlatAppearance.BorderSize = 1;
            notNowButton.FlatAppearance.BorderColor = BorderGray;
            notNowButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
            notNowButton.Click += (sender, e) => { Choice = SaveNudgeChoice.NotNow; Close(); };
            Controls.Add(notNowButton);

            // The link only reports DontAskAgain through Choice; the dialog stores nothing itself,
            // so remembering the per-document opt-out is up to whoever reads Choice.
            var dontAskLink = new LinkLabel
            {
                Text = "Don't ask again for this document",
                AutoSize = true,
                Location = new Point(29, 166),
                Font = new Font("Segoe UI", 10.0f),
                LinkColor = MutedText,
                ActiveLinkColor = BodyText,
                LinkBehavior = LinkBehavior.HoverUnderline,
                VisitedLinkColor = MutedText
            };
            dontAskLink.LinkClicked += (sender, e) => { Choice = SaveNudgeChoice.DontAskAgain; Close(); };
            Controls.Add(dontAskLink);

            // Enter picks "Save to CyreZo" and Esc picks "Not now", the same results as
            // clicking those buttons.
            AcceptButton = saveButton;
            CancelButton = notNowButton;
        }

        /// <summary>
        /// Static readonly fields are initialized before the first instance is constructed, so the
        /// constructor above can use these colors even though they are declared after it.
        /// </summary>
        private static readonly Color BrandGreen = Color.FromArgb(18, 140, 126);
        private static readonly Color BrandGreenHover = Color.FromArgb(15, 116, 104);
        private static readonly Color BodyText = Color.FromArgb(43, 43, 43);
        private static readonly Color MutedText = Color.FromArgb(107, 107, 107);
        private static readonly Color BorderGray = Color.FromArgb(213, 216, 220);
    }

    /// <summary>
    /// Blocking variant of the prompt: its buttons depend on whether the user is signed in, and
    /// allowBypass adds an escape link. Choice defaults to CancelSave, so dismissing the window
    /// without a button counts as cancelling.
    /// </summary>
    public class EnforceProfileDialog : Form
    {
        public EnforceProfileChoice Choice { get; private set; } = EnforceProfileChoice.CancelSave;

        public EnforceProfileDialog(string documentName, bool isLoggedIn, bool allowBypass = false)
        {
            Text = "CyreZo — Profiling Required";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.0f);
            // The extra 30 pixels when allowBypass is true make room for the bypass link at y=160;
            // without it, 180 pixels ends shortly after the buttons (104+42=146).
            ClientSize = new Size(540, allowBypass ? 210 : 180);

            var header = new Label
            {
                Text = isLoggedIn ? "Document Profiling Required" : "Sign In Required to Save",
                ForeColor = BrandGreen,
                Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(24, 18)
            };
            Controls.Add(header);

            var message = new Label
            {
                Text = isLoggedIn
                    ? "“" + documentName + "” is not registered in CyreZo.\nTo ensure compliance and centralized tracking, add it to CyreZo before saving."
                    : "“" + documentName + "” must be added to CyreZo before saving.\nPlease sign in to your CyreZo account to proceed.",
                ForeColor = BodyText,
                Font = new Font("Segoe UI", 9.5f),
                AutoSize = false,
                Location = new Point(24, 48),
                Size = new Size(490, 44)
            };
            Controls.Add(message);

            // Signed-in users get three actions (add, template, cancel); signed-out users get two
            // (sign in, cancel), because templating is not offered before sign-in.
            if (isLoggedIn)
            {
                // Horizontal layout for the three buttons: 24+185=209, 219+155=374, 384+130=514,
                // inside the 540-pixel width.
                var primaryButton = new Button
                {
                    Text = "Add to CyreZo",
                    Location = new Point(24, 104),
                    Size = new Size(185, 42),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = BrandGreen,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                primaryButton.FlatAppearance.BorderSize = 0;
                primaryButton.FlatAppearance.MouseOverBackColor = BrandGreenHover;
                primaryButton.FlatAppearance.MouseDownBackColor = BrandGreenHover;
                primaryButton.Click += (sender, e) => { Choice = EnforceProfileChoice.ProfileNow; Close(); };
                Controls.Add(primaryButton);

                var templateButton = new Button
                {
                    Text = "Save as Template",
                    Location = new Point(219, 104),
                    Size = new Size(155, 42),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = BodyText,
                    Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                templateButton.FlatAppearance.BorderSize = 1;
                templateButton.FlatAppearance.BorderColor = BorderGray;
                templateButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
                templateButton.Click += (sender, e) => { Choice = EnforceProfileChoice.CreateTemplate; Close(); };
                Controls.Add(templateButton);

                var cancelButton = new Button
                {
                    Text = "Cancel Save",
                    Location = new Point(384, 104),
                    Size = new Size(130, 42),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = BodyText,
                    Font = new Font("Segoe UI", 10f),
                    Cursor = Cursors.Hand
                };
                cancelButton.FlatAppearance.BorderSize = 1;
                cancelButton.FlatAppearance.BorderColor = BorderGray;
                cancelButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
                cancelButton.Click += (sender, e) => { Choice = EnforceProfileChoice.CancelSave; Close(); };
                Controls.Add(cancelButton);

                // Enter triggers the primary action and Esc triggers Cancel Save, so the keyboard
                // gives the same results as the two outer buttons.
                AcceptButton = primaryButton;
                CancelButton = cancelButton;
            }
            else
            {
                // The signed-out primary button is wider (200) and Cancel Save moves to x=234,
                // keeping a 10-pixel gap after 24+200=224.
                var primaryButton = new Button
                {
                    Text = "Sign In & Profile",
                    Location = new Point(24, 104),
                    Size = new Size(200, 42),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = BrandGreen,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                primaryButton.FlatAppearance.BorderSize = 0;
                primaryButton.FlatAppearance.MouseOverBackColor = BrandGreenHover;
                primaryButton.FlatAppearance.MouseDownBackColor = BrandGreenHover;
                primaryButton.Click += (sender, e) => { Choice = EnforceProfileChoice.SignInAndProfile; Close(); };
                Controls.Add(primaryButton);

                var cancelButton = new Button
                {
                    Text = "Cancel Save",
                    Location = new Point(234, 104),
                    Size = new Size(140, 42),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = BodyText,
                    Font = new Font("Segoe UI", 10f),
                    Cursor = Cursors.Hand
                };
                cancelButton.FlatAppearance.BorderSize = 1;
                cancelButton.FlatAppearance.BorderColor = BorderGray;
                cancelButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
                cancelButton.Click += (sender, e) => { Choice = EnforceProfileChoice.CancelSave; Close(); };
                Controls.Add(cancelButton);

                AcceptButton = primaryButton;
                CancelButton = cancelButton;
            }

            // The bypass link is added only on request; without it the dialog offers no way to
            // save without either profiling or cancelling.
            if (allowBypass)
            {
                var bypassLink = new LinkLabel
                {
                    Text = "Save locally without profiling (not recommended)",
                    AutoSize = true,
                    Location = new Point(24, 160),
                    Font = new Font("Segoe UI", 8.5f),
                    LinkColor = MutedText,
                    ActiveLinkColor = BodyText,
                    LinkBehavior = LinkBehavior.HoverUnderline,
                    VisitedLinkColor = MutedText
                };
                bypassLink.LinkClicked += (sender, e) => { Choice = EnforceProfileChoice.Bypass; Close(); };
                Controls.Add(bypassLink);
            }
        }

        private static readonly Color BrandGreen = Color.FromArgb(18, 140, 126);
        private static readonly Color BrandGreenHover = Color.FromArgb(15, 116, 104);
        private static readonly Color BodyText = Color.FromArgb(43, 43, 43);
        private static readonly Color MutedText = Color.FromArgb(107, 107, 107);
        private static readonly Color BorderGray = Color.FromArgb(213, 216, 220);
    }

    /// <summary>
    /// Intercepts Word saves for documents not registered in CyreZo and redirects the user to the
    /// task pane. It holds the add-in, task-pane host and property services passed in at
    /// construction and keeps no per-document state of its own.
    /// </summary>
    public class SaveNudgeService
    {
        private readonly ThisAddIn _addIn;
        private readonly GalriMexTaskPaneHost _taskPaneHost;
        private readonly Integration.CustomPropertyService _customPropertyService;
        private readonly Integration.CyreZoDocumentPropertiesService _cyreZoPropertiesService;

        public SaveNudgeService(
            ThisAddIn addIn,
            GalriMexTaskPaneHost taskPaneHost,
            Integration.CustomPropertyService customPropertyService,
            Integration.CyreZoDocumentPropertiesService cyreZoPropertiesService)
        {
            _addIn = addIn;
            _taskPaneHost = taskPaneHost;
            _customPropertyService = customPropertyService;
            _cyreZoPropertiesService = cyreZoPropertiesService;
        }

        /// <summary>
        /// The ref parameters are written back to the caller: setting cancel stops Word's save, and
        /// clearing saveAsUi suppresses Word's built-in Save As dialog. Everything after the
        /// cancellation decision runs later on the UI thread's Idle event, not inside this call.
        /// </summary>
        public void EvaluateBeforeSave(Word.Document document, ref bool cancel, ref bool saveAsUi)
        {
            if (document == null)
            {
                return;
            }

            // A missing add-in, configuration or mode value falls back to "Strict". Only
            // "Disabled" (case-insensitive) turns enforcement off; any other string, including an
            // unknown one, enforces.
            var mode = _addIn?.Configuration?.ProfilingEnforcementMode ?? "Strict";
            if (string.Equals(mode, "Disabled", StringComparison.OrdinalIgnoreCase))
            {
                return; // No profiling enforcement enabled.
            }

            // Bypass profiling enforcement entirely if the user has the Projects Manager role.
            if ((_addIn != null && _addIn.HasProjectsManagerRole) ||
                GalriMex.Office.Shared.Auth.AuthSessionSharedService.LoadHasProjectsManagerRole())
            {
                return;
            }

            // When offline or the server cannot be reached, the save proceeds untouched, since
            // none of the CyreZo routes below could complete.
            if (GalriMex.Office.Shared.Auth.AuthSessionSharedService.IsOfflineOrServerUnreachable())
            {
                return;
            }

            var isProfiled = _cyreZoPropertiesService.HasCyreZoIdentity(document);
            // The original Save As flag is copied here because saveAsUi is overwritten to false a
            // few lines down, and the idle handler still needs to know which kind of save it was.
            var isSaveAs = saveAsUi;
            
            // Allow cancellation if it's a Save As operation OR the document is unsaved/unprofiled.
            // Save As with profiled doc is allowed ONLY if the user explicitly confirmed in our custom SaveAsChoiceDialog (saveAsUi is false).
            if (isSaveAs || !isProfiled)
            {
                // Worked cases: Ctrl+S on a profiled document (isSaveAs false, isProfiled true)
                // takes the else branch and saves normally. Ctrl+S on an unprofiled one is
                // cancelled and later routed to save-pending. Save As on any document is cancelled
                // and later shows the chooser.
                cancel = true;
                saveAsUi = false;
            }
            else
            {
                return; // Plain Save (Ctrl+S) on profiled document. Proceed.
            }

            // The name and sign-in state are captured now, so the idle handler works from the
            // values at the moment of the save, even if they change before it runs.
            var docName = document.Name;
            var isLoggedIn = (_addIn != null && _addIn.IsLoggedIn) || GalriMex.Office.Shared.Auth.AuthSessionSharedService.LoadIsLoggedIn();

            // Declaring the delegate as null first lets the lambda refer to itself so it can
            // unsubscribe.
            EventHandler onIdle = null;
            onIdle = (s, e) =>
            {
                // Idle fires repeatedly, so the handler removes itself first to run exactly once.
                // Doing this before the try means it is removed even if anything below throws.
                System.Windows.Forms.Application.Idle -= onIdle;

                try
                {
                    // An Esc keystroke is sent and processed synchronously, then Word's active
                    // window is activated before any dialog or pane change. Failures of either
                    // step are swallowed so they cannot block the rest.
                    try { System.Windows.Forms.SendKeys.SendWait("{ESC}"); } catch { }
                    try { _addIn?.Application?.ActiveWindow?.Activate(); } catch { }

                    if (isSaveAs)
                    {
                        SaveAsChoice choice;
                        // The dialog is disposed by the using block, so its Choice is copied out
                        // while the instance is still alive.
                        using (var dialog = new SaveAsChoiceDialog(docName, isProfiled))
                        {
                            dialog.ShowDialog();
                            choice = dialog.Choice;
                        }

                        switch (choice)
                        {
                            case SaveAsChoice.Cancel:
                                break;
                            case SaveAsChoice.UpdateToCyreZo:
                                // A document without a CyreZo identity is not updated in place. A
                                // signed-in user starts a new profile and goes to save-pending; a
                                // signed-out user goes to login with save-pending as the
                                // post-login route. A profiled document goes to checkout instead.
                                if (!isProfiled)
                                {
                                    if (isLoggedIn)
                                    {
                                        _addIn?.Ribbon?.BeginNewDocumentProfile();
                                    }

                                    _taskPaneHost.NavigateActivePaneToRoute(isLoggedIn ? "?route=save-pending" : "?route=login&postLogin=save-pending");
                                }
                                else
                                {
                                    _taskPaneHost.NavigateActivePaneToRoute(isLoggedIn ? "?route=checkout" : "?route=login&postLogin=checkout");
                                }
                                break;
                            case SaveAsChoice.SaveAsNewDocument:
                                // Each route is chosen by sign-in state: signed-in users go
                                // straight to the route, others go to login with the same target
                                // passed as postLogin.
                                _taskPaneHost.NavigateActivePaneToRoute(isLoggedIn ? "?route=save-copy" : "?route=login&postLogin=save-copy");
                                break;
                            case SaveAsChoice.SaveAsTemplate:
                                _taskPaneHost.NavigateActivePaneToRoute(isLoggedIn ? "?route=archive-template" : "?route=login&postLogin=archive-template");
                                break;
                            case SaveAsChoice.SaveAsPdf:
                                // PDF export is the only choice handled outside the task pane,
                                // through the ribbon's static export on the captured document.
                                Ribbon.GalriMexRibbon.ExportDocumentAsPdf(document);
                                break;
                        }
                    }
                    else
                    {
                        // Plain Save (Ctrl+S) on an unprofiled document.
                        if (isLoggedIn)
                        {
                            // BeginNewDocumentProfile is called before navigating, mirroring the
                            // unprofiled UpdateToCyreZo path above; signed-out users only reach
                            // the login route with save-pending queued.
                            _addIn?.Ribbon?.BeginNewDocumentProfile();
                            _taskPaneHost.NavigateActivePaneToRoute("?route=save-pending");
                        }
                        else
                        {
                            _taskPaneHost.NavigateActivePaneToRoute("?route=login&postLogin=save-pending");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only traced. Word's save was already cancelled synchronously, so
                    // a failure here leaves the document unsaved and the pane unchanged.
                    System.Diagnostics.Trace.WriteLine("[GalriMex] Failed to navigate task pane on idle: " + ex);
                }
            };

            // Subscribing to Idle defers the dialog and navigation until after this method returns
            // and Word has processed the cancelled save.
            System.Windows.Forms.Application.Idle += onIdle;
        }
        
        /// <summary>
        /// Returns true only when the document holds text beyond Word's structural characters. Any
        /// exception yields false, so a failing check reports "no content".
        /// </summary>
        private static bool HasSubstantiveContent(Word.Document document)
        {
            try
            {
                // A truly empty Word document has an empty content range of length 1 (just the final paragraph mark).
                if (document.Characters.Count <= 1)
                {
                    return false;
                }

                var text = document.Content?.Text;
                // Null, empty or all-whitespace text counts as empty here; the trim below catches
                // characters that IsNullOrWhiteSpace does not treat as whitespace.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }

                // '\a' (character 7) is Word's end-of-cell marker and is not whitespace to .NET.
                // For example, an empty two-cell table yields "\r\a\r\a", which trims to length 0
                // and returns false. Only leading and trailing characters are removed, so any
                // visible text between them keeps the result true.
                var cleaned = text.Trim('\r', '\n', ' ', '\t', '\a');
                return cleaned.Length > 0;
            }
            catch
            {
                return false; // Err on the side of not enforcing
            }
        }
    }
}
