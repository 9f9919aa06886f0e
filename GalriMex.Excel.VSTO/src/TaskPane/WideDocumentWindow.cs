/*
 * Hosts one control that fills a resizable, taskbar-visible window, which is shown maximized
 * through ShowMaximized. Other processes can send it WM_COPYDATA messages. A message that decodes
 * to a route raises RouteActivationRequested, and any other message gets default handling.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GalriMex.Office.Shared.Utilities;

namespace GalriMex.Excel.VSTO.TaskPane
{
    /// <summary>Dedicated full-window wide surface for routes the narrow task pane cannot show
    /// properly (Open, Use a Template, …). A WinForms Form shown maximized (ShowMaximized), with
    /// a normal OS title bar the user can restore. It hosts its own WebView2, so the task pane's
    /// 475px width is never touched.</summary>
    public class WideDocumentWindow : Form
    {
        /// <summary>
        /// The host passes this same title to the CrossProcessSingleWindow lookups, so changing it
        /// changes which window those calls find.
        /// </summary>
        public const string WindowTitle = "CyreZo";

        public event Action<string> RouteActivationRequested;

        private const int WM_COPYDATA = 0x004A;

        public WideDocumentWindow()
        {
            Text = WindowTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            ClientSize = new Size(1020, 680);
            // ClientSize only applies when the user restores the window. MinimumSize stops that
            // restored window from shrinking below 850x560.
            MinimumSize = new Size(850, 560);
            BackColor = NativeThemeUtility.IsDarkThemeActive()
                ? Color.FromArgb(15, 23, 42)
                : Color.White;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try
            {
                // Attribute 3 forces off the DWM transition animations for this window. The return
                // code is ignored, and the catch keeps a failed native call from stopping handle
                // creation.
                int forceDisableTransitions = 1;
                DwmSetWindowAttribute(Handle, DWMWA_TRANSITIONS_FORCEDISABLED, ref forceDisableTransitions, sizeof(int));
            }
            catch
            {
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                // When the payload decodes to a route, the event is raised and Result 1 tells the
                // sender the message was handled. A null result falls through to base processing.
                string route = CrossProcessSingleWindow.TryDecodeRoute(m.LParam);
                if (route != null)
                {
                    RouteActivationRequested?.Invoke(route);
                    m.Result = new IntPtr(1);
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Controls.Clear removes the controls without disposing them, so disposing the hosted
        /// control is left to the caller.
        /// </summary>
        public void ClearHostedControl()
        {
            Controls.Clear();
        }

        public void SetHostedControl(Control control)
        {
            // Clearing first keeps exactly one hosted control in the window. DockStyle.Fill
            // stretches it over the whole client area.
            Controls.Clear();
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
        }

        public void ShowMaximized()
        {
            if (!_shownOnce)
            {
                _shownOnce = true;
                // The state is set before the first Show() so the window appears already
                // maximized.
                WindowState = FormWindowState.Maximized;
                Show();
                BringToFront();
                Activate();
                return;
            }
            // A minimized window is restored before Show(), then maximized again.
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Show();
            WindowState = FormWindowState.Maximized;
            BringToFront();
            Activate();
        }

        /// <summary>
        /// Hide() does not reset this flag, so only the very first call takes the first-show path.
        /// </summary>
        private bool _shownOnce;
    }
}
