// Stand-in for Microsoft.Office.Interop.Excel: Excel's object model as plain classes. Workbooks live in
// memory (their sheets' cell values and custom properties) and are opened from and saved to real .xlsx
// packages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Models Excel's application, workbooks, windows and dialogs as plain in-memory classes;
    /// unlike Excel, several members give fixed values or ignore their arguments.
    /// </summary>
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public class Application
    {
        private int _nextWindowHandle = 0x2000;

        public Application()
        {
            Workbooks = new Workbooks(this);
            Dialogs = new Dialogs(this);
        }

        /// <summary>
        /// Fixed values here, unlike Excel, whose Version gives the installed version and whose
        /// Hwnd gives its real main window handle.
        /// </summary>
        public string Version => "16.0";
        public int Hwnd => 0x2000;
        public Workbooks Workbooks { get; }
        public Dialogs Dialogs { get; }

        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        /// <summary>The workbook of the active window; null when none is open, as Excel gives it.</summary>
        public Workbook ActiveWorkbook => Workbooks.Active;

        public Window ActiveWindow => ActiveWorkbook?.Windows[1];

        /// <summary>The active cell: A1 of the active workbook's first sheet; null when no workbook is open.</summary>
        public Range ActiveCell => ActiveWorkbook == null ? null : new Range((Worksheet)ActiveWorkbook.Worksheets[1], 1, 1, 1, 1);

        internal int NextWindowHandle() => _nextWindowHandle += 0x10;

        /// <summary>WorkbookBeforeSave; false when a handler cancelled the save.</summary>
        internal bool RaiseBeforeSave(Workbook workbook, bool saveAsUi)
        {
            bool cancel = false;
            WorkbookBeforeSave?.Invoke(workbook, saveAsUi, ref cancel);
            return !cancel;
        }

        internal bool RaiseBeforeClose(Workbook workbook)
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke(workbook, ref cancel);
            return !cancel;
        }
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application _application;
        private readonly List<Workbook> _workbooks = new List<Workbook>();
        // The open workbooks in the order they were last activated, the most recent last, as Excel keeps its windows.
        private readonly List<Workbook> _activationOrder = new List<Workbook>();
        private int _untitled;

        internal Workbooks(Application application)
        {
            _application = application;
        }

        public int Count => _workbooks.Count;

        internal Workbook Active { get; private set; }

        /// <summary>
        /// Template is ignored, unlike Excel, which bases the new workbook on it.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            var workbook = new Workbook(_application, "Book" + (++_untitled), null, false);
            Track(workbook);
            return workbook;
        }

        /// <summary>
        /// Only ReadOnly is read, and a read-only file also opens read-only; the other options are
        /// ignored, unlike Excel, which honours passwords, link updates and the rest.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null,
            object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null,
            object Local = null, object CorruptLoad = null)
        {
            string path = System.IO.Path.GetFullPath(Filename);
            Workbook open = _workbooks.FirstOrDefault(w => string.Equals(w.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                open.Activate();
                return open;
            }
            if (!System.IO.File.Exists(path)) throw new COMException("Sorry, we couldn't find " + path + ".");
            bool readOnly = ReadOnly is bool flag && flag
                || (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReadOnly) != 0;
            var workbook = new Workbook(_application, System.IO.Path.GetFileName(path), path, readOnly);
            Track(workbook);
            return workbook;
        }

        public IEnumerator GetEnumerator() => _workbooks.ToList().GetEnumerator();

        private void Track(Workbook workbook)
        {
            _workbooks.Add(workbook);
            Activate(workbook);
        }

        internal void Activate(Workbook workbook)
        {
            Active = workbook;
            _activationOrder.Remove(workbook);
            _activationOrder.Add(workbook);
        }

        internal void Remove(Workbook workbook)
        {
            _workbooks.Remove(workbook);
            _activationOrder.Remove(workbook);
            if (ReferenceEquals(Active, workbook)) Active = _activationOrder.LastOrDefault();
        }
    }

    public class Window
    {
        internal Window(Workbook workbook, int hwnd)
        {
            Workbook = workbook;
            Hwnd = hwnd;
        }

        public int Hwnd { get; }
        internal Workbook Workbook { get; }

        public void Activate() => Workbook.Activate();
    }

    /// <summary>A workbook's windows: the stand-in gives each workbook one.</summary>
    public class Windows
    {
        private readonly List<Window> _windows;

        internal Windows(Window window)
        {
            _windows = new List<Window> { window };
        }

        public Window this[object Index] => _windows[Convert.ToInt32(Index) - 1];
    }

    public class Dialogs
    {
        private readonly Application _application;

        internal Dialogs(Application application)
        {
            _application = application;
        }

        /// <summary>
        /// Index is ignored and every dialog is Save As, unlike Excel, which gives the dialog that
        /// Index names.
        /// </summary>
        public Dialog this[XlBuiltInDialog Index] => new Dialog(_application);
    }

    public class Dialog
    {
        private readonly Application _application;

        internal Dialog(Application application)
        {
            _application = application;
        }

        /// <summary>
        /// Shows the built-in dialog (the stand-in has Save As only): asks for a file name and saves
        /// the active workbook there as a person's Save As does; false when the person cancelled.
        /// </summary>
        public bool Show()
        {
            Workbook workbook = _application.ActiveWorkbook ?? throw new COMException("No workbook is open.");
            using (var dialog = new SaveFileDialog { Title = "Save As", Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = workbook.Name })
            {
                return dialog.ShowDialog() == DialogResult.OK && workbook.SaveByUser(dialog.FileName);
            }
        }
    }

    public enum XlBuiltInDialog { xlDialogSaveAs = 5 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlLookAt { xlWhole = 1, xlPart = 2 }
    public enum XlSearchOrder { xlByRows = 1 }
    public enum XlFindLookIn { xlValues = -4163 }
    public enum XlSearchDirection { xlNext = 1 }
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlFixedFormatType { xlTypePDF = 0 }
    public enum XlFixedFormatQuality { xlQualityStandard = 0 }
}
