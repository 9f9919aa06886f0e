// Stand-in for Microsoft.Office.Interop.Word's Range, Find and Selection over a stand-in document's text.
using System;
using System.IO;

namespace Microsoft.Office.Interop.Word
{
    public class Range
    {
        private readonly Document _document;

        internal Range(Document document, int start, int end)
        {
            _document = document;
            Start = start;
            End = end;
        }

        public int Start { get; private set; }
        public int End { get; private set; }

        public string Text
        {
            get => _document.Text.Substring(Start, End - Start);
            set
            {
                string text = value ?? string.Empty;
                _document.Text = _document.Text.Substring(0, Start) + text + _document.Text.Substring(End);
                End = Start + text.Length;
            }
        }

        public Find Find => new Find(this);

        /// <summary>Puts the text of a .docx in place of this range.</summary>
        public void InsertFile(string FileName, object Range = null, object ConfirmConversions = null, object Link = null, object Attachment = null)
        {
            if (!File.Exists(FileName)) throw new System.Runtime.InteropServices.COMException("The file could not be found: " + FileName);
            // Only the text of a .docx package is taken, and the other arguments are ignored; Word
            // also reads other formats and keeps formatting.
            var source = new Document(_document.Application, Path.GetFileName(FileName), Path.GetFullPath(FileName), true);
            Text = source.Text;
        }

        internal string DocumentText => _document.Text;
    }

    public class Find
    {
        private readonly Range _range;

        internal Find(Range range)
        {
            _range = range;
        }

        public Replacement Replacement { get; } = new Replacement();

        public void ClearFormatting() { }

        /// <summary>
        /// Finds FindText in the range (MatchCase honoured) and, with Replace, puts ReplaceWith in
        /// place of the first match (wdReplaceOne) or of every one (wdReplaceAll). True when found.
        /// </summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards,
            ref object MatchSoundsLike, ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format,
            ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl)
        {
            // Only FindText, MatchCase, ReplaceWith and Replace are read; the other options are
            // ignored, and a match leaves the range as it was, where Word moves the range onto the
            // match.
            string find = Convert.ToString(FindText);
            if (string.IsNullOrEmpty(find)) return false;
            var comparison = MatchCase is bool matchCase && matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string text = _range.Text;
            int index = text.IndexOf(find, comparison);
            if (index < 0) return false;

            var mode = Replace is WdReplace replace ? replace : WdReplace.wdReplaceNone;
            if (mode == WdReplace.wdReplaceNone) return true;
            string with = Convert.ToString(ReplaceWith is System.Reflection.Missing ? string.Empty : ReplaceWith) ?? string.Empty;
            var result = new System.Text.StringBuilder();
            int from = 0;
            while (index >= 0)
            {
                result.Append(text, from, index - from).Append(with);
                from = index + find.Length;
                index = mode == WdReplace.wdReplaceAll ? text.IndexOf(find, from, comparison) : -1;
            }
            result.Append(text, from, text.Length - from);
            _range.Text = result.ToString();
            return true;
        }
    }

    public class Replacement
    {
        public void ClearFormatting() { }
    }

    public class Selection
    {
        private readonly Document _document;
        private int _position;

        internal Selection(Document document)
        {
            _document = document;
        }

        /// <summary>Types at the insertion point, which then follows the typed text.</summary>
        public void TypeText(string Text)
        {
            _position = Math.Min(_position, _document.Text.Length);
            new Range(_document, _position, _position).Text = Text;
            _position += (Text ?? string.Empty).Length;
        }
    }
}
