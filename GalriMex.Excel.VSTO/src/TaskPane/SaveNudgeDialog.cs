/*
 * Shows a fixed-size dialog that offers four answers for an unsaved document, and each answer
 * closes it. Every button and the link store a SaveNudgeChoice in Choice before calling Close(),
 * so Choice holds the answer once the form has closed. Enter maps to the green primary button and
 * Escape to "Not now". Closing from the title bar sets nothing, so Choice keeps its NotNow
 * default.
 */
using System.Drawing;
using System.Windows.Forms;
using GalriMex.Office.Shared.Utilities;

namespace GalriMex.Excel.VSTO.TaskPane
{
    /// <summary>In-app modal (custom WinForms form, NOT a native MessageBox) asking whether
    /// an unsaved document should be saved to CyreZo.</summary>
    public class SaveNudgeDialog : Form
    {
        private static readonly Color BrandGreen = Color.FromArgb(18, 140, 126);
        private static readonly Color BrandGreenHover = Color.FromArgb(15, 116, 104);
        private static readonly Color BodyText = Color.FromArgb(43, 43, 43);
        private static readonly Color MutedText = Color.FromArgb(107, 107, 107);
        private static readonly Color BorderGray = Color.FromArgb(213, 216, 220);

        /// <summary>
        /// NotNow is the default so that a close through the title-bar button or Alt+F4, which runs
        /// no click handler, still reads as "Not now".
        /// </summary>
        public SaveNudgeChoice Choice { get; private set; } = SaveNudgeChoice.NotNow;

        public SaveNudgeDialog(string documentName)
        {
            Text = "CyreZo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            // 520x210 fits the layout. The buttons run from x 28 to 489 (379 + 110), their bottom
            // edge is at y 150 (104 + 46), and the link sits below them at y 166.
            ClientSize = new Size(520, 210);

            // With AutoSize off, the two-line message stays inside a fixed 464x64 box.
            // documentName is inserted exactly as given, so a very long name wraps and is clipped
            // to that box instead of widening the form.
            var body = new Label
            {
                Text = "“" + documentName + "” isn’t saved to CyreZo yet.\nSave it now?",
                ForeColor = BodyText,
                Font = new Font("Segoe UI", 12.5f),
                AutoSize = false,
                Location = new Point(28, 24),
                Size = new Size(464, 64)
            };
            Controls.Add(body);

            var primary = new Button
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

            // The flat style with no border lets the fill color alone mark this as the main
            // action. Hover and press share the darker shade.
            primary.FlatAppearance.BorderSize = 0;
            primary.FlatAppearance.MouseOverBackColor = BrandGreenHover;
            primary.FlatAppearance.MouseDownBackColor = BrandGreenHover;
            // Choice is set before Close() so the value is already in place when the form finishes
            // closing.
            primary.Click += delegate { Choice = SaveNudgeChoice.SaveToCyreZo; Close(); };
            Controls.Add(primary);

            var secondary = new Button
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

            // White buttons on a white form get a 1 px gray border and a light hover fill so they
            // stay visible as buttons.
            secondary.FlatAppearance.BorderSize = 1;
            secondary.FlatAppearance.BorderColor = BorderGray;
            secondary.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
            secondary.Click += delegate { Choice = SaveNudgeChoice.CreateTemplate; Close(); };
            Controls.Add(secondary);

            var tertiary = new Button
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

            tertiary.FlatAppearance.BorderSize = 1;
            tertiary.FlatAppearance.BorderColor = BorderGray;
            tertiary.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
            tertiary.Click += delegate { Choice = SaveNudgeChoice.NotNow; Close(); };
            Controls.Add(tertiary);

            var dontAsk = new LinkLabel
            {
                Text = "Don't ask again for this document",
                AutoSize = true,
                Location = new Point(29, 166),
                Font = new Font("Segoe UI", 10f),
                LinkColor = MutedText,
                ActiveLinkColor = BodyText,
                LinkBehavior = LinkBehavior.HoverUnderline,
                VisitedLinkColor = MutedText
            };
            // The link is the only way to produce DontAskAgain. Like the buttons, it closes the
            // form immediately.
            dontAsk.LinkClicked += delegate { Choice = SaveNudgeChoice.DontAskAgain; Close(); };
            Controls.Add(dontAsk);

            // Enter clicks "Save to CyreZo"; Escape clicks "Not now", which sets NotNow
            // explicitly.
            AcceptButton = primary;
            CancelButton = tertiary;
        }
    }
}
