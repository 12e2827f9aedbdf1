/*
 * Wraps a DateTime whose time of day is always cut to midnight, giving a calendar-date value that
 * converts implicitly to and from DateTime. Construction, conversion, parsing and Today all pass
 * through the DateTime constructor, which keeps the stored value truncated. Arithmetic, component
 * properties and formatting forward to the stored DateTime. Most arithmetic returns a DateTime
 * rather than a Date, so a time of day survives until the result is assigned back to a Date.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DalvoZa.Windows.Data
{
	[Serializable, ComVisible(true)]
	public struct Date : IEquatable<Date>, IComparable<Date>, IComparable, IFormattable
	{
		/// <summary>
		/// Holds midnight of the represented day; a default Date holds DateTime.MinValue.
		/// </summary>
		private DateTime date;

		public Date(DateTime date)
		{
			// Truncates the time: a DateTime at 15:30 becomes 00:00 of the same day, and its Kind
			// is kept.
			this.date = date.Date;
		}

		public DateTime ToDateTime()
		{
			return this.date;
		}

		public static implicit operator DateTime(Date date)
		{
			return date.ToDateTime();
		}

		/// <summary>
		/// Implicit, so any DateTime passed where a Date is expected silently loses its time of
		/// day.
		/// </summary>
		public static implicit operator Date(DateTime date)
		{
			return new Date(date);
		}

		public Date(int year, int month, int day) : this(new DateTime(year, month, day)) { }

		public Date(int year, int month, int day, Calendar calendar) : this(new DateTime(year, month, day, calendar)) { }

		/// <summary>
		/// The Add methods return a DateTime, so AddHours(6) yields 06:00 of this day; only
		/// converting the result back to Date drops the hours.
		/// </summary>
		public System.DateTime Add(TimeSpan value)
		{
			return this.date.Add(value);
		}

		public System.DateTime AddDays(double value)
		{
			return this.date.AddDays(value);
		}

		public System.DateTime AddHours(double value)
		{
			return this.date.AddHours(value);
		}

		public System.DateTime AddMilliseconds(double value)
		{
			return this.date.AddMilliseconds(value);
		}

		public System.DateTime AddMinutes(double value)
		{
			return this.date.AddMinutes(value);
		}

		public System.DateTime AddMonths(int value)
		{
			return this.date.AddMonths(value);
		}

		public System.DateTime AddSeconds(double value)
		{
			return this.date.AddSeconds(value);
		}

		public System.DateTime AddTicks(long value)
		{
			return this.date.AddTicks(value);
		}

		public System.DateTime AddYears(int value)
		{
			return this.date.AddYears(value);
		}

		public static int Compare(Date d1, Date d2)
		{
			return DateTime.Compare(d1.date, d2.date);
		}

		public int CompareTo(Date value)
		{
			return this.date.CompareTo(value.date);
		}

		/// <summary>
		/// A Date compares by its stored value. Any other object goes to DateTime.CompareTo, which
		/// accepts a DateTime and throws ArgumentException for other types.
		/// </summary>
		public int CompareTo(object value)
		{
			if (value == null)
				return 1;
			if (value is Date)
				return this.CompareTo((Date)value);
			return this.date.CompareTo(value);
		}

		public static int DaysInMonth(int year, int month)
		{
			return DateTime.DaysInMonth(year, month);
		}

		public int Day
		{
			get { return this.date.Day; }
		}

		public DayOfWeek DayOfWeek
		{
			get { return this.date.DayOfWeek; }
		}

		public int DayOfYear
		{
			get { return this.date.DayOfYear; }
		}

		public bool Equals(Date value)
		{
			return this.date.Equals(value.date);
		}

		/// <summary>
		/// A DateTime argument equals this Date only when it is exactly midnight of the same day.
		/// </summary>
		public override bool Equals(object value)
		{
			if (value == null)
				return false;
			if (value is Date)
				return this.Equals((Date)value);
			return this.date.Equals(value);
		}

		/// <summary>
		/// Both arguments go through the implicit conversion to DateTime before being compared.
		/// </summary>
		public static bool Equals(Date d1, Date d2)
		{
			return DateTime.Equals(d1, d2);
		}

		public override int GetHashCode()
		{
			return this.date.GetHashCode();
		}

		public static bool IsLeapYear(int year)
		{
			return DateTime.IsLeapYear(year);
		}

		public int Month
		{
			get { return this.date.Month; }
		}

		public int Year
		{
			get { return this.date.Year; }
		}

		public static readonly Date MaxValue = new Date(DateTime.MaxValue);

		public static readonly Date MinValue = new Date(DateTime.MinValue);

		public static Date Parse(string s)
		{
			return new Date(DateTime.Parse(s));
		}

		public static Date Parse(string s, IFormatProvider provider)
		{
			return new Date(DateTime.Parse(s, provider));
		}

		public static Date Parse(string s, IFormatProvider provider, System.Globalization.DateTimeStyles styles)
		{
			return new Date(DateTime.Parse(s, provider, styles));
		}

		public static Date ParseExact(string s, string format, IFormatProvider provider)
		{
			return new Date(DateTime.ParseExact(s, format, provider));
		}

		public static Date ParseExact(string s, string format, System.IFormatProvider provider, System.Globalization.DateTimeStyles styles)
		{
			return new Date(DateTime.ParseExact(s, format, provider, styles));
		}

		public static Date ParseExact(string s, string[] formats, System.IFormatProvider provider, System.Globalization.DateTimeStyles styles)
		{
			return new Date(DateTime.ParseExact(s, formats, provider, styles));
		}

		public DateTime Subtract(TimeSpan value)
		{
			return this.date.Subtract(value);
		}

		public TimeSpan Subtract(DateTime value)
		{
			return this.date.Subtract(value);
		}

		public static Date Today
		{
			get { return new Date(DateTime.Today); }
		}

		public string ToLongDateString()
		{
			return this.date.ToLongDateString();
		}

		public string ToShortDateString()
		{
			return this.date.ToShortDateString();
		}

		public override string ToString()
		{
			return this.date.ToString();
		}

		public string ToString(IFormatProvider provider)
		{
			return this.date.ToString(provider);
		}

		public string ToString(string format)
		{
			return this.date.ToString(format);
		}

		public string ToString(string format, IFormatProvider provider)
		{
			return this.date.ToString(format, provider);
		}

		/// <summary>
		/// On failure DateTime.TryParse leaves MinValue, so result becomes Date.MinValue and the
		/// caller must check the return value.
		/// </summary>
		public static bool TryParse(string s, out Date result)
		{
			var bResult = DateTime.TryParse(s, out DateTime d);
			result = new Date(d);
			return bResult;
		}

		public static bool TryParse(string s, IFormatProvider provider, System.Globalization.DateTimeStyles styles, out Date result)
		{
			var bResult = DateTime.TryParse(s, provider, styles, out DateTime d);
			result = new Date(d);
			return bResult;
		}

		public static bool TryParseExact(string s, string format, System.IFormatProvider provider, System.Globalization.DateTimeStyles styles, out Date result)
		{
			var bResult = DateTime.TryParseExact(s, format, provider, styles, out DateTime d);
			result = new Date(d);
			return bResult;
		}

		public static bool TryParseExact(string s, string[] formats, System.IFormatProvider provider, System.Globalization.DateTimeStyles styles, out Date result)
		{
			var bResult = DateTime.TryParseExact(s, formats, provider, styles, out DateTime d);
			result = new Date(d);
			return bResult;
		}

		public static DateTime operator +(Date d, TimeSpan t)
		{
			return d.date + t;
		}

		/// <summary>
		/// Comparisons take a DateTime on the right, and a Date placed there converts implicitly.
		/// Since the left side is midnight, a Date compared with 09:00 of the same day is less and
		/// not equal.
		/// </summary>
		public static bool operator ==(Date d1, DateTime d2)
		{
			return d1.date == d2;
		}

		public static bool operator !=(Date d1, DateTime d2)
		{
			return d1.date != d2;
		}

		public static bool operator >(Date d1, DateTime d2)
		{
			return d1.date > d2;
		}

		public static bool operator >=(Date d1, DateTime d2)
		{
			return d1.date >= d2;
		}

		public static bool operator <(Date d1, DateTime d2)
		{
			return d1.date < d2;
		}

		public static bool operator <=(Date d1, DateTime d2)
		{
			return d1.date <= d2;
		}

		/// <summary>
		/// Subtracting a DateTime gives the span from it to this day's midnight, so 18:00 of the
		/// previous day yields 6 hours.
		/// </summary>
		public static TimeSpan operator -(Date d1, DateTime d2)
		{
			return d1.date - d2;
		}

		public static DateTime operator -(Date d, TimeSpan t)
		{
			return d.date - t;
		}
	}
}
