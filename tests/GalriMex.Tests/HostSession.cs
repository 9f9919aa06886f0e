using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using OfficeHost;

namespace GalriMex.Tests
{
    /// <summary>
    /// An add-in started by the host program as Office starts it, driven with the host's own
    /// commands. All sessions share one UI thread.
    /// </summary>
    public sealed class HostSession : IDisposable
    {
        private static readonly Control UiThread = StartUiThread();

        public HostSession(string app)
        {
            App = HostedApp.Create(app);
            Host = (Host)UiThread.Invoke((Func<Host>)(() =>
            {
                var host = new Host(App);
                host.Start();
                return host;
            }));
        }

        public HostedApp App { get; }
        public Host Host { get; }

        public IReadOnlyList<string> Command(string line) => Host.Command(line);

        /// <summary>Runs code on the UI thread, as the add-in's own code runs.</summary>
        public static T OnUi<T>(Func<T> func) => (T)UiThread.Invoke(func);

        /// <summary>A message from the page; returns the add-in's answer to it.</summary>
        public JObject Page(string json)
        {
            string id = (string)JObject.Parse(json)["id"];
            return Command("page " + json).Where(l => l.StartsWith("page< ")).Select(l => JObject.Parse(l.Substring(6)))
                .FirstOrDefault(m => (string)m["id"] == id) ?? throw new InvalidOperationException("No answer to " + json);
        }

        /// <summary>Clicks a button of the visible pane's own panels by its text.</summary>
        public void ClickInPane(string text) => OnUi(() =>
        {
            IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
            All(App.AddIn.CustomTaskPanes.Single(p => p.Visible).Control).OfType<Button>().Single(b => b.Text == text).PerformClick();
            return true;
        });

        /// <summary>Closes a dialog a failed test left open, so it cannot hold the next test, then quits.</summary>
        public void Dispose()
        {
            OnUi(() => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().Select(f => { f.Close(); return f; }).Count());
            Host.Quit();
        }

        private static Control StartUiThread()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                _ = control.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }
    }
}
