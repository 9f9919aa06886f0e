// The host program: plays Office's part so that each add-in can be started and used from a
// terminal. It creates the stand-in application, starts the add-in's ThisAddIn as Office does,
// loads its ribbon, runs the WinForms message loop and carries out one command a line from
// standard input on the UI thread (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace OfficeHost
{
    /// <summary>What differs between the hosts: the application, its documents and the add-in.</summary>
    public abstract class HostedApp
    {
        public AddInBase AddIn { get; protected set; }
        public abstract void Start();
        /// <summary>The ribbon id Office passes to GetCustomUI.</summary>
        public abstract string RibbonId { get; }
        public abstract void New();
        public abstract void Open(string path);
        /// <summary>False when an add-in cancelled the save.</summary>
        public abstract bool Save(string saveAsPath);
        public abstract void Close();
        public abstract void Type(string text);
        /// <summary>Name, path, saved flag and custom properties of each open document.</summary>
        public abstract IEnumerable<(string Name, string Path, bool Saved, IDictionary<string, string> Properties)> Documents();

        public static HostedApp Create(string name)
        {
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "word": return new WordHost();
                case "excel": return new ExcelHost();
                case "powerpoint": return new PowerPointHost();
                default: throw new ArgumentException("Usage: OfficeHost.exe excel|word|powerpoint");
            }
        }

        protected static IDictionary<string, string> Read(object customDocumentProperties)
        {
            var result = new SortedDictionary<string, string>();
            foreach (DocumentProperty property in (DocumentProperties)customDocumentProperties)
                result[property.Name] = Convert.ToString(property.Value);
            return result;
        }
    }

    public class Host : IRibbonUI
    {
        private static readonly object OutputLock = new object();
        private readonly HostedApp _app;
        private readonly Control _ui = new Control();
        private IRibbonExtensibility _ribbon;
        private XDocument _ribbonXml;
        private readonly List<string> _posted = new List<string>();
        private readonly List<string> _printed = new List<string>();
        private readonly Action<CoreWebView2, string> _onPosted;
        private readonly Action<CoreWebView2, string> _onNavigated;

        public Host(HostedApp app)
        {
            _app = app;
            _ui.CreateControl();
            _ = _ui.Handle;
            _onPosted = (view, json) =>
            {
                lock (_posted) _posted.Add(json);
                Print("page< " + json);
            };
            _onNavigated = (view, url) => Print("navigate< " + url);
        }

        public void Print(string line)
        {
            lock (OutputLock)
            {
                _printed.Add(line);
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            HostedApp app;
            try { app = HostedApp.Create(args.FirstOrDefault()); }
            catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }

            var host = new Host(app);
            host.Start();
            var reader = new Thread(() =>
            {
                host.ReadCommands();
                host.Quit();
                host._ui.Invoke((Action)Application.Exit);
            }) { IsBackground = true };
            reader.Start();
            Application.Run();
            return 0;
        }

        /// <summary>Starts the add-in as Office does: Startup, then the ribbon and its onLoad.</summary>
        public void Start()
        {
            CoreWebView2.MessagePostedToPage += _onPosted;
            CoreWebView2.Navigated += _onNavigated;

            _app.Start();
            _app.AddIn.OnStartup();
            _ribbon = _app.AddIn.RequestRibbon();
            if (_ribbon != null)
            {
                _ribbonXml = XDocument.Parse(_ribbon.GetCustomUI(_app.RibbonId));
                string onLoad = (string)_ribbonXml.Root.Attribute("onLoad");
                if (onLoad != null) _ribbon.GetType().GetMethod(onLoad).Invoke(_ribbon, new object[] { this });
            }
            Print("started " + _app.AddIn.GetType().FullName);
        }

        private void ReadCommands()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                Command(line);
            }
        }

        /// <summary>Carries out one command line; returns what it printed.</summary>
        public IReadOnlyList<string> Command(string line)
        {
            int space = line.IndexOf(' ');
            int printedBefore;
            lock (OutputLock) printedBefore = _printed.Count;
            Run(space < 0 ? line : line.Substring(0, space), space < 0 ? string.Empty : line.Substring(space + 1).Trim());
            lock (OutputLock) return _printed.Skip(printedBefore).ToList();
        }

        /// <summary>Closes the add-in as Office does on exit: Shutdown.</summary>
        public void Quit()
        {
            _ui.Invoke((Action)(() =>
            {
                _app.AddIn.OnShutdown();
                CoreWebView2.MessagePostedToPage -= _onPosted;
                CoreWebView2.Navigated -= _onNavigated;
            }));
            Print("quit");
        }

        /// <summary>
        /// Runs one command on the UI thread and waits until it is done or has opened a modal
        /// dialog (which the next commands may answer); a page message also waits for its answer.
        /// </summary>
        private void Run(string verb, string rest)
        {
            string waitForId = null;
            int postedBefore;
            lock (_posted) postedBefore = _posted.Count;
            if (verb == "page")
            {
                try { waitForId = (string)JObject.Parse(rest)["id"]; }
                catch (Exception ex) { Print("error< " + ex.Message); return; }
            }

            var done = new ManualResetEventSlim();
            _ui.BeginInvoke((Action)(() =>
            {
                try { Execute(verb, rest); }
                catch (Exception ex) { Print("error< " + (ex is TargetInvocationException t ? t.InnerException : ex).Message); }
                finally { done.Set(); }
            }));

            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                if (done.Wait(100))
                {
                    if (waitForId == null || Answered(waitForId, postedBefore)) break;
                }
                else if (OpenDialog() != null)
                {
                    break;
                }
            }
            Thread.Sleep(200);
            Form dialog = OpenDialog();
            if (dialog != null) Print("dialog< " + DescribeDialog(dialog));
        }

        private bool Answered(string id, int postedBefore)
        {
            lock (_posted)
            {
                return _posted.Skip(postedBefore).Any(json =>
                {
                    try { return (string)JObject.Parse(json)["id"] == id; }
                    catch { return false; }
                });
            }
        }

        private void Execute(string verb, string rest)
        {
            switch (verb)
            {
                case "new": _app.New(); break;
                case "open": _app.Open(rest); break;
                case "save": Print(_app.Save(null) ? "saved" : "save cancelled"); break;
                case "saveas": Print(_app.Save(rest) ? "saved" : "save cancelled"); break;
                case "close": _app.Close(); break;
                case "type": _app.Type(rest); break;
                case "ribbon": Ribbon(rest.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries)); break;
                case "page": PageView().CoreWebView2.ReceiveFromPage(rest); break;
                case "dialog": Dialog(rest); break;
                case "state": State(); break;
                default: Print("error< unknown command: " + verb); break;
            }
        }

        /// <summary>A ribbon callback invoked by name, as Office does; the control's id and tag come from the ribbon XML unless given.</summary>
        private void Ribbon(string[] words)
        {
            if (words.Length == 0) throw new ArgumentException("ribbon CALLBACK [CONTROL_ID [TAG]]");
            MethodInfo method = _ribbon?.GetType().GetMethod(words[0]) ?? throw new ArgumentException("No ribbon callback " + words[0]);
            XElement element = _ribbonXml?.Descendants().FirstOrDefault(e =>
                words.Length > 1 ? (string)e.Attribute("id") == words[1] : e.Attributes().Any(a => a.Value == words[0]));
            var control = new RibbonControl(
                words.Length > 1 ? words[1] : (string)element?.Attribute("id") ?? (string)element?.Attribute("idMso"),
                words.Length > 2 ? words[2] : (string)element?.Attribute("tag"));
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = parameters.Length == 2 ? new object[] { control, false } : new object[] { control };
            object result = method.Invoke(_ribbon, arguments);
            if (parameters.Length == 2) Print("ribbon< cancelDefault=" + arguments[1]);
            else if (method.ReturnType != typeof(void)) Print("ribbon< " + result);
        }

        /// <summary>The WebView2 of the visible pane, else of the visible wide window, else of a hidden page.</summary>
        private WebView2 PageView()
        {
            foreach (CustomTaskPane pane in _app.AddIn.CustomTaskPanes)
            {
                WebView2 view = pane.Visible ? FindView(pane.Control) : null;
                if (view?.CoreWebView2 != null) return view;
            }
            // Else the visible wide window, else a page the add-in keeps loaded out of sight (Word's
            // session probe), e.g. with no document open.
            foreach (Form form in Application.OpenForms.Cast<Form>().OrderByDescending(f => f.Visible && f.GetType().Name == "WideDocumentWindow"))
            {
                WebView2 view = FindView(form);
                if (view?.CoreWebView2 != null) return view;
            }
            throw new InvalidOperationException("No page is shown: open the pane first.");
        }

        private static WebView2 FindView(Control parent)
        {
            if (parent is WebView2 view) return view;
            return parent.Controls.Cast<Control>().Select(FindView).FirstOrDefault(v => v != null);
        }

        private void State()
        {
            foreach (var document in _app.Documents())
            {
                Print($"document {document.Name} | {document.Path} | saved={document.Saved} | "
                    + JObject.FromObject(document.Properties).ToString(Newtonsoft.Json.Formatting.None));
            }
            foreach (CustomTaskPane pane in _app.AddIn.CustomTaskPanes)
            {
                Print($"pane {pane.Title} | visible={pane.Visible} | width={pane.Width} | url={FindView(pane.Control)?.CoreWebView2?.Source}");
            }
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "WideDocumentWindow"))
            {
                Print($"wide {form.Text} | visible={form.Visible} | width={form.Width} | url={FindView(form)?.CoreWebView2?.Source}");
            }
        }

        private Form OpenDialog()
        {
            return (Form)_ui.Invoke((Func<Form>)ModalDialog);
        }

        private static Form ModalDialog() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);

        private static string DescribeDialog(Form dialog)
        {
            // Mono's MessageBox draws its text itself, so the text is read from its field.
            string message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog) as string;
            var texts = new[] { message?.Replace('\n', ' ') }.Concat(Clickable(dialog).Select(c => c.Text)).Where(t => !string.IsNullOrWhiteSpace(t));
            return dialog.Text + " | " + string.Join(" | ", texts);
        }

        private static IEnumerable<Control> Clickable(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Button || child is Label || child is LinkLabel) yield return child;
                foreach (Control inner in Clickable(child)) yield return inner;
            }
        }

        /// <summary>Answers the open modal dialog: "click TEXT" clicks a button or card by its text; "text VALUE" fills its focused (else first) text box.</summary>
        private void Dialog(string rest)
        {
            Form dialog = ModalDialog() ?? throw new InvalidOperationException("No dialog is open.");
            if (rest.Length == 0) return; // "dialog" alone: the open one is printed after the command
            if (rest.StartsWith("text "))
            {
                // The focused box, else the first one can type in (Mono's file dialogs put a folder list first).
                Control box = All(dialog).Where(c => c is TextBox || c is ComboBox combo && combo.DropDownStyle != ComboBoxStyle.DropDownList)
                    .OrderByDescending(c => c.Focused).First();
                box.Text = rest.Substring(5);
                return;
            }
            string text = rest.StartsWith("click ") ? rest.Substring(6) : rest;
            Control target = Clickable(dialog).FirstOrDefault(c => string.Equals(c.Text, text, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("The dialog has nothing called " + text);
            if (target is Button button) button.PerformClick();
            else typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { EventArgs.Empty });
        }

        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        void IRibbonUI.Invalidate() => Print("ribbon< invalidate");

        void IRibbonUI.InvalidateControl(string ControlID) => Print("ribbon< invalidate " + ControlID);

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag)
            {
                Id = id;
                Tag = tag;
            }

            public string Id { get; }
            public string Tag { get; }
            public object Context => null;
        }
    }
}
