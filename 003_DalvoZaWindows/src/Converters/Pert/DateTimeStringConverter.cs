/*
 * Converts DateTime values to display strings for bindings and parses edited text back, using the
 * current thread culture for both directions.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace DalvoZa.Windows.Converters.Pert
{
    /// <summary>
    /// Offers conversion to or from strings representing <see cref="DateTime"/> values.
    /// </summary>
    public sealed class DateTimeStringConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return String.Empty;
            var date = (DateTime) value;
            // Without a parameter, the general "g" pattern (short date plus short time) is used.
            var format = parameter != null ? (string) parameter : "g";
            return date.ToString(format);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var s = (string) value;
            if (String.IsNullOrEmpty(s))
                return null;
            s = s.Trim();
            DateTime date;
            // Unparsable text, such as whitespace only, which trims to empty, returns null instead
            // of throwing.
            if (DateTime.TryParse(s, out date))
                return date;
            return null;
        }
    }
}
