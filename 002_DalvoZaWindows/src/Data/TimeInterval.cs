using System;

namespace DalvoZa.Windows.Data
{
    /// <summary>Defines a time interval.</summary>
    public class TimeInterval
    {
        /// <summary>Initializes a new instance of the TimeInterval class using specified start and finish moments.</summary>
        /// <param name="start">The start moment.</param>
        /// <param name="finish">The finish moment.</param>
        public TimeInterval(DateTime start, DateTime finish)
        {
            // Equal start and finish are allowed and give a zero duration.
            if (finish < start)
                throw new InvalidOperationException("Specified finish date and time must be greater than the specified start date and time.");

            this.Start = start;
            this.Finish = finish;
        }

        /// <summary>Initializes a new instance of the TimeInterval class using specified start moment and duration.</summary>
        /// <param name="start">The start moment.</param>
        /// <param name="duration">The duration.</param>
        public TimeInterval(DateTime start, TimeSpan duration)
        {
            // A zero duration is accepted and yields Start equal to Finish.
            if (duration < TimeSpan.Zero)
                throw new InvalidOperationException("Specified time span must be greater or equal than zero.");

            this.Start = start;
            // Adding the duration can throw ArgumentOutOfRangeException when the sum passes
            // DateTime.MaxValue.
            this.Finish = start + duration;
        }

        /// <summary>Gets the start moment.</summary>
        public DateTime Start { get; private set; }

        /// <summary>Gets the finish moment.</summary>
        public DateTime Finish { get; private set; }

        /// <summary>Gets the duration.</summary>
        public TimeSpan Duration { get { return this.Finish - this.Start; } }
    }
}
