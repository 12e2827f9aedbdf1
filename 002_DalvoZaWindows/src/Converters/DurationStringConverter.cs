using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace DalvoZa.Windows.Converters
{
    /// <summary>Converts instances of TimeSpan class to and from string values.</summary>
    public sealed class DurationStringConverter : IValueConverter
    {
        /// <summary>Converts a value to a string.</summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return String.Empty;

            // Non-null values must be TimeSpan, otherwise the cast throws InvalidCastException.
            var duration = (TimeSpan)value;
            double timeValue = duration.TotalHours;
            // The parameter is a numeric format string, optionally followed by "/" and the number
            // of hours in one display unit, such as "0.##d/8" for eight-hour days.
            string format = parameter != null ? (string)parameter : "0.##h";
            var targetSeparator = format.IndexOf('/');
            if (targetSeparator >= 0)
            {
                var formatHourValue = Double.Parse(format.Substring(targetSeparator + 1));
                // Example: with "0.##d/8", 20 hours become 2.5, shown as "2.5d".
                timeValue /= formatHourValue;
                format = format.Substring(0, targetSeparator);
            }
            // The current thread culture is used; the culture argument is ignored.
            return timeValue.ToString(format);
        }

        /// <summary>Converts a string to a value.</summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = (string)value;
            // Null or empty text yields a null duration, not zero.
            if (String.IsNullOrEmpty(str))
                return null;
            str = str.Trim();

            // Parse the argument and prepare it for conversion.
            string format = parameter != null ? (string)parameter : "0.##h";
            var targetSeparator = format.IndexOf('/');
            double formatHourValue = 1d;
            if (targetSeparator >= 0)
            {
                formatHourValue = Double.Parse(format.Substring(targetSeparator + 1));
                format = format.Substring(0, targetSeparator);
            }
            string suffix = "h";
            // The suffix is the last letter of the format, so "0.##d" strips "d"; a format without
            // a letter still strips "h".
            if (Char.IsLetter(format, format.Length - 1))
                suffix = format.Substring(format.Length - 1);
            // The suffix match is case-sensitive, so "2H" keeps its letter and fails to parse.
            if (str.EndsWith(suffix))
                str = str.Substring(0, str.Length - suffix.Length);

            double timeValue;
            if (Double.TryParse(str, out timeValue))
                return TimeSpan.FromHours(timeValue * formatHourValue);

            // Unparsable text returns null instead of throwing.
            return null;
        }
    }
}
