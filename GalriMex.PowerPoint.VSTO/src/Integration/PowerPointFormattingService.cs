using System;
using System.Globalization;

namespace GalriMex.PowerPoint.VSTO.Integration
{
    /// <summary>
    /// Turns a table cell's value into its text: with a .NET format string (e.g. "N2") a number or
    /// date is written in it in the user's culture; otherwise, or for any other value, its plain
    /// text. Null gives an empty cell.
    /// </summary>
    public static class PowerPointFormattingService
    {
        public static string FormatValue(object value, string numberFormat)
        {
            if (value == null) return string.Empty;
            if (!string.IsNullOrEmpty(numberFormat) && value is IFormattable formattable)
            {
                return formattable.ToString(numberFormat, CultureInfo.CurrentCulture);
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }
    }
}
