using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the interface of the schedule chart view, which extends the gantt chart view with managed schedule chart items.
    /// </summary>
    public interface IScheduleChartView : IGanttChartView
    {
        /// <summary>
        /// Gets or sets the items that are managed by this schedule chart view.
        /// </summary>
        new ObservableCollection<ScheduleChartItem> Items { get; set; }
        
        /// <summary>
        /// Gets the collection of managed items based on the current items in the collection.
        /// </summary>
        new ScheduleChartItemCollection ManagedItems { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the assignments are read-only.
        /// </summary>
        /// <seealso cref="UseMultipleLinesPerRow"/>
        bool AreAssignmentsReadOnly { get; set; }

        /// <summary>
        /// Gets the item that is displayed at a specific vertical position.
        /// </summary>
        ScheduleChartItem GetItemAt(double position);

        /// <summary>
        /// Gets the index of the item that is displayed at a specific vertical position.
        /// </summary>
        int GetItemIndexAt(double position);

        /// <summary>
        /// Gets the parent item of the specified item, if it exists.
        /// </summary>
        ScheduleChartItem GetParent(ScheduleChartItem item);

        /// <summary>
        /// Gets all the parent and grand-parent items of the specified item, if they exist.
        /// </summary>
        IEnumerable<ScheduleChartItem> GetAllParents(ScheduleChartItem item);

        /// <summary>
        /// Gets the child items of the specified item, if they exist.
        /// </summary>
        IEnumerable<ScheduleChartItem> GetChildren(ScheduleChartItem item);

        /// <summary>
        /// Gets all the child items of the specified item, if they exist.
        /// </summary>
        IEnumerable<ScheduleChartItem> GetAllChildren(ScheduleChartItem item);

        /// <summary>
        /// Gets the underlying gantt chart view.
        /// </summary>
        IGanttChartView BaseGanttChartView { get; }

        /// <summary>
        /// Gets or sets a value indicating whether multiple lines per row are used.
        /// </summary>
        /// <seealso cref="AreAssignmentsReadOnly"/>
        bool UseMultipleLinesPerRow { set; get; }

        /// <summary>
        /// Gets or sets the maximum count of lines per row.
        /// </summary>
        int MaxLineCountPerRow { set; get; }
    }
}
