using System;
using System.Collections.ObjectModel;
using DalvoZa.Windows.Data;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the interface of a gantt chart view, implemented by the chart itself and by the data grid that embeds one.
    /// </summary>
    public interface IGanttChartView
    {
        /// <summary>
        /// Gets or sets the items that are managed by this gantt chart view.
        /// </summary>
        ObservableCollection<GanttChartItem> Items { get; set; }

        /// <summary>
        /// Gets the collection of managed items based on the current items in the collection.
        /// </summary>
        GanttChartItemCollection ManagedItems { get; }

        /// <summary>
        /// Gets or sets the first visible day of the week.
        /// </summary>
        DayOfWeek VisibleWeekStart { get; set; }

        /// <summary>
        /// Gets or sets the last visible day of the week.
        /// </summary>
        DayOfWeek VisibleWeekFinish { get; set; }

        /// <summary>
        /// Gets or sets the first working day of the week.
        /// </summary>
        DayOfWeek WorkingWeekStart { get; set; }

        /// <summary>
        /// Gets or sets the last working day of the week.
        /// </summary>
        DayOfWeek WorkingWeekFinish { get; set; }

        /// <summary>
        /// Gets or sets the first visible hour of the day.
        /// </summary>
        TimeOfDay VisibleDayStart { get; set; }

        /// <summary>
        /// Gets or sets the last visible hour of the day.
        /// </summary>
        TimeOfDay VisibleDayFinish { get; set; }

        /// <summary>
        /// Gets or sets the first working hour of the day.
        /// </summary>
        TimeOfDay WorkingDayStart { get; set; }

        /// <summary>
        /// Gets or sets the last working hour of the day.
        /// </summary>
        TimeOfDay WorkingDayFinish { get; set; }

        /// <summary>
        /// Gets the default height of an item row, NaN when it is not set.
        /// </summary>
        double ItemHeight { get; }

        /// <summary>
        /// Gets a value indicating whether the items' own heights are used for their rows.
        /// </summary>
        bool AreIndividualItemHeightsApplied { get; }

        /// <summary>
        /// Gets a value indicating whether item indentations are kept within the hierarchy rules.
        /// </summary>
        bool AreHierarchyConstraintsEnabled { get; }

        /// <summary>
        /// Gets the working time between two moments.
        /// </summary>
        TimeSpan GetEffort(DateTime start, DateTime finish);

        /// <summary>
        /// Gets the moment at which the specified working time, counted from start, ends.
        /// </summary>
        DateTime GetFinish(DateTime start, TimeSpan effort);

        /// <summary>
        /// Gets the earliest start of the managed items.
        /// </summary>
        DateTime GetProjectStart();

        /// <summary>
        /// Sets the bounds of the displayed timeline page at once.
        /// </summary>
        void SetTimelinePage(DateTime start, DateTime finish);

        /// <summary>
        /// Scrolls the timeline to the specified moment.
        /// </summary>
        void ScrollTo(DateTime dateTime);
    }
}
