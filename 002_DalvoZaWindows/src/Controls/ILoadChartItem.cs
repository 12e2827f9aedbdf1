using System.Collections.Generic;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the interface of a load chart item object, which extends the schedule chart item with assigned allocation items.
    /// </summary>
    public interface ILoadChartItem : IScheduleChartItem
    {
        /// <summary>
        /// Gets the allocation items assigned to this load chart item.
        /// </summary>
        new IEnumerable<IAllocationItem> GanttChartItems { get; }
    }
}
