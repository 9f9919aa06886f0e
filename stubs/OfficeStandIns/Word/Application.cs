// Stand-in for Microsoft.Office.Interop.Word: Word's object model as plain classes. Documents live in
// memory (their text and custom properties) and are opened from and saved to real .docx packages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);

    public class Application
    {
        private int _nextWindowHandle = 0x1000;

        public Application()
        {
            Documents = new Documents(this);
        }

        /// <summary>
        /// Version is fixed at "16.0" in this stub; Word reports the version that is installed.
        /// </summary>
        public string Version => "16.0";
        public Documents Documents { get; }

        public event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;

        /// <summary>The document of the active window; throws when none is open, as Word does.</summary>
        public Document ActiveDocument => Documents.Active ?? throw new COMException("This command is not available because no document is open.");

        public Window ActiveWindow => ActiveDocument.ActiveWindow;

        public Selection Selection => ActiveWindow.Selection;

        /// <summary>
        /// Handles here are counters, 0x1010 first and 0x10 more each time, not real window handles
        /// as in Word.
        /// </summary>
        internal int NextWindowHandle() => _nextWindowHandle += 0x10;

        /// <summary>DocumentBeforeSave; false when a handler cancelled the save.</summary>
        internal bool RaiseBeforeSave(Document document, bool saveAsUi)
        {
            bool cancel = false;
            DocumentBeforeSave?.Invoke(document, ref saveAsUi, ref cancel);
            return !cancel;
        }

        internal bool RaiseBeforeClose(Document document)
        {
            bool cancel = false;
            DocumentBeforeClose?.Invoke(document, ref cancel);
            return !cancel;
        }
    }

    public class Documents : IEnumerable
    {
        private readonly Application _application;
        private readonly List<Document> _documents = new List<Document>();
        private int _untitled;

        internal Documents(Application application)
        {
            _application = application;
        }

        public int Count => _documents.Count;

        internal Document Active { get; private set; }

        public Document Add() => Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible) =>
            Add(Template, NewTemplate, DocumentType, Visible);

        /// <summary>
        /// All four arguments are ignored here, so every call gives an empty document named
        /// Document1, Document2 and so on; Word builds it from the template given.
        /// </summary>
        public Document Add(object Template, object NewTemplate = null, object DocumentType = null, object Visible = null)
        {
            var document = new Document(_application, "Document" + (++_untitled), null, false);
            Track(document);
            return document;
        }

        /// <summary>
        /// Only FileName and ReadOnly are used; the password, conversion, format, encoding and
        /// visibility arguments Word honours are ignored.
        /// </summary>
        public Document Open(object FileName, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null)
        {
            string path = System.IO.Path.GetFullPath(Convert.ToString(FileName));
            Document open = _documents.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                open.Activate();
                return open;
            }
            if (!System.IO.File.Exists(path)) throw new COMException("Sorry, we couldn't find your file. (" + path + ")");
            bool readOnly = ReadOnly is bool flag && flag
                || (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReadOnly) != 0;
            var document = new Document(_application, System.IO.Path.GetFileName(path), path, readOnly);
            Track(document);
            return document;
        }

        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();

        private void Track(Document document)
        {
            _documents.Add(document);
            Activate(document);
        }

        internal void Activate(Document document)
        {
            Active = document;
        }

        internal void Remove(Document document)
        {
            _documents.Remove(document);
            if (ReferenceEquals(Active, document)) Active = _documents.LastOrDefault();
        }
    }

    public class Window
    {
        internal Window(Document document, int hwnd)
        {
            Document = document;
            Hwnd = hwnd;
            Selection = new Selection(document);
        }

        public int Hwnd { get; }
        public Document Document { get; }
        public Selection Selection { get; }

        public void Activate() => Document.Activate();
    }

    public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdPromptToSaveChanges = -2, wdSaveChanges = -1 }
    public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1, wdFindAsk = 2 }
    public enum WdReplace { wdReplaceNone = 0, wdReplaceOne = 1, wdReplaceAll = 2 }
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
}
