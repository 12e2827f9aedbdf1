/*
 * Describes working time as a range of weekdays, a daily start and finish, a copied set of
 * non-working intervals and an optional delegate that yields breaks per date. The constructor
 * checks both ranges. Adding breaks later leaves the interval collection alone and replaces the
 * delegate with one that wraps the previous delegate, so breaks accumulate in call order. Two
 * shared profiles, Standard and Continuous, are built on first access, cached in static fields and
 * returned on each later access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DalvoZa.Windows.Data
{
    /// <summary>
    /// Describes a scheduling profile (work week and day start / finish, non-working intervals and their provider).
    /// </summary>
    public class Schedule
    {
        /// <summary>
        /// Caches for the shared Standard and Continuous profiles, created on first access and
        /// never reset.
        /// </summary>
        static Schedule standard;
        static Schedule continuous;

        /// <summary>
        /// Creates a new scheduling profile.
        /// </summary>
        /// <param name="workingWeekStart">The first day of the work week interval: Monday to Sunday. This should be the upper or equal to the start working week day.</param>
        /// <param name="workingWeekFinish">The last day of the work week interval: Monday to Sunday. This should be lower or equal to the working week finish.</param>
        /// <param name="workingDayStart">The first time of the work day interval: can have hours, minutes, seconds and milliseconds.</param>
        /// <param name="workingDayFinish">The finish time of the work day interval: can have hours, minutes, seconds and milliseconds.</param>
        /// <param name="nonworkingIntervals">The collection of non-working intervals.</param>
        /// <param name="nonworkingDayIntervalProvider">The non-working time interval provider delegate. Pass null for it in order to not use any delegate.</param>
        public Schedule(DayOfWeek workingWeekStart, DayOfWeek workingWeekFinish, TimeOfDay workingDayStart, TimeOfDay workingDayFinish, IEnumerable<TimeInterval> nonworkingIntervals = null, NonworkingDayIntervalProvider nonworkingDayIntervalProvider = null)
        {
            // DayOfWeek runs from Sunday as 0 to Saturday as 6, so a week must lie inside that
            // order: Monday to Friday passes, while Friday to Monday throws. Equal days give a
            // one-day week.
            if (workingWeekFinish < workingWeekStart)
                throw new ArgumentOutOfRangeException("workingWeekFinish should be greater or equal than workingWeekStart.");
            // The day must have a positive length; equal start and finish throw, and a day cannot
            // wrap past midnight.
            if (workingDayFinish <= workingDayStart)
                throw new ArgumentOutOfRangeException("workingDayFinish should be greater than workingDayStart.");
            WorkingWeekStart = workingWeekStart;
            WorkingWeekFinish = workingWeekFinish;
            WorkingDayStart = workingDayStart;
            WorkingDayFinish = workingDayFinish;
            // The given intervals are copied into a new collection, so later edits to the source
            // sequence do not show here; null stays null rather than becoming empty.
            NonworkingIntervals = nonworkingIntervals != null ? new ObservableCollection<TimeInterval>(nonworkingIntervals) : null;
            NonworkingDayIntervalProvider = nonworkingDayIntervalProvider;
        }

        /// <summary>
        /// Gets the first day of the work week interval: Monday to Sunday. This should be the upper or equal to the start working week day.
        /// </summary>
        public DayOfWeek WorkingWeekStart { get; internal set; }

        /// <summary>
        /// Gets the last day of the work week interval: Monday to Sunday. This should be lower or equal to the working week finish.
        /// </summary>
        public DayOfWeek WorkingWeekFinish { get; internal set; }

        /// <summary>
        /// Gets the first time of the work day interval: can have hours, minutes, seconds and milliseconds.
        /// </summary>
        public TimeOfDay WorkingDayStart { get; internal set; }

        /// <summary>
        /// Gets the finish time of the work day interval: can have hours, minutes, seconds and milliseconds.
        /// </summary>
        public TimeOfDay WorkingDayFinish { get; internal set; }

        /// <summary>
        /// Gets the collection of non-working intervals.
        /// </summary>
        public ObservableCollection<TimeInterval> NonworkingIntervals { get; internal set; }

        /// <summary>
        /// Gets the non-working time interval provider delegate. null if no delegate is provided.
        /// </summary>
        public NonworkingDayIntervalProvider NonworkingDayIntervalProvider { get; internal set; }

        /// <summary>
        /// Adds new working time breaks.
        /// </summary>
        /// <param name="dayTimeBreaks">The working time breaks expressed as day-time intervals.</param>
        public void AddWorkingDayTimeBreaks(params DayTimeInterval[] dayTimeBreaks)
        {
            // The current delegate is captured before being replaced, so each call layers on top
            // of the previous ones. For example, adding 12:00-13:00 and then 15:00-15:15 makes the
            // provider return the earlier break first and the later one after it, for every date.
            var originalNonworkingDayIntervalProvider = NonworkingDayIntervalProvider;
            NonworkingDayIntervalProvider = date =>
            {
                // With no earlier delegate, the breaks array itself is returned, the same for
                // every date.
                if (originalNonworkingDayIntervalProvider == null)
                    return dayTimeBreaks;
                // Results of the earlier delegate come first and are copied into a new list, so
                // the sequence it returned is not modified.
                var nonworkingIntervals = new List<DayTimeInterval>(originalNonworkingDayIntervalProvider(date));
                nonworkingIntervals.AddRange(dayTimeBreaks);
                return nonworkingIntervals;
            };
        }
        /// <summary>
        /// Adds a new working day time break.
        /// </summary>
        /// <param name="start">The global start of the working break, can have hours, minutes, seconds and milliseconds.</param>
        /// <param name="finish">The global finish of the working break, can have hours, minutes, seconds and milliseconds.</param>
        public void AddWorkingDayTimeBreak(TimeOfDay start, TimeOfDay finish)
        {
            // Delegates to AddWorkingDayTimeBreaks, so a single break chains onto the provider in
            // the same way.
            AddWorkingDayTimeBreaks(new DayTimeInterval(start, finish));
        }

        /// <summary>
        /// Gets a default "standard" scheduling profile (Monday - Friday, 08:00 - 16:00).
        /// </summary>
        public static Schedule Standard
        {
            get
            {
                // Built once and then shared, so breaks added to this instance through
                // AddWorkingDayTimeBreaks are seen by every later caller of Standard.
                if (standard == null)
                    standard = new Schedule(DayOfWeek.Monday, DayOfWeek.Friday, TimeOfDay.Parse("08:00"), TimeOfDay.Parse("16:00"));
                return standard;
            }
        }

        /// <summary>
        /// Gets a default "continuous" scheduling profile (Sunday - Saturday, 00:00.000 - 23:59.99999).
        /// </summary>
        public static Schedule Continuous
        {
            get
            {
                // Sunday to Saturday is the full DayOfWeek range, so it passes the week check, and
                // the day spans from the minimum to the maximum time of day.
                if (continuous == null)
                    continuous = new Schedule(DayOfWeek.Sunday, DayOfWeek.Saturday, TimeOfDay.MinValue, TimeOfDay.MaxValue);
                return continuous;
            }
        }
    }
}
