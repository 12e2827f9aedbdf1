/*
 * Tests TimeOfDay from Part002 as a span within one day, from MinValue at zero to MaxValue at a
 * full day. It covers parsing, ordering, arithmetic, conversion to and from TimeSpan, and the type
 * converter that TypeDescriptor finds for it.
 */
extern alias Part002;
using System;
using System.ComponentModel;
using Part002::DalvoZa.Windows.Data;
using Xunit;

namespace DalvoZa.Tests
{
    public class TimeOfDayTests
    {
        [Fact]
        public void ParsesTimesAndTheEndOfTheDay()
        {
            Assert.Equal(new TimeSpan(8, 30, 0), (TimeSpan)TimeOfDay.Parse("08:30"));
            // 24:00 parses to a full day, equal to MaxValue, so the end of a day can be written as
            // a time.
            Assert.Equal(TimeSpan.FromDays(1), (TimeSpan)TimeOfDay.Parse("24:00"));
            Assert.Equal(TimeSpan.FromDays(1), (TimeSpan)TimeOfDay.MaxValue);
            Assert.Equal(TimeSpan.Zero, (TimeSpan)TimeOfDay.MinValue);
            Assert.Throws<FormatException>(() => TimeOfDay.Parse("eight"));
        }

        [Fact]
        public void OrdersTimes()
        {
            var morning = TimeOfDay.Parse("08:00");
            var evening = TimeOfDay.Parse("16:00");
            Assert.True(morning < evening && morning <= evening && evening > morning && evening >= morning);
            Assert.True(morning <= TimeOfDay.Parse("08:00") && morning >= TimeOfDay.Parse("08:00"));
            Assert.False(morning > TimeOfDay.Parse("08:00") || morning < TimeOfDay.Parse("08:00"));
            Assert.True(TimeOfDay.MinValue < morning && evening < TimeOfDay.MaxValue);
        }

        [Fact]
        public void AddsAndSubtractsWithinTheDay()
        {
            var start = TimeOfDay.Parse("08:00");
            Assert.Equal(TimeSpan.FromHours(8), TimeOfDay.Parse("16:00") - start);
            Assert.Equal(TimeSpan.FromHours(9.5), (TimeSpan)start.Add(TimeSpan.FromHours(1.5)));
            Assert.Equal(new DateTime(2026, 3, 2, 8, 0, 0), new DateTime(2026, 3, 2).Add(start));
            Assert.Equal(TimeSpan.FromHours(7), (TimeSpan)(TimeOfDay)TimeSpan.FromHours(7));
            // 20:00 plus five hours would pass the end of the day, so Add throws instead of
            // wrapping; a negative TimeSpan likewise cannot be converted.
            Assert.Throws<ArgumentOutOfRangeException>(() => TimeOfDay.Parse("20:00").Add(TimeSpan.FromHours(5)));
            Assert.Throws<ArgumentOutOfRangeException>(() => (TimeOfDay)TimeSpan.FromHours(-1));
        }

        [Fact]
        public void ConvertsToAndFromXamlText()
        {
            // The converter comes from TypeDescriptor rather than being constructed, so the test
            // also checks that TimeOfDay is tied to a converter that accepts text.
            var converter = TypeDescriptor.GetConverter(typeof(TimeOfDay));
            var value = (TimeOfDay)converter.ConvertFromInvariantString("16:30");
            Assert.Equal(new TimeSpan(16, 30, 0), (TimeSpan)value);
            Assert.Equal(value, converter.ConvertFromInvariantString(converter.ConvertToInvariantString(value)));
            // MaxValue must survive the round trip, so its text form has to parse back to a full
            // day rather than to midnight.
            Assert.Equal(TimeOfDay.MaxValue, converter.ConvertFromInvariantString(converter.ConvertToInvariantString(TimeOfDay.MaxValue)));
        }
    }
}
