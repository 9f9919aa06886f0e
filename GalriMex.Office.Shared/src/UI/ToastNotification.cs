/*
 * Provides three Windows Forms pieces for document actions. The first is a modal confirmation for
 * marking lifecycle completion, plus a helper that formats who completed it and when. The second
 * is a modal form where the user picks one of four save options from clickable cards. The third is
 * a borderless, topmost notification that appears without taking focus and closes itself after a
 * delay. The choice form stores the selection in Choice before closing, and the notification
 * starts its countdown once shown, then closes and disposes itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GalriMex.Office.Shared.UI
{
    public static class LifecycleCompletionConfirmationDialog
    {
        public static string CompletedDetails(Services.DocumentArchiveLifecycleState state)
        {
            // Returns up to two lines, completed-by then completed-on, skipping each when blank. A
            // null state or two blank fields give an empty string, and TrimEnd removes the
            // trailing line break AppendLine leaves.
            if (state == null) return string.Empty;
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(state.LifecycleCompletedBy)) sb.AppendLine("Completed by: " + state.LifecycleCompletedBy);
            if (!string.IsNullOrWhiteSpace(state.LifecycleCompletedOn)) sb.AppendLine("Completed on: " + state.LifecycleCompletedOn);
            return sb.ToString().TrimEnd();
        }

        public static bool Show()
        {
            // Every control is disposed when ShowDialog returns, so the dialog is rebuilt on each
            // call.
            using (var dialog = new Form())
            using (var icon = new PictureBox())
            using (var titleLabel = new Label())
            using (var messageLabel = new Label())
            using (var cancelButton = new Button())
            using (var completeButton = new Button())
            {
                dialog.Text = "Mark Lifecycle Completed?";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.ClientSize = new Size(500, 225);
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.Font = new Font("Segoe UI", 10f);

                icon.Image = SystemIcons.Warning.ToBitmap();
                icon.Location = new Point(24, 27);
                icon.Size = new Size(32, 32);
                icon.SizeMode = PictureBoxSizeMode.StretchImage;

                titleLabel.Text = "Mark Lifecycle Completed?";
                titleLabel.Font = new Font(dialog.Font, FontStyle.Bold);
                titleLabel.Location = new Point(72, 28);
                titleLabel.Size = new Size(400, 28);

                messageLabel.Text = "This will mark this Document Archive as lifecycle completed. The completed user and current date/time will also be recorded.";
                messageLabel.Location = new Point(72, 69);
                messageLabel.Size = new Size(390, 68);

                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Location = new Point(248, 165);
                cancelButton.Size = new Size(88, 36);

                completeButton.Text = "Mark Completed";
                completeButton.DialogResult = DialogResult.OK;
                completeButton.Location = new Point(346, 165);
                completeButton.Size = new Size(130, 36);
                completeButton.BackColor = Color.FromArgb(13, 148, 136);
                completeButton.ForeColor = Color.White;
                completeButton.FlatStyle = FlatStyle.Flat;
                completeButton.FlatAppearance.BorderSize = 0;

                dialog.Controls.Add(icon);
                dialog.Controls.Add(titleLabel);
                dialog.Controls.Add(messageLabel);
                dialog.Controls.Add(cancelButton);
                dialog.Controls.Add(completeButton);
                // Enter clicks the confirm button and Escape the cancel button. Cancel, Escape and
                // the close box all give a result other than OK, so only confirming returns true.
                dialog.AcceptButton = completeButton;
                dialog.CancelButton = cancelButton;
                return dialog.ShowDialog() == DialogResult.OK;
            }
        }
    }

    public class SaveAsChoiceDialog : Form
    {
        private static readonly Color BrandGreen      = Color.FromArgb(18, 140, 126);
        private static readonly Color BrandGreenHover = Color.FromArgb(15, 116, 104);
        private static readonly Color CardBg          = Color.FromArgb(249, 250, 251);
        private static readonly Color CardHoverBg     = Color.FromArgb(240, 253, 250);
        private static readonly Color BorderColor     = Color.FromArgb(229, 231, 232);
        private static readonly Color BorderHoverColor= Color.FromArgb(18, 140, 126);
        private static readonly Color TitleColor      = Color.FromArgb(17, 24, 39);
        private static readonly Color SubtitleColor   = Color.FromArgb(107, 114, 128);

        /// <summary>
        /// Starts as Cancel, so closing with the title-bar close box reports Cancel. Callers read
        /// this value rather than DialogResult, which none of the handlers set.
        /// </summary>
        public SaveAsChoice Choice { get; private set; } = SaveAsChoice.Cancel;

        public SaveAsChoiceDialog(string documentName, bool isProfiled)
        {
            Text = "Save As Options — CyreZo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(620, 520);

            var lblHeader = new Label
            {
                Text = "Save As Options",
                ForeColor = BrandGreen,
                Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(28, 20)
            };
            Controls.Add(lblHeader);

            var lblDesc = new Label
            {
                Text = "Select how you want to save or archive “" + documentName + "”",
                ForeColor = SubtitleColor,
                Font = new Font("Segoe UI", 9.5f),
                AutoSize = false,
                Location = new Point(28, 52),
                Size = new Size(560, 24)
            };
            Controls.Add(lblDesc);

            // Cards are spaced 94 px apart (82 height plus 12 gap), giving tops of 86, 180, 274
            // and 368. The Cancel button then sits at 86 + 376 + 4 = 466 and ends at 502, inside
            // the 520 px client height. cardHeight must match the 82 px panel height in
            // AddOptionCard.
            int cardTop = 86;
            int cardHeight = 82;
            int cardGap = 12;

            // Only the wording depends on isProfiled. Both variants report UpdateToCyreZo.
            AddOptionCard(cardTop, isProfiled ? "Update to CyreZo" : "Add to CyreZo", isProfiled ? "Update the central CyreZo document with your latest local changes" : "Register and profile this document into CyreZo", "🔄", () =>
            {
                // Each card's action stores its choice before closing the form, so Choice is
                // already set when the form finishes closing.
                Choice = SaveAsChoice.UpdateToCyreZo;
                Close();
            });

            AddOptionCard(cardTop + (cardHeight + cardGap), "Save as New Document", "Create a brand-new CyreZo record and fresh UDIN from this content", "📄", () =>
            {
                Choice = SaveAsChoice.SaveAsNewDocument;
                Close();
            });

            AddOptionCard(cardTop + (cardHeight + cardGap) * 2, "Save as Template", "Save this document as a reusable blueprint template in CyreZo", "📑", () =>
            {
                Choice = SaveAsChoice.SaveAsTemplate;
                Close();
            });

            AddOptionCard(cardTop + (cardHeight + cardGap) * 3, "Save as PDF", "Export a local PDF copy anywhere on your computer (select folder)", "📕", () =>
            {
                Choice = SaveAsChoice.SaveAsPdf;
                Close();
            });

            var btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(488, cardTop + (cardHeight + cardGap) * 4 + 4),
                Size = new Size(100, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = TitleColor,
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = BorderColor;
            btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
            // Cancel sets Choice explicitly and closes; as CancelButton it also responds to
            // Escape.
            btnCancel.Click += (sender, e) =>
            {
                Choice = SaveAsChoice.Cancel;
                Close();
            };
            Controls.Add(btnCancel);
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Builds one clickable card at the given vertical position: an icon, title, description
        /// and arrow on a light panel whose outline and colours change while the pointer is over
        /// it.
        /// </summary>
        private void AddOptionCard(int top, string title, string description, string icon, Action onClick)
        {
            var panel = new Panel
            {
                Location = new Point(28, top),
                Size = new Size(560, 82),
                BackColor = CardBg,
                Cursor = Cursors.Hand
            };

            var iconLabel = new Label
            {
                Text = icon,
                Font = new Font("Segoe UI Emoji", 18f),
                Location = new Point(14, 18),
                Size = new Size(40, 44),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            panel.Controls.Add(iconLabel);

            var titleLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
                ForeColor = TitleColor,
                Location = new Point(62, 14),
                Size = new Size(460, 24),
                Cursor = Cursors.Hand
            };
            panel.Controls.Add(titleLabel);

            var descLabel = new Label
            {
                Text = description,
                Font = new Font("Segoe UI", 9f),
                ForeColor = SubtitleColor,
                Location = new Point(62, 38),
                Size = new Size(480, 34),
                Cursor = Cursors.Hand
            };
            panel.Controls.Add(descLabel);

            var arrowLabel = new Label
            {
                Text = "→",
                Font = new Font("Segoe UI", 14f),
                ForeColor = SubtitleColor,
                Location = new Point(524, 26),
                Size = new Size(26, 30),
                Cursor = Cursors.Hand
            };
            panel.Controls.Add(arrowLabel);

            panel.Paint += (sender, e) =>
            {
                // The outline colour is chosen at paint time from the cursor's actual position, so
                // a repaint after the pointer leaves restores the plain border.
                var outlineColor = panel.ClientRectangle.Contains(panel.PointToClient(Cursor.Position)) ? BorderHoverColor : BorderColor;
                using (var pen = new Pen(outlineColor, 1.5f))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
                }
            };

            // setHover switches the background, title and arrow colours together, then invalidates
            // the panel so the Paint handler redraws the outline to match.
            Action<bool> setHover = null;
            setHover = (hover) =>
            {
                panel.BackColor = hover ? CardHoverBg : CardBg;
                titleLabel.ForeColor = hover ? BrandGreen : TitleColor;
                arrowLabel.ForeColor = hover ? BrandGreen : SubtitleColor;
                panel.Invalidate();
            };

            // Only the panel handles MouseLeave. Moving onto a child label raises the panel's
            // MouseLeave first, then the label's MouseEnter turns hover back on, so the card stays
            // highlighted.
            panel.MouseEnter += (s, e) => setHover(true);
            panel.MouseLeave += (s, e) => setHover(false);
            iconLabel.MouseEnter += (s, e) => setHover(true);
            titleLabel.MouseEnter += (s, e) => setHover(true);
            descLabel.MouseEnter += (s, e) => setHover(true);
            arrowLabel.MouseEnter += (s, e) => setHover(true);

            // Every child forwards Click to the same action, so the whole card surface behaves as
            // one button.
            panel.Click += (s, e) => onClick();
            iconLabel.Click += (s, e) => onClick();
            titleLabel.Click += (s, e) => onClick();
            descLabel.Click += (s, e) => onClick();
            arrowLabel.Click += (s, e) => onClick();

            Controls.Add(panel);
        }
    }

    /// <summary>
    /// A small non-activating pop-up that draws its own rounded card with a check mark, title and
    /// message, and removes itself after its duration.
    /// </summary>
    public class ToastNotification : Form
    {
        private readonly System.Windows.Forms.Timer _timer;
        private readonly string _title;
        private readonly string _message;

        public ToastNotification(string message, string title = "CyreZo", int durationMs = 2500)
        {
            // A null message becomes empty and a null title becomes the default title, so OnPaint
            // never draws a null string.
            _message = message ?? "";
            _title = title ?? "CyreZo";

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;

            Width = 320;
            Height = 70;
            BackColor = Color.White;

            // The toast is centered in the working area of the screen under the cursor, shifted 30
            // px up. On a 1920×1040 working area at the origin, that puts the 320×70 toast at
            // (800, 455).
            var rect = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(
                rect.Left + (rect.Width - Width) / 2,
                rect.Top + (rect.Height - Height) / 2 - 30);

            // Durations below one second are raised to 1000 ms: 500 shows for a second, while 2500
            // stays 2500.
            _timer = new System.Windows.Forms.Timer { Interval = Math.Max(durationMs, 1000) };
            _timer.Tick += (s, e) =>
            {
                // On the first tick the timer stops and is disposed, then the form closes and
                // disposes itself; errors during this cleanup are swallowed.
                _timer.Stop();
                _timer.Dispose();
                try { Close(); Dispose(); } catch { /* Ignore cleanup failures */ }
            };
        }

        /// <summary>
        /// Together with the extended style below, showing the toast leaves keyboard focus in
        /// whatever window had it.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x8000000; // WS_EX_NOACTIVATE
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The countdown starts only once the form is actually shown, not at construction.
            _timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The outline path uses Width-1 and Height-1 so the right and bottom edges of the
            // stroke fall inside the form; corners use a 10 px radius.
            using (var path = GetRoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 10))
            {
                using (var bgBrush = new SolidBrush(Color.White))
                {
                    g.FillPath(bgBrush, path);
                }
                using (var borderPen = new Pen(Color.FromArgb(203, 213, 225), 1.5f))
                {
                    g.DrawPath(borderPen, path);
                }
            }

            // Draw Icon
            var iconRect = new Rectangle(14, 15, 40, 40);
            using (var iconBrush = new SolidBrush(Color.FromArgb(236, 253, 245)))
            {
                g.FillEllipse(iconBrush, iconRect);
            }
            // Two rounded strokes form a check mark inside the 40 px circle drawn above.
            using (var check = new Pen(Color.FromArgb(16, 185, 129), 2.5f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            {
                g.DrawLine(check, 26, 35, 31, 40);
                g.DrawLine(check, 31, 40, 42, 28);
            }

            // Draw Texts
            using (var titleFont = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (var titleBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
            {
                // Title and message are drawn at fixed positions to the right of the icon, title
                // on top.
                g.DrawString(_title, titleFont, titleBrush, 64, 14);
            }
            using (var msgFont = new Font("Segoe UI", 8.5f, FontStyle.Regular))
            using (var msgBrush = new SolidBrush(Color.FromArgb(100, 116, 139)))
            {
                g.DrawString(_message, msgFont, msgBrush, 64, 36);
            }
        }

        private static System.Drawing.Drawing2D.GraphicsPath GetRoundedRect(Rectangle bounds, int radius)
        {
            // Traces four quarter arcs of diameter 2×radius clockwise from the top-left corner,
            // with starting angles 180°, 270°, 0° and 90°, moving the arc box to each corner in
            // turn. CloseFigure joins the arcs with the straight edges.
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            var diameter = radius * 2;
            var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// No reference to the toast is kept because its own timer closes and disposes it. Any
        /// failure to create or show it is written to Trace instead of being thrown.
        /// </summary>
        public static void Show(string message, string title = "CyreZo", int durationMs = 2500)
        {
            try
            {
                var toast = new ToastNotification(message, title, durationMs);
                toast.Show();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ToastNotification] Failed to show toast: " + ex);
            }
        }
    }
}
