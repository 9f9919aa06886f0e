// Stand-in for Microsoft.Office.Interop.Excel's Sheets, Worksheet and Range over a stand-in workbook's
// cell values (kept per sheet by row and column), with Find/FindNext/Replace over them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public class Sheets : IEnumerable
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();

        public int Count => _sheets.Count;

        /// <summary>
        /// Only numeric indexes work in this stub; Excel also accepts a sheet name.
        /// </summary>
        public object this[object Index] => _sheets[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => _sheets.ToList().GetEnumerator();

        internal void Insert(int index, Worksheet sheet) => _sheets.Insert(index, sheet);

        internal int IndexOf(Worksheet sheet) => _sheets.IndexOf(sheet);
    }

    public class Worksheet
    {
        internal Worksheet(Workbook workbook, string name)
        {
            Workbook = workbook;
            Name = name;
        }

        public string Name { get; }
        internal Workbook Workbook { get; }
        internal SortedDictionary<(int Row, int Column), object> Values { get; } = new SortedDictionary<(int Row, int Column), object>();
        internal (Range Range, string What, bool Whole, bool MatchCase) LastFind { get; set; }
        internal string PartName { get; set; }
        internal string RelationshipId { get; set; }

        public Range Cells => new Range(this, 1, 1, Range.MaxRow, Range.MaxColumn);

        /// <summary>The block from the first to the last cell holding a value; A1 on an empty sheet.</summary>
        public Range UsedRange => Values.Count == 0 ? new Range(this, 1, 1, 1, 1)
            : new Range(this, Values.Keys.Min(k => k.Row), Values.Keys.Min(k => k.Column), Values.Keys.Max(k => k.Row), Values.Keys.Max(k => k.Column));

        /// <summary>Copies the sheet before or after a sheet of any open workbook, renamed "Name (2)" when the name is taken.</summary>
        public void Copy(object Before = null, object After = null)
        {
            // With neither Before nor After this stub fails on a null anchor, whereas Excel copies
            // the sheet into a new workbook.
            var anchor = (Worksheet)(After ?? Before);
            Sheets sheets = anchor.Workbook.Worksheets;
            string name = Name;
            for (int n = 2; sheets.Cast<Worksheet>().Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); n++) name = Name + " (" + n + ")";
            var copy = new Worksheet(anchor.Workbook, name);
            foreach (var cell in Values) copy.Values[cell.Key] = cell.Value;
            sheets.Insert(sheets.IndexOf(anchor) + (After != null ? 1 : 0), copy);
            anchor.Workbook.Saved = false;
        }
    }

    public class Range
    {
        internal const int MaxRow = 1048576;
        internal const int MaxColumn = 16384;

        private readonly Worksheet _sheet;
        private readonly int _top, _left, _bottom, _right;

        internal Range(Worksheet sheet, int top, int left, int bottom, int right)
        {
            _sheet = sheet;
            _top = top;
            _left = left;
            _bottom = bottom;
            _right = right;
        }

        public Range Cells => this;

        public int Count => (_bottom - _top + 1) * (_right - _left + 1);

        /// <summary>Kept on this range only: the stand-in shows and saves values unformatted.</summary>
        public object NumberFormat { get; set; }

        /// <summary>A cell's value (null when empty), or a block's values as a 1-based object[,]; set puts the value in every cell.</summary>
        public object Value2
        {
            get
            {
                if (Count == 1) return _sheet.Values.TryGetValue((_top, _left), out object value) ? value : null;
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { _bottom - _top + 1, _right - _left + 1 }, new[] { 1, 1 });
                foreach (var cell in InRange()) values[cell.Key.Row - _top + 1, cell.Key.Column - _left + 1] = cell.Value;
                return values;
            }
            // An array value is put whole into each cell here, whereas Excel spreads a 2-D array's
            // items over the cells.
            set
            {
                for (int row = _top; row <= _bottom; row++)
                {
                    for (int column = _left; column <= _right; column++)
                    {
                        if (value == null || value as string == string.Empty) _sheet.Values.Remove((row, column));
                        else _sheet.Values[(row, column)] = value;
                    }
                }
                _sheet.Workbook.Saved = false;
            }
        }

        /// <summary>The first matching cell after After (or after the range's first cell), by rows, wrapping round; null when none.</summary>
        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
            object SearchDirection = null, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
        {
            // LookIn, SearchOrder, SearchDirection and the format arguments are ignored, and an
            // omitted LookAt or MatchCase means a part match with no case, unlike Excel, which
            // honours them and keeps the last settings used.
            _sheet.LastFind = (this, Convert.ToString(What), LookAt is XlLookAt at && at == XlLookAt.xlWhole, MatchCase is bool match && match);
            return FindNext(After);
        }

        /// <summary>Repeats the sheet's last Find from the cell after After.</summary>
        public Range FindNext(object After = null)
        {
            var (range, what, whole, matchCase) = _sheet.LastFind;
            var from = After is Range after ? (after._top, after._left) : (range._top, range._left);
            var matches = range.InRange().Where(c => Matches(Text(c.Value), what, whole, matchCase)).Select(c => c.Key).ToList();
            if (matches.Count == 0) return null;
            var key = matches.Where(k => k.CompareTo(from) > 0).DefaultIfEmpty(matches[0]).First();
            return new Range(_sheet, key.Row, key.Column, key.Row, key.Column);
        }

        /// <summary>Replaces What in the text cells of the range (within a cell, or whole cells); true when any cell changed.</summary>
        public bool Replace(object What, object Replacement, object LookAt = null, object SearchOrder = null, object MatchCase = null,
            object MatchByte = null, object SearchFormat = null, object ReplaceFormat = null)
        {
            string what = Convert.ToString(What);
            string with = Convert.ToString(Replacement) ?? string.Empty;
            bool whole = LookAt is XlLookAt at && at == XlLookAt.xlWhole;
            bool matchCase = MatchCase is bool match && match;
            bool replaced = false;
            foreach (var cell in InRange().ToList())
            {
                // Only text cells change in this stub; Excel also replaces inside numbers.
                if (!(cell.Value is string text) || !Matches(text, what, whole, matchCase)) continue;
                _sheet.Values[cell.Key] = whole ? with
                    : Regex.Replace(text, Regex.Escape(what), with.Replace("$", "$$"), matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
                replaced = true;
            }
            if (replaced) _sheet.Workbook.Saved = false;
            return replaced;
        }

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
            object External = null, object RelativeTo = null)
        {
            // Always absolute A1 here because the arguments are ignored, unlike Excel, which
            // honours RowAbsolute, ColumnAbsolute, ReferenceStyle and External.
            return "$" + ColumnName(_left) + "$" + _top + (Count == 1 ? string.Empty : ":$" + ColumnName(_right) + "$" + _bottom);
        }

        internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

        internal static string Address(int row, int column) => ColumnName(column) + row;

        /// <summary>Row and column of an A1 reference.</summary>
        internal static (int Row, int Column) Parse(string reference)
        {
            int column = 0, i = 0;
            for (; i < reference.Length && char.IsLetter(reference[i]); i++) column = column * 26 + char.ToUpperInvariant(reference[i]) - 'A' + 1;
            return (int.Parse(reference.Substring(i), CultureInfo.InvariantCulture), column);
        }

        private static string ColumnName(int column)
        {
            string name = string.Empty;
            for (; column > 0; column = (column - 1) / 26) name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }

        private static bool Matches(string text, string what, bool whole, bool matchCase)
        {
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return !string.IsNullOrEmpty(what) && (whole ? string.Equals(text, what, comparison) : text.IndexOf(what, comparison) >= 0);
        }

        private IEnumerable<KeyValuePair<(int Row, int Column), object>> InRange() =>
            _sheet.Values.Where(c => c.Key.Row >= _top && c.Key.Row <= _bottom && c.Key.Column >= _left && c.Key.Column <= _right);
    }
}
