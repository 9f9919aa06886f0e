// Stand-in for VSTO's custom task panes (Microsoft.Office.Tools). A pane shows its UserControl docked
// in a window of its own beside the host, so the control's Load runs when the pane is first shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, title, window);
            _panes.Add(pane);
            return pane;
        }

        /// <summary>Removes the pane and disposes it, as VSTO does.</summary>
        public bool Remove(CustomTaskPane customTaskPane)
        {
            customTaskPane.Dispose();
            return _panes.Remove(customTaskPane);
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            foreach (var pane in _panes) pane.Dispose();
            _panes.Clear();
        }
    }

    public class CustomTaskPane : IDisposable
    {
        private readonly Form _frame;
        private bool _visible;

        internal CustomTaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
            _frame = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(0, 0),
                ClientSize = new Size(300, 600),
                ShowInTaskbar = false
            };
            control.Dock = DockStyle.Fill;
            _frame.Controls.Add(control);
            // Closing the frame hides the pane, as the pane's close button does in Office.
            _frame.FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Visible = false;
            };
        }

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        /// <summary>
        /// DockPosition is only stored here and never moves the frame, unlike Office, which docks
        /// the pane on that side of the window.
        /// </summary>
        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;

        public int Width
        {
            get => _frame.ClientSize.Width;
            set => _frame.ClientSize = new Size(value, _frame.ClientSize.Height);
        }

        public event EventHandler VisibleChanged;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value || _frame.IsDisposed) return;
                _visible = value;
                if (value) _frame.Show(); else _frame.Hide();
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            _visible = false;
            if (!_frame.IsDisposed) _frame.Dispose();
        }
    }
}
