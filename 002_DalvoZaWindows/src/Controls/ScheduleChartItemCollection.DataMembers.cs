using System.Collections.Generic;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Implements additional data members for loaded items in a schedule chart item collection.
    /// </summary>
    public partial class ScheduleChartItemCollection
    {
        /// <summary>
        /// The items whose events this collection handles, kept in collection order.
        /// </summary>
        private List<ScheduleChartItem> managedItems = new List<ScheduleChartItem>();
    }
}
