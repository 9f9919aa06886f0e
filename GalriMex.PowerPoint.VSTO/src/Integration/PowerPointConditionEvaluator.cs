using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace GalriMex.PowerPoint.VSTO.Integration
{
    /// <summary>
    /// Evaluates a schema condition (ConditionDefinition: Field, Operator, Value) against the answer
    /// given for its field. Operators: equals, notEquals, greaterThan, lessThan, contains, isEmpty,
    /// isNotEmpty. Values are compared as numbers when both read as numbers, otherwise as text
    /// ignoring case. A missing answer is null, which equals only a null or empty value. An unknown
    /// operator keeps the slides.
    /// </summary>
    public static class PowerPointConditionEvaluator
    {
        public static bool EvaluateCondition(string conditionOperator, object fieldValue, object value)
        {
            switch (conditionOperator)
            {
                case "equals":
                    return Compare(fieldValue, value) == 0;
                case "notEquals":
                    return Compare(fieldValue, value) != 0;
                case "greaterThan":
                    return !IsEmpty(fieldValue) && Compare(fieldValue, value) > 0;
                case "lessThan":
                    return !IsEmpty(fieldValue) && Compare(fieldValue, value) < 0;
                case "contains":
                    return Contains(fieldValue, value);
                case "isEmpty":
                    return IsEmpty(fieldValue);
                case "isNotEmpty":
                    return !IsEmpty(fieldValue);
                default:
                    System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] Unknown condition operator, slides kept: " + conditionOperator);
                    return true;
            }
        }

        private static int Compare(object left, object right)
        {
            string a = Text(left), b = Text(right);
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A list contains an item equal to the value; a text contains the value's text.</summary>
        private static bool Contains(object fieldValue, object value)
        {
            if (fieldValue is IEnumerable items && !(fieldValue is string))
            {
                return items.Cast<object>().Any(item => Compare(item, value) == 0);
            }
            return !IsEmpty(fieldValue) && Text(fieldValue).IndexOf(Text(value), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsEmpty(object value)
        {
            if (value is IEnumerable items && !(value is string)) return !items.Cast<object>().Any();
            return string.IsNullOrWhiteSpace(Text(value));
        }

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
