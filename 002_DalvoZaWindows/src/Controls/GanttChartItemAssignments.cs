using System.Collections.Generic;
using System.Linq;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents the resource assignments of a gantt chart item, read from its AssignmentsContent.
    /// </summary>
    public class GanttChartItemAssignments
    {
        private readonly GanttChartItem item;

        internal GanttChartItemAssignments(GanttChartItem item)
        {
            this.item = item;
        }

        /// <summary>
        /// Gets the assigned resource names with their allocation units (1 for a full allocation).
        /// An item outside a chart has none, because the chart parses the assignments text.
        /// </summary>
        public IEnumerable<KeyValuePair<string, double>> ResourceAssignments
        {
            get
            {
                var ganttChartView = item.GetChartView();
                return ganttChartView == null ? Enumerable.Empty<KeyValuePair<string, double>>() : ganttChartView.GetAssignments(item);
            }
        }
    }
}
