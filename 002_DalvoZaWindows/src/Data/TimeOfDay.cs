using System;
using System.ComponentModel;
using System.Globalization;

namespace DalvoZa.Windows.Data
{
    /// <summary>
    /// A time within a day, from MinValue (00:00) to MaxValue (the end of the day, 24:00).
    /// </summary>
    [TypeConverter(typeof(TimeOfDayTypeConverter))]
    public struct TimeOfDay
    {
        private readonly TimeSpan value;

        /// <summary>Gets the start of the day.</summary>
        public static readonly TimeOfDay MinValue = new TimeOfDay(TimeSpan.Zero);

        /// <summary>Gets the end of the day.</summary>
        public static readonly TimeOfDay MaxValue = new TimeOfDay(TimeSpan.FromDays(1));

        /// <summary>Creates a time of day from the time elapsed since midnight.</summary>
        public TimeOfDay(TimeSpan value)
        {
            if (value < TimeSpan.Zero || value > TimeSpan.FromDays(1))
                throw new ArgumentOutOfRangeException("value", "A time of day must be between 00:00 and 24:00.");
            this.value = value;
        }

        /// <summary>Parses a time such as "08:00" or "16:30:15"; "24:00" is the end of the day.</summary>
        public static TimeOfDay Parse(string s)
        {
            if (s != null && s.Trim() == "24:00")
                return MaxValue;
            return new TimeOfDay(TimeSpan.Parse(s, CultureInfo.InvariantCulture));
        }

        /// <summary>Returns the time of day that lies the given span later.</summary>
        public TimeOfDay Add(TimeSpan span)
        {
            return new TimeOfDay(value + span);
        }

        public static explicit operator TimeOfDay(TimeSpan value)
        {
            return new TimeOfDay(value);
        }

        public static implicit operator TimeSpan(TimeOfDay timeOfDay)
        {
            return timeOfDay.value;
        }

        public static TimeSpan operator -(TimeOfDay a, TimeOfDay b)
        {
            return a.value - b.value;
        }

        public static bool operator <(TimeOfDay a, TimeOfDay b)
        {
            return a.value < b.value;
        }

        public static bool operator <=(TimeOfDay a, TimeOfDay b)
        {
            return a.value <= b.value;
        }

        public static bool operator >(TimeOfDay a, TimeOfDay b)
        {
            return a.value > b.value;
        }

        public static bool operator >=(TimeOfDay a, TimeOfDay b)
        {
            return a.value >= b.value;
        }

        public override string ToString()
        {
            return this.value == TimeSpan.FromDays(1) ? "24:00" : this.value.ToString("c", CultureInfo.InvariantCulture);
        }
    }
}
