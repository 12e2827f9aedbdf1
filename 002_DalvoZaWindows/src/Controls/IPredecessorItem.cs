using System;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the interface of a predecessor item, which identifies the predecessor item, the type of dependency and the lag time applied.
    /// </summary>
    public interface IPredecessorItem
    {
        /// <summary>
        /// Gets the predecessor gantt chart item.
        /// </summary>
        IGanttChartItem Item { get; }

        /// <summary>
        /// Gets the type of dependency related to the predecessor gantt chart item.
        /// </summary>
        DependencyType DependencyType { get; }

        /// <summary>
        /// Gets the lag time that is applied between the predecessor gantt chart item and the driven item.
        /// </summary>
        TimeSpan Lag { get; }
    }
}
