using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalriMex.Office.Shared.UI
{
    /// <summary>
    /// The loading spinner: a faint full ring (TrackColor) with a turning arc (SpinnerColor).
    /// </summary>
    public class CircularLoaderControl : Control
    {
        /// <summary>
        /// Each 30 ms tick turns the arc by 10°. A full turn takes 36 ticks, about 1.08 s.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 30 };
        private float _angle;

        public Color SpinnerColor { get; set; } = Color.SeaGreen;
        public Color TrackColor { get; set; } = Color.Gainsboro;
        public float StrokeWidth { get; set; } = 3f;

        public CircularLoaderControl()
        {
            // Double buffering stops flicker on each tick. SupportsTransparentBackColor must be
            // set before BackColor is made Transparent, or WinForms rejects that colour.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            _timer.Tick += (s, e) =>
            {
                // The modulo keeps the angle within [0, 360) however long the spinner runs.
                _angle = (_angle + 10f) % 360f;
                Invalidate();
            };
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The timer runs only while the control is visible, so a hidden spinner triggers no
            // repaints.
            _timer.Enabled = Visible;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The pen is centred on the ellipse edge, so the inset is half the stroke plus 1 px to
            // keep it unclipped. A stroke of 3 gives an inset of 2.5, and a 40 px control draws a
            // 35 px ring.
            float inset = StrokeWidth / 2f + 1f;
            var bounds = new RectangleF(inset, inset, Width - 2 * inset, Height - 2 * inset);
            // Controls too small for the stroke draw nothing.
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            using (var track = new Pen(TrackColor, StrokeWidth))
            using (var arc = new Pen(SpinnerColor, StrokeWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                e.Graphics.DrawEllipse(track, bounds);
                e.Graphics.DrawArc(arc, bounds, _angle, 90f);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
