/*
 * Tests the Part002 working-time types: Schedule's argument checks, copying and standard profiles,
 * how working-day breaks reach NonworkingDayIntervalProvider, and the range rules and arithmetic
 * of TimeInterval, DayTimeInterval and Date.
 */
extern alias Part002;
using System;
using System.Linq;
using Part002::DalvoZa.Windows.Data;
using Xunit;

namespace DalvoZa.Tests
{
    public class ScheduleTests
    {
        [Fact]
        public void ConstructorRejectsAnEmptyWeekOrDay()
        {
            // A week whose start day comes after its finish day is rejected, and so is a day whose
            // finish is at or before its start; equal week days are allowed, so a one-day week is
            // valid.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Schedule(DayOfWeek.Friday, DayOfWeek.Monday, TimeOfDay.Parse("08:00"), TimeOfDay.Parse("16:00")));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Schedule(DayOfWeek.Monday, DayOfWeek.Friday, TimeOfDay.Parse("16:00"), TimeOfDay.Parse("08:00")));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Schedule(DayOfWeek.Monday, DayOfWeek.Friday, TimeOfDay.Parse("08:00"), TimeOfDay.Parse("08:00")));
            var oneDay = new Schedule(DayOfWeek.Wednesday, DayOfWeek.Wednesday, TimeOfDay.Parse("08:00"), TimeOfDay.Parse("08:01"));
            // Without holidays or breaks both properties stay null rather than empty.
            Assert.Null(oneDay.NonworkingIntervals);
            Assert.Null(oneDay.NonworkingDayIntervalProvider);
        }

        [Fact]
        public void CopiesTheNonworkingIntervalsGiven()
        {
            var holidays = new[] { new TimeInterval(new DateTime(2026, 12, 25), TimeSpan.FromDays(1)) };
            var schedule = new Schedule(DayOfWeek.Monday, DayOfWeek.Friday, TimeOfDay.Parse("08:00"), TimeOfDay.Parse("16:00"), holidays);
            Assert.Equal(holidays, schedule.NonworkingIntervals);
            // Clearing the caller's array slot must not reach the schedule, which shows the
            // constructor kept its own copy.
            holidays[0] = null;
            Assert.NotNull(schedule.NonworkingIntervals[0]);
        }

        [Fact]
        public void StandardAndContinuousProfiles()
        {
            var standard = Schedule.Standard;
            Assert.Equal(DayOfWeek.Monday, standard.WorkingWeekStart);
            Assert.Equal(DayOfWeek.Friday, standard.WorkingWeekFinish);
            Assert.Equal(TimeSpan.FromHours(8), (TimeSpan)standard.WorkingDayStart);
            Assert.Equal(TimeSpan.FromHours(16), (TimeSpan)standard.WorkingDayFinish);
            // Two reads of Standard give one instance.
            Assert.Same(standard, Schedule.Standard);
            var continuous = Schedule.Continuous;
            Assert.Equal(DayOfWeek.Sunday, continuous.WorkingWeekStart);
            Assert.Equal(DayOfWeek.Saturday, continuous.WorkingWeekFinish);
            // Continuous covers every day, Sunday to Saturday, and a working day exactly one day
            // long.
            Assert.Equal(TimeSpan.FromDays(1), continuous.WorkingDayFinish - continuous.WorkingDayStart);
        }

        [Fact]
        public void WorkingBreaksFeedTheDayIntervalProvider()
        {
            var schedule = new Schedule(DayOfWeek.Monday, DayOfWeek.Friday, TimeOfDay.Parse("08:00"), TimeOfDay.Parse("17:00"));
            schedule.AddWorkingDayTimeBreak(TimeOfDay.Parse("12:00"), TimeOfDay.Parse("13:00"));
            // The date is a Monday, inside the Monday to Friday week, so the provider returns the
            // lunch break alone as a one-hour nonworking interval from 12:00.
            var lunch = schedule.NonworkingDayIntervalProvider(new Date(2026, 3, 2)).Single();
            Assert.Equal(TimeSpan.FromHours(12), (TimeSpan)lunch.Start);
            Assert.Equal(TimeSpan.FromHours(1), lunch.Duration);

            schedule.AddWorkingDayTimeBreaks(new DayTimeInterval(TimeOfDay.Parse("10:00"), TimeOfDay.Parse("10:15")), new DayTimeInterval(TimeOfDay.Parse("15:00"), TimeOfDay.Parse("15:15")));
            var breaks = schedule.NonworkingDayIntervalProvider(new Date(2026, 3, 3)).ToList();
            // Breaks come back in the order they were added, lunch first, not sorted by start; the
            // next day, a Tuesday, gets the same breaks.
            Assert.Equal(new[] { 12d, 10d, 15d }, breaks.Select(b => ((TimeSpan)b.Start).TotalHours));
        }

        [Fact]
        public void IntervalsRejectAFinishBeforeTheStart()
        {
            var start = new DateTime(2026, 3, 2, 8, 0, 0);
            Assert.Equal(TimeSpan.FromHours(2), new TimeInterval(start, start.AddHours(2)).Duration);
            Assert.Equal(start.AddHours(3), new TimeInterval(start, TimeSpan.FromHours(3)).Finish);
            Assert.Equal(TimeSpan.Zero, new TimeInterval(start, start).Duration);
            // A one-tick negative span throws whether given as a finish or as a duration, while a
            // zero-length interval is allowed.
            Assert.Throws<InvalidOperationException>(() => new TimeInterval(start, start.AddTicks(-1)));
            Assert.Throws<InvalidOperationException>(() => new TimeInterval(start, TimeSpan.FromTicks(-1)));

            Assert.Equal(TimeSpan.FromMinutes(30), new DayTimeInterval(TimeOfDay.Parse("12:00"), TimeOfDay.Parse("12:30")).Duration);
            Assert.Equal(TimeSpan.Zero, new DayTimeInterval(TimeOfDay.Parse("12:00"), TimeOfDay.Parse("12:00")).Duration);
            Assert.Throws<InvalidOperationException>(() => new DayTimeInterval(TimeOfDay.Parse("12:30"), TimeOfDay.Parse("12:00")));
        }

        [Fact]
        public void DateKeepsOnlyTheDay()
        {
            var date = new Date(new DateTime(2026, 3, 2, 10, 30, 0));
            Assert.Equal(new DateTime(2026, 3, 2), (DateTime)date);
            Assert.Equal(new Date(2026, 3, 2), date);
            // Equals with a DateTime matches only a value at midnight, yet comparison treats the
            // date as midnight, so it is earlier than one second past.
            Assert.True(date.Equals((object)new DateTime(2026, 3, 2)));
            Assert.False(date.Equals((object)new DateTime(2026, 3, 2, 10, 30, 0)));
            Assert.True(date < new DateTime(2026, 3, 2, 0, 0, 1));
            Assert.True(new Date(2026, 3, 1).CompareTo(date) < 0);
            Assert.Equal(new DateTime(2026, 3, 2, 8, 0, 0), date + TimeSpan.FromHours(8));
            Date parsed;
            // TryParse drops the time part of the text, giving the same day as date.
            Assert.True(Date.TryParse("2026-03-02 17:45", out parsed));
            Assert.Equal(date, parsed);
            Assert.Throws<ArgumentOutOfRangeException>(() => new Date(2026, 2, 30));
        }
    }
}
