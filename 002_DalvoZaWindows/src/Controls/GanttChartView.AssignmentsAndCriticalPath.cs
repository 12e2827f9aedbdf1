/*
 * Answers resource and critical-path queries over the chart's managed items. Resource names and
 * assignments come only from leaf items (items without children). The critical path is computed by
 * passing network diagram items to a NetworkDiagramView that is never shown, then mapping its
 * critical nodes back to their Gantt chart items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalvoZa.Windows.Data;
using DalvoZa.Windows.Controls.Pert;

namespace DalvoZa.Windows.Controls
{
    /// <summary>Represents a control, typically displayed as a Gantt chart view, that displays Gantt chart items, managed by a non-virtualizing panel.</summary>
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        /// <summary>
        /// Distinct resource names assigned to leaf items, in first-seen order, or none when
        /// managedItems is null. An item whose schedule chart item holds the main data grid's
        /// UnassignedScheduleChartItemContent is left out, so that row adds no names.
        /// </summary>
        private IEnumerable<string> AssignedResources
        {
            get
            {
                if (this.managedItems == null)
                    yield break;
                var resources = new List<string>();
                foreach (var item in this.managedItems)
                {
                    if (item.ScheduleChartItem != null && this.MainScheduleChartView != null && this.MainScheduleChartView is GanttChartDataGrid &&
                        item.ScheduleChartItem.Content == (this.MainScheduleChartView as GanttChartDataGrid).UnassignedScheduleChartItemContent)
                        continue;
                    if (item.HasChildren)
                        continue;
                    foreach (var resource in this.GetAssignedResources(item))
                        if (!resources.Contains(resource))
                            resources.Add(resource);
                }
                foreach (var resource in resources)
                    yield return resource;
            }
        }

        /// <summary>
        /// Yields each leaf item assigned to resourceName, paired with its assignment value; the
        /// name match is exact and case-sensitive.
        /// </summary>
        private IEnumerable<KeyValuePair<GanttChartItem, double>> GetAssignments(string resourceName)
        {
            if (this.managedItems == null)
                yield break;
            foreach (var item in this.managedItems)
            {
                if (item.HasChildren)
                    continue;
                foreach (var assignment in this.GetAssignments(item))
                    if (assignment.Key == resourceName)
                    {
                        yield return new KeyValuePair<GanttChartItem, double>(item, assignment.Value);
                        // Stops at the first match, so an item that lists the same resource twice
                        // is still yielded once.
                        break;
                    }
            }
        }

        /// <summary>Gets the critical path, as a collection of Gantt chart items.</summary>
        /// <returns>An enumerable collection of Gantt chart items.</returns>
        public IEnumerable<GanttChartItem> GetCriticalPathItems()
        {
            var networkDiagramItems = this.GetNetworkDiagramItems(Int32.MaxValue, "Start", "Finish");
            foreach (var item in networkDiagramItems)
                item.DisplayedRowIndex = 0;
            // Presentation is synchronous, and the template is applied before GetCriticalItems is
            // called; a new view is built on each enumeration.
            var networkDiagramView = new NetworkDiagramView { Items = networkDiagramItems, IsAsyncPresentationEnabled = false };
            networkDiagramView.ApplyTemplate();
            // Only nodes with a Tag carry an ActivityItem; SourceItem gives null where it is not a
            // GanttChartItem.
            foreach (var networkDiagramItem in networkDiagramView.GetCriticalItems().Where(i => i.Tag != null))
            {
                var activityItem = networkDiagramItem.Tag as ActivityItem;
                yield return activityItem.SourceItem as GanttChartItem;
            }
        }
    }
}
