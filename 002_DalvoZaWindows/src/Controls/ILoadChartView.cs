using System.Collections.ObjectModel;
using System.Windows.Media;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the interface of the load chart view, which extends the schedule chart view with resource loading.
    /// </summary>
    public interface ILoadChartView : IScheduleChartView, IGanttChartView
    {
        /// <summary>
        /// Gets or sets the items that are managed by this load chart view.
        /// </summary>
        new ObservableCollection<LoadChartItem> Items { get; set; }

        /// <summary>
        /// Gets the collection of managed items based on the current items in the collection.
        /// </summary>
        new LoadChartItemCollection ManagedItems { get; }

        /// <summary>
        /// Gets or sets the brush used for the fill of the normal allocation bars.
        /// </summary>
        /// <seealso cref="UnderAllocationBarFill"/>
        /// <seealso cref="OverAllocationBarFill"/>
        Brush NormalAllocationBarFill { set; get; }

        /// <summary>
        /// Gets or sets the brush used for the stroke drawing of the normal allocation bars.
        /// </summary>
        /// <seealso cref="UnderAllocationBarStroke"/>
        /// <seealso cref="OverAllocationBarStroke"/>
        Brush NormalAllocationBarStroke { set; get; }

        /// <summary>
        /// Gets or sets the brush used for the fill of the over allocation bars.
        /// </summary>
        /// <seealso cref="OverAllocationBarStroke"/>
        /// <seealso cref="NormalAllocationBarFill"/>
        /// <seealso cref="UnderAllocationBarFill"/>
        Brush OverAllocationBarFill { set; get; }

        /// <summary>
        /// Gets or sets the brush used for the stroke drawing of the over allocation bars.
        /// </summary>
        /// <seealso cref="OverAllocationBarFill"/>
        /// <seealso cref="NormalAllocationBarStroke"/>
        /// <seealso cref="UnderAllocationBarStroke"/>
        Brush OverAllocationBarStroke { set; get; }

        /// <summary>
        /// Gets or sets the brush used for the fill of the under allocation bars.
        /// </summary>
        /// <seealso cref="UnderAllocationBarStroke"/>
        /// <seealso cref="NormalAllocationBarFill"/>
        /// <seealso cref="OverAllocationBarFill"/>
        Brush UnderAllocationBarFill { set; get; }

        /// <summary>
        /// Gets or sets the brush used for the stroke drawing of the under allocation bars.
        /// </summary>
        /// <seealso cref="UnderAllocationBarFill"/>
        /// <seealso cref="NormalAllocationBarStroke"/>
        /// <seealso cref="OverAllocationBarStroke"/>
        Brush UnderAllocationBarStroke { set; get; }

        /// <summary>
        /// Gets or sets the stroke thickness used for all the allocation bars.
        /// </summary>
        double AllocationBarStrokeThickness { set; get; }

        /// <summary>
        /// Gets or sets the maximum count of units that may be displayed by allocation bars.
        /// </summary>
        double MaxDisplayedUnits { set; get; }
    }
}
