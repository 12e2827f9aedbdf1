/*
 * Lets XAML and TypeDescriptor turn text into a TimeOfDay through TimeOfDay.Parse and back through
 * the value's own ToString. A round trip works only while ToString produces text that Parse
 * accepts. Any other source or destination type goes to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace DalvoZa.Windows.Data
{
    /// <summary>Converts TimeOfDay values to and from strings such as "08:00", for XAML.</summary>
    public class TimeOfDayTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // A value that is not a string, null included, falls through to the base class, which
            // throws for types it cannot convert.
            var text = value as string;
            if (text != null)
                return TimeOfDay.Parse(text);
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is TimeOfDay)
                return value.ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
