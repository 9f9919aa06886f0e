using System;
using System.Globalization;

namespace GalriMex.PowerPoint.VSTO.Integration
{
    /// <summary>
    /// Turns a table cell's value into its text. A number (or a text that reads as one) or a date is
    /// written with the .NET format string given (e.g. "N2", "C0", "P1", "dd/MM/yyyy") in the user's
    /// culture; without a format, or for any other value, its plain text. Null gives an empty cell.
    /// </summary>
    public static class PowerPointFormattingService
    {
        public static string FormatValue(object value, string numberFormat)
        {
            if (value == null) return string.Empty;
            if (string.IsNullOrEmpty(numberFormat)) return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;

            if (value is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return number.ToString(numberFormat, CultureInfo.CurrentCulture);
            }
            if (value is IFormattable formattable)
            {
                return formattable.ToString(numberFormat, CultureInfo.CurrentCulture);
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }
    }
}
