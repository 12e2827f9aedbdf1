using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalvoZa.Windows.Data;
using System.Windows;
using System.Xml;

namespace DalvoZa.Windows.Controls
{
	public partial class GanttChartView
	{
		#region ProjectXmlSerializer

		public partial class ProjectXmlSerializer
		{
            /// <summary>
            /// Builds the XML document describing the tasks, their resource assignments and the resources.
            /// </summary>
			private string SaveProjectToXmlString(GanttChartItem rootItem, IDictionary<GanttChartItem, TimeSpan> itemEffortMap, IDictionary<GanttChartItem, TimeSpan> itemActualEffortMap, IDictionary<GanttChartItem, TimeSpan> itemEffortsLeftMap, DateTime projectStart)
			{
				// Save task data
				var resources = new List<string>();
				// The query is deferred and only runs when the result is materialized at the end.
				// Every descendant must have an entry in all three effort maps, or the lookup
				// throws. Durations are written with hours past 24 kept in the hour field: for
				// example, 26.5 h becomes PT26H30M0S. Completion is 0 for milestones and
				// zero-effort tasks. Lag is written in tenths of a minute, so a 1.5 min lag
				// becomes 15. Any dependency type not listed maps to -1.
				var result = from it in rootItem.Descendants.Cast<GanttChartItem>()
						   let duration = it.Duration
						   let actualDuration = it.ActualDuration
						   let effort = itemEffortMap[it]
						   let actualEffort = itemActualEffortMap[it]
						   let remainingEffort = itemEffortsLeftMap[it]
						   select SaveGanttChartItem(it, TaskXmlTemplate, new Dictionary<string, string>()
						   {
							   { "Index", it.IndexString },
							   { "Content", (it.Content ?? string.Empty).ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") },
							   { "Indentation", XmlConvert.ToString(it.Indentation + 1) },
							   { "Start", XmlConvert.ToString(it.Start, "yyyy-MM-ddTHH:mm:ss") },
							   { "Finish", XmlConvert.ToString(it.Finish, "yyyy-MM-ddTHH:mm:ss") },
							   { "Duration", string.Format(CultureInfo.InvariantCulture, "PT{0}H{1}M{2}S", (int)Math.Floor(duration.TotalHours), duration.Minutes, duration.Seconds) },
							   { "CompletedDuration", string.Format(CultureInfo.InvariantCulture, "PT{0}H{1}M{2}S", (int)Math.Floor(actualDuration.TotalHours), actualDuration.Minutes, actualDuration.Seconds) },
							   { "Effort",  string.Format(CultureInfo.InvariantCulture, "PT{0}H{1}M{2}S", (int)Math.Floor(effort.TotalHours), effort.Minutes, effort.Seconds) },
							   { "CompletedEffort",  string.Format(CultureInfo.InvariantCulture, "PT{0}H{1}M{2}S", (int)Math.Floor(actualEffort.TotalHours), actualEffort.Minutes, actualEffort.Seconds) },
							   { "RemainingEffort",  string.Format(CultureInfo.InvariantCulture, "PT{0}H{1}M{2}S", (int)Math.Floor(remainingEffort.TotalHours), remainingEffort.Minutes, remainingEffort.Seconds) },
							   { "IsMilestone", XmlConvert.ToString(it.IsMilestone ? 1 : 0) },
							   { "IsSummary", XmlConvert.ToString(it.HasChildren ? 1 : 0) },
							   { "Cost", XmlConvert.ToString(it.Cost) },
							   { "Completion", XmlConvert.ToString(!it.IsMilestone && (it.Effort > TimeSpan.Zero) ? (int)Math.Round(it.Completion * 100) : 0) },
							   { "ConstraintDefinition", (it.Start > projectStart) && !it.HasChildren ? string.Format(CultureInfo.InvariantCulture, "<ConstraintDate>{0}</ConstraintDate>", XmlConvert.ToString(it.Start, "yyyy-MM-ddTHH:mm:ss")) : string.Empty },
							   { "PredecessorLinks", string.Join("\n", (from p in it.Predecessors select SavePredecessorItem(it, p, PredecessorXmlTemplate, new Dictionary<string, string>()
							   {
							       { "PredecessorIndex",  p.Item.IndexString },
							       { "DependencyType", XmlConvert.ToString(p.DependencyType == DependencyType.Default ? 1 : p.DependencyType == DependencyType.StartStart ? 3 : p.DependencyType == DependencyType.FinishFinish ? 0 :  p.DependencyType == DependencyType.StartFinish ? 2  : -1) },
							       { "Lag", XmlConvert.ToString((int)Math.Floor(p.Lag.TotalMinutes * 10)) },
							   })).ToArray()) }
						   });
				// Save resource assignment data
				foreach (var assignedItem in rootItem.Descendants.Cast<GanttChartItem>())
					foreach (var assignment in assignedItem.Assignments.ResourceAssignments)
						if (!resources.Contains(assignment.Key))
							resources.Add(assignment.Key);
				// This is the same map as itemEffortsLeftMap under another name, not a separate
				// copy.
				var resourceEffortsLeft = itemEffortsLeftMap;
				// Milestones get no assignment entries. Each share of effort is the item's total
				// multiplied by the allocation, rounded to whole milliseconds; for example, 8 h at
				// 0.5 gives 4 h. The Indexes value is (task index - 1) * resource count + resource
				// position + 1. With task 3, 4 resources and the second resource, that is 2*4+2 =
				// 10. IndexString must parse as an invariant integer. This query reads
				// `resources`, so it depends on that list being complete before the query is
				// enumerated.
				var assignmentResult = from it in rootItem.Descendants.Cast<GanttChartItem>()
									 where !it.IsMilestone
									 from e in it.Assignments.ResourceAssignments
									 let effortPart = TimeSpan.FromMilliseconds(Math.Round(itemEffortMap[it].TotalMilliseconds * e.Value))
									 let actualEffortPart = TimeSpan.FromMilliseconds(Math.Round(itemActualEffortMap[it].TotalMilliseconds * e.Value))
									 let resourceEffortLeftPart = TimeSpan.FromMilliseconds(Math.Round(resourceEffortsLeft[it].TotalMilliseconds * e.Value))
									 select
									  SaveAssignmentInfo(it, e.Key, e.Value, AssignmentXmlTemplate, new Dictionary<string, string>()
									 {
									     { "Indexes", XmlConvert.ToString(((int.Parse(it.IndexString, CultureInfo.InvariantCulture) - 1) * resources.Count) + resources.IndexOf(e.Key) + 1) },
                                         { "TaskIndex", it.IndexString },
									     { "ResourceIndex",  XmlConvert.ToString(resources.IndexOf(e.Key) + 1) },
                                         { "AllocationUnits", XmlConvert.ToString(e.Value)},
									     { "Completion", XmlConvert.ToString((int)Math.Round(it.Completion * 100)) },
									     { "Start", XmlConvert.ToString(it.Start, "yyyy-MM-ddTHH:mm:ss") },
									     { "Finish", XmlConvert.ToString(it.Finish, "yyyy-MM-ddTHH:mm:ss") },
									     { "Effort",  string.Format(CultureInfo.InvariantCulture, "PT{0}H{1}M{2}S", (int)Math.Floor(effortPart.TotalHours), effortPart.Minutes, effortPart.Seconds) },
									     { "CompletedEffort",  string.Format(CultureInfo.InvariantCulture, "PT{0}H{1}M{2}S", (int)Math.Floor(actualEffortPart.TotalHours), actualEffortPart.Minutes, actualEffortPart.Seconds) },
									     { "RemainingEffort",  string.Format(CultureInfo.InvariantCulture, "PT{0}H{1}M{2}S", (int)Math.Floor(resourceEffortLeftPart.TotalHours), resourceEffortLeftPart.Minutes, resourceEffortLeftPart.Seconds) }
									 });
				// The final order is resources first (prepended below), then tasks, then
				// assignments.
				result = result.Concat(assignmentResult);
				// Save resources
				result = resources.Select(r => SaveResourceInfo(r, ResourceXmlTemplate, new Dictionary<string, string>()
				{
					{ "Index", XmlConvert.ToString(resources.IndexOf(r) + 1) },
					{ "Name", (r ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") },
				})).Concat(result);
				// ToArray forces all deferred queries to run here, after the resource list has
				// been fully collected. Each fragment's text comes from its template, and the
				// fragments are joined with no separator between them.
				var xml = string.Concat
					(
						ProjectXmlTemplateHeader,
						string.Concat(result.ToArray()),
						ProjectXmlTemplateFooter
					);
				return xml;
			}
		}
		#endregion
	}
}
