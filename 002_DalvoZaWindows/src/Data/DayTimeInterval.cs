/*
 * Holds an immutable span within a day, rejecting a finish earlier than the start, and exposes its
 * length as Duration.
 */
namespace DalvoZa.Windows.Data
{
    using System;

    public class DayTimeInterval
    {
        public DayTimeInterval(TimeOfDay start, TimeOfDay finish)
        {
            // Equal times pass, giving a zero-length interval.
            if (finish < start)
            {
                throw new InvalidOperationException("Specified finish time must be greater than the specified start time.");
            }
            this.Start = start;
            this.Finish = finish;
        }

        public TimeOfDay Start { get; private set; }
        public TimeOfDay Finish { get; private set; }

        public TimeSpan Duration { get { return this.Finish - this.Start; } }
    }
}
