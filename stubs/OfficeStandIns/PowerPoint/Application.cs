// Stand-in for Microsoft.Office.Interop.PowerPoint: PowerPoint's application, its presentations,
// document windows and selection as plain classes, with the events and enums the add-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_PresentationBeforeSaveEventHandler(Presentation Pres, ref bool Cancel);
    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);

    public class Application
    {
        private int _nextWindowHandle = 0x2000;

        public Application()
        {
            Presentations = new Presentations(this);
        }

        /// <summary>
        /// Version is always 16.0 here, whereas PowerPoint reports the version of the application
        /// that is running.
        /// </summary>
        public string Version => "16.0";
        public string Name => "Microsoft PowerPoint";
        public Presentations Presentations { get; }

        public event EApplication_PresentationBeforeSaveEventHandler PresentationBeforeSave;
        public event EApplication_PresentationCloseEventHandler PresentationClose;

        /// <summary>The presentation of the active window; throws when none is open, as PowerPoint does.</summary>
        public Presentation ActivePresentation => Presentations.Active
            ?? throw new COMException("Application.ActivePresentation : Invalid request.  There is no active presentation.");

        public DocumentWindow ActiveWindow => Presentations.Active?.Windows.Count > 0
            ? Presentations.Active.Windows[1]
            : throw new COMException("Application.ActiveWindow : Invalid request.  There is no currently active document window.");

        /// <summary>
        /// The handles given out here are a counter starting at 0x2000 and stepping by 0x10, not
        /// real window handles as PowerPoint's HWND would be.
        /// </summary>
        internal int NextWindowHandle() => _nextWindowHandle += 0x10;

        /// <summary>PresentationBeforeSave; false when a handler cancelled the save.</summary>
        internal bool RaiseBeforeSave(Presentation presentation)
        {
            bool cancel = false;
            PresentationBeforeSave?.Invoke(presentation, ref cancel);
            return !cancel;
        }

        internal void RaiseClose(Presentation presentation) => PresentationClose?.Invoke(presentation);
    }

    public class Presentations : IEnumerable
    {
        private readonly Application _application;
        private readonly List<Presentation> _presentations = new List<Presentation>();
        private int _untitled;

        internal Presentations(Application application)
        {
            _application = application;
        }

        public int Count => _presentations.Count;

        internal Presentation Active { get; private set; }

        /// <summary>
        /// A missing name or an index out of range throws InvalidOperationException or
        /// ArgumentOutOfRangeException here, not the COMException that PowerPoint raises.
        /// </summary>
        public Presentation this[object index] => index is int i ? _presentations[i - 1] : _presentations.First(p => p.Name == (string)index);

        /// <summary>A new presentation with no slides, from a blank deck's master, layout and theme.</summary>
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            var presentation = new Presentation(_application, "Presentation" + (++_untitled), null, false);
            Track(presentation, WithWindow != MsoTriState.msoFalse);
            return presentation;
        }

        /// <summary>
        /// ReadOnly and WithWindow are honoured, but Untitled is ignored, so the file keeps its
        /// name and path instead of opening as an untitled copy as it does in PowerPoint.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse,
            MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            string path = System.IO.Path.GetFullPath(FileName);
            Presentation open = _presentations.FirstOrDefault(p => string.Equals(p.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                if (open.Windows.Count > 0) open.Windows[1].Activate();
                return open;
            }
            if (!System.IO.File.Exists(path)) throw new COMException("PowerPoint can't open this file: " + path);
            bool readOnly = ReadOnly != MsoTriState.msoFalse
                || (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReadOnly) != 0;
            var presentation = new Presentation(_application, System.IO.Path.GetFileName(path), path, readOnly);
            Track(presentation, WithWindow != MsoTriState.msoFalse);
            return presentation;
        }

        public IEnumerator GetEnumerator() => _presentations.ToList().GetEnumerator();

        private void Track(Presentation presentation, bool withWindow)
        {
            _presentations.Add(presentation);
            if (!withWindow) return;
            presentation.Windows.Add(new DocumentWindow(presentation, _application.NextWindowHandle()));
            Active = presentation;
        }

        internal void Activate(Presentation presentation) => Active = presentation;

        internal void Remove(Presentation presentation)
        {
            _presentations.Remove(presentation);
            if (ReferenceEquals(Active, presentation)) Active = _presentations.LastOrDefault(p => p.Windows.Count > 0);
        }
    }

    public class DocumentWindows : IEnumerable
    {
        private readonly List<DocumentWindow> _windows = new List<DocumentWindow>();

        public int Count => _windows.Count;

        public DocumentWindow this[int index] => _windows[index - 1];

        public IEnumerator GetEnumerator() => _windows.ToList().GetEnumerator();

        internal void Add(DocumentWindow window) => _windows.Add(window);
    }

    public class DocumentWindow
    {
        internal DocumentWindow(Presentation presentation, int hwnd)
        {
            Presentation = presentation;
            HWND = hwnd;
            Selection = new Selection(presentation);
        }

        public int HWND { get; }
        public Presentation Presentation { get; }
        public Selection Selection { get; }

        public void Activate() => Presentation.Application.Presentations.Activate(Presentation);
    }

    /// <summary>What is selected in a window: nothing, a shape, or a caret (with selected characters) in a shape's text.</summary>
    public class Selection
    {
        private readonly Presentation _presentation;
        private Shape _shape;
        private int _start = 1;
        private int _length;

        internal Selection(Presentation presentation)
        {
            _presentation = presentation;
        }

        public PpSelectionType Type { get; private set; } = PpSelectionType.ppSelectionNone;

        public TextRange TextRange => Type == PpSelectionType.ppSelectionText
            ? new TextRange(_shape, _start, _length)
            : throw new COMException("Selection.TextRange : Invalid request.  Nothing appropriate is currently selected.");

        public ShapeRange ShapeRange => Type == PpSelectionType.ppSelectionNone
            ? throw new COMException("Selection.ShapeRange : Invalid request.  Nothing appropriate is currently selected.")
            : new ShapeRange(new[] { _shape });

        /// <summary>
        /// For the host: a person types. With nothing selected they first click into the first shape
        /// with a text frame on the first slide (the caret goes to the end of its text).
        /// </summary>
        public void TypeByUser(string text)
        {
            if (Type != PpSelectionType.ppSelectionText)
            {
                _shape = _presentation.Slides.Cast<Slide>().Take(1).SelectMany(s => s.Shapes.Cast<Shape>())
                    .FirstOrDefault(s => s.HasTextFrame == MsoTriState.msoTrue)
                    ?? throw new COMException("There is no text box to type into.");
                _start = _shape.TextFrame.TextRange.Text.Length + 1;
                _length = 0;
                Type = PpSelectionType.ppSelectionText;
            }
            new TextRange(_shape, _start, _length).Text = text;
            _start += (text ?? string.Empty).Length;
            _length = 0;
        }
    }

    public class ShapeRange : IEnumerable
    {
        private readonly List<Shape> _shapes;

        internal ShapeRange(IEnumerable<Shape> shapes)
        {
            _shapes = shapes.ToList();
        }

        public int Count => _shapes.Count;

        public Shape this[object index] => _shapes[Convert.ToInt32(index) - 1];

        public IEnumerator GetEnumerator() => _shapes.GetEnumerator();
    }

    /// <summary>A print range of ExportAsFixedFormat (the add-in passes none).</summary>
    public class PrintRange
    {
    }

    public enum PpSaveAsFileType { ppSaveAsPresentation = 1, ppSaveAsDefault = 11, ppSaveAsOpenXMLPresentation = 24, ppSaveAsPDF = 32 }
    public enum PpSelectionType { ppSelectionNone = 0, ppSelectionSlides = 1, ppSelectionShapes = 2, ppSelectionText = 3 }
    public enum PpFixedFormatType { ppFixedFormatTypeXPS = 1, ppFixedFormatTypePDF = 2 }
    public enum PpFixedFormatIntent { ppFixedFormatIntentScreen = 1, ppFixedFormatIntentPrint = 2 }
    public enum PpPrintHandoutOrder { ppPrintHandoutVerticalFirst = 1, ppPrintHandoutHorizontalFirst = 2 }
    public enum PpPrintOutputType { ppPrintOutputSlides = 1, ppPrintOutputTwoSlideHandouts = 2, ppPrintOutputNotesPages = 5, ppPrintOutputOutline = 6 }
    public enum PpPrintRangeType { ppPrintAll = 1, ppPrintSelection = 2, ppPrintCurrent = 3, ppPrintSlideRange = 4, ppPrintNamedSlideShow = 5 }
}
