using System.Collections.Generic;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the interface of a schedule chart item, which provides its content, its indentation and its gantt chart items.
    /// </summary>
    public interface IScheduleChartItem
    {
        /// <summary>
        /// Gets the content object of the item.
        /// </summary>
        object Content { get; }

        /// <summary>
        /// Gets the value that reflects the indentation of the item in the hierarchy.
        /// </summary>
        int Indentation { get; }

        /// <summary>
        /// Gets the gantt chart items of this schedule chart item.
        /// </summary>
        IEnumerable<IGanttChartItem> GanttChartItems { get; }
    }
}
