using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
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
            /// Returns the Project XML data of the items of the associated control, with its working time calendar and the resources assigned to the items.
            /// </summary>
			public string GetXml()
			{
				// The root stands for the project itself: it is none of the view's items, all of
				// them are its descendants, and it is not written (the load skips the project
				// summary task of outline level 0).
				var rootItem = new GanttChartItem { Indentation = -1, GanttChartView = control };
				var items = rootItem.Descendants.Cast<GanttChartItem>().ToArray();
				// A leaf task's effort and completed effort are its own; a summary's are the sums
				// of those of the leaf tasks below it, found through the parents still open at
				// each item's indentation.
				var itemEffortMap = new Dictionary<GanttChartItem, TimeSpan>();
				var itemActualEffortMap = new Dictionary<GanttChartItem, TimeSpan>();
				var itemEffortsLeftMap = new Dictionary<GanttChartItem, TimeSpan>();
				var parents = new List<GanttChartItem>();
				foreach (var item in items)
				{
					while (parents.Count > 0 && parents[parents.Count - 1].Indentation >= item.Indentation)
						parents.RemoveAt(parents.Count - 1);
					itemEffortMap[item] = itemActualEffortMap[item] = TimeSpan.Zero;
					if (!item.HasChildren)
					{
						foreach (var summedItem in parents.Concat(new[] { item }))
						{
							itemEffortMap[summedItem] += item.Effort;
							itemActualEffortMap[summedItem] += item.CompletedEffort;
						}
					}
					parents.Add(item);
				}
				foreach (var item in items)
					itemEffortsLeftMap[item] = itemEffortMap[item] - itemActualEffortMap[item];
				return SaveProjectToXmlString(rootItem, itemEffortMap, itemActualEffortMap, itemEffortsLeftMap, control.GetProjectStart());
			}

            /// <summary>
            /// Builds the XML document describing the tasks, their resource assignments and the resources.
            /// </summary>
			private string SaveProjectToXmlString(GanttChartItem rootItem, IDictionary<GanttChartItem, TimeSpan> itemEffortMap, IDictionary<GanttChartItem, TimeSpan> itemActualEffortMap, IDictionary<GanttChartItem, TimeSpan> itemEffortsLeftMap, DateTime projectStart)
			{
				// Save task data
				// The resources that the serializer was given come first, so that those that no
				// task is assigned to are saved as well; assigned ones are added below.
				var resources = assignableResources != null ? assignableResources.Distinct().ToList() : new List<string>();
				// The query is deferred and only runs when the result is materialized at the end.
				// Every descendant must have an entry in all three effort maps, or the lookup
				// throws. Durations are written with hours past 24 kept in the hour field: for
				// example, 26.5 h becomes PT26H30M0S. Completion is 0 for milestones and
				// zero-effort tasks. Lag is written in tenths of a minute, so a 1.5 min lag
				// becomes 15. Any dependency type not listed maps to -1; Default is FinishStart, so
				// finish-to-start links get 1.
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
									 let resourceEffortLeftPart = TimeSpan.FromMilliseconds(Math.Round(itemEffortsLeftMap[it].TotalMilliseconds * e.Value))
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
				// Save resources
				var resourceResult = resources.Select(r => SaveResourceInfo(r, ResourceXmlTemplate, new Dictionary<string, string>()
				{
					{ "Index", XmlConvert.ToString(resources.IndexOf(r) + 1) },
					{ "Name", (r ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") },
				}));
				// Save the working week and day of the view as the project calendar, one WeekDay per
				// day from Sunday (DayType 1); a day that ends at midnight is written as 00:00:00, which
				// the load reads as the end of the day.
				var dayStart = ((TimeSpan)control.WorkingDayStart).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
				var dayFinish = ((TimeSpan)control.WorkingDayFinish).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
				var minutesPerDay = (int)Math.Round((control.WorkingDayFinish - control.WorkingDayStart).TotalMinutes);
				var scheduleWeekDays = from d in Enumerable.Range((int)DayOfWeek.Sunday, 7)
									   let isWorkingDay = d >= (int)control.WorkingWeekStart && d <= (int)control.WorkingWeekFinish
									   select FillTemplate(ScheduleWeekDayXmlTemplate, new Dictionary<string, string>()
									   {
										   { "DayNumber", XmlConvert.ToString(d + 1) },
										   { "IsWorkingDay", XmlConvert.ToString(isWorkingDay ? 1 : 0) },
										   { "WorkingTimes", isWorkingDay ? FillTemplate(ScheduleDayWorkingTimesXmlTemplate, new Dictionary<string, string>() { { "FromTime", dayStart }, { "ToTime", dayFinish } }) : string.Empty },
									   });
				// ToArray forces all deferred queries to run here, after the resource list has
				// been fully collected. Tasks, resources and assignments fill their own sections of
				// the project template, where the load reads them; the fragments of a section are
				// joined with no separator between them.
				return FillTemplate(ProjectXmlTemplate, new Dictionary<string, string>()
				{
					{ "ProjectStart", XmlConvert.ToString(projectStart, "yyyy-MM-ddTHH:mm:ss") },
					{ "DayStart", dayStart },
					{ "DayFinish", dayFinish },
					{ "MinutesPerDay", XmlConvert.ToString(minutesPerDay) },
					{ "MinutesPerWeek", XmlConvert.ToString(minutesPerDay * ((int)control.WorkingWeekFinish - (int)control.WorkingWeekStart + 1)) },
					{ "ScheduleWeekDays", string.Concat(scheduleWeekDays.ToArray()) },
					{ "Tasks", string.Concat(result.ToArray()) },
					{ "Resources", string.Concat(resourceResult.ToArray()) },
					{ "Assignments", string.Concat(assignmentResult.ToArray()) },
				});
			}

            /// <summary>
            /// Returns the XML of a task: the template with its placeholders filled from the values given. A derived serializer may override it to write more of the item.
            /// </summary>
			protected virtual string SaveGanttChartItem(GanttChartItem item, string template, Dictionary<string, string> values)
			{
				return FillTemplate(template, values);
			}

            /// <summary>
            /// Returns the XML of a dependency of the item: the template with its placeholders filled from the values given. A derived serializer may override it to write more of the link.
            /// </summary>
			protected virtual string SavePredecessorItem(GanttChartItem item, PredecessorItem predecessorItem, string template, Dictionary<string, string> values)
			{
				return FillTemplate(template, values);
			}

            /// <summary>
            /// Returns the XML of an assignment of the resource to the item: the template with its placeholders filled from the values given. A derived serializer may override it to write more of the assignment.
            /// </summary>
			protected virtual string SaveAssignmentInfo(GanttChartItem item, string resource, double allocationUnits, string template, Dictionary<string, string> values)
			{
				return FillTemplate(template, values);
			}

            /// <summary>
            /// Returns the XML of a resource: the template with its placeholders filled from the values given. A derived serializer may override it to write more of the resource.
            /// </summary>
			protected virtual string SaveResourceInfo(string resource, string template, Dictionary<string, string> values)
			{
				return FillTemplate(template, values);
			}

            /// <summary>
            /// Replaces each {Name} placeholder of the template that has an entry in values by that value, in one pass, so that a value
            /// holding braces (a task named "{Tasks}", say) is never filled again; placeholders without a value are left as they are.
            /// </summary>
			private static string FillTemplate(string template, IDictionary<string, string> values)
			{
				return Regex.Replace(template, @"\{(\w+)\}", m =>
				{
					string value;
					return values.TryGetValue(m.Groups[1].Value, out value) ? value : m.Value;
				});
			}
		}
		#endregion
	}
}
