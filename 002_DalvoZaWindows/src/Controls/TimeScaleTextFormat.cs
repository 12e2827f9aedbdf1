namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines a standard format for the time scale text.
    /// </summary>
    public enum TimeScaleTextFormat
    {
        /// <summary>
        /// Use the default format associated with the time scale type.
        /// </summary>
        ScaleTypeDefault,

        /// <summary>
        /// DateTime
        /// </summary>
        DateTime,

        /// <summary>
        /// ShortDate
        /// </summary>
        ShortDate,

        /// <summary>
        /// LongDate
        /// </summary>
        LongDate,

        /// <summary>
        /// Hour
        /// </summary>
        Hour,

        /// <summary>
        /// HourLeadingZero
        /// </summary>
        HourLeadingZero,

        /// <summary>
        /// DayOfWeekInitial
        /// </summary>
        DayOfWeekInitial,

        /// <summary>
        /// DayOfWeekTwoInitials
        /// </summary>
        DayOfWeekTwoInitials,

        /// <summary>
        /// DayOfWeekAbbreviation
        /// </summary>
        DayOfWeekAbbreviation,

        /// <summary>
        /// DayOfWeek
        /// </summary>
        DayOfWeek,

        /// <summary>
        /// Day
        /// </summary>
        Day,

        /// <summary>
        /// DayLeadingZero
        /// </summary>
        DayLeadingZero,

        /// <summary>
        /// NumericMonth
        /// </summary>
        NumericMonth,

        /// <summary>
        /// NumericMonthLeadingZero
        /// </summary>
        NumericMonthLeadingZero,

        /// <summary>
        /// MonthAbbreviation
        /// </summary>
        MonthAbbreviation,

        /// <summary>
        /// Month
        /// </summary>
        Month,

        /// <summary>
        /// MonthDay
        /// </summary>
        MonthDay,

        /// <summary>
        /// Year
        /// </summary>
        Year,

        /// <summary>
        /// YearOfCentury
        /// </summary>
        YearOfCentury,

        /// <summary>
        /// YearMonth
        /// </summary>
        YearMonth,

        /// <summary>
        /// Custom format.
        /// </summary>
        Custom
    }
}
