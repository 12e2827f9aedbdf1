using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.IO;
using DalvoZa.Windows.Data;
using DalvoZa.Windows.Controls.Pert;
using System.Xml.Linq;
using System.Globalization;

namespace DalvoZa.Windows.Controls
{
    /// <summary>Describes a Gantt project view, including Gantt bars, predecessor dependency links and schedule view.</summary>
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        #region Management features
        /// <summary>Levels the resources assigned to the leaf items, postponing tasks where needed to avoid over-allocation.</summary>
        public void LevelResources(bool includeStartedTasks, DateTime start)
        {
            // Nothing is leveled when no items are managed.
            if (managedItems == null)
                return;
            // Dependency constraints are applied first, so every task starts at or after its
            // predecessors before resource loads are considered.
            EnsureDependencyConstraints(includeStartedTasks, start);

            // Prepare the remaining data structures used for resource leveling
            // Prepare a task-resources dictionary allowing to quickly find resources consumed by tasks
            var tasksPredecessors = new Dictionary<GanttChartItem, List<GanttChartItem>>();
            var tasksResourcesUnits = new Dictionary<GanttChartItem, Dictionary<string, double>>();
            // Only leaf tasks with at least one assignment are leveled. Summary tasks follow their
            // children.
            foreach (var item in managedItems)
                if (!item.HasChildren && GetAssignments(item).Any())
                {
                    // The leaf predecessors of a task are stored here; they are what the pass loop
                    // checks as dependencies.
                    tasksPredecessors.Add(item, GetLeafPredecessors(item).ToList());
                    // Assignments with zero or negative units take no capacity and are left out of
                    // the load calculation.
                    tasksResourcesUnits.Add(item, GetAssignments(item).Where(a => a.Value > 0).ToDictionary(a => a.Key, a => a.Value));
                }
            // Each resource gets a load calendar that maps a load level (the sum of assigned
            // units) to the latest time until which that level stays in use. Later tasks read it
            // to find the earliest moment the resource has enough free capacity for them.
            var resourcesLoadCalendars = new Dictionary<string, Dictionary<double, DateTime>>();
            // Next, sort task to be resource leveled by their dependency
            for (var count = tasksPredecessors.Count; count > 0; )
            {
                // Create a copy of the processed tasks for this pass
                var currentProcessedTasks = new List<GanttChartItem>();

                // This flag indicates whether it was needed or not to postpone a(least one) task from this pass
                var priorityAligned = true;

                // Go through all identified tasks to level resources, in order then by priority
                foreach (var task in tasksPredecessors.Keys.OrderByDescending(t => t.LevelingPriority))
                {
                    // Check dependencies
                    var dependenciesMet = true; // Until proven otherwise
                    // Only predecessors that are themselves being leveled in this call can block.
                    // Predecessors without assignments were already placed by
                    // EnsureDependencyConstraints and are taken into account by
                    // GetConstrainedStart.
                    foreach (var predecessorTask in tasksPredecessors[task])
                        if (tasksPredecessors.ContainsKey(predecessorTask) && !currentProcessedTasks.Contains(predecessorTask))
                        {
                            dependenciesMet = false;
                            break;
                        }
                    if (!dependenciesMet)
                    { // In this case, we'll need to move one task further on a later date; we'll need then to reevaluate their dependencies (it might be the case that all further tasks are already assigned, but this is the way to go)
                        priorityAligned = false;
                        continue;
                    }
                    // If the dependencies are met, then process and level resources
                    var constrainedStart = GetConstrainedStart(task, includeStartedTasks, start);
                    var taskResources = tasksResourcesUnits[task];
                    foreach (var taskResource in taskResources.Keys)
                    {
                        var taskResourceUnits = taskResources[taskResource];
                        if (resourcesLoadCalendars.ContainsKey(taskResource))
                        {
                            var resourceLoadCalendar = resourcesLoadCalendars[taskResource];
                            foreach (var resourceLoad in resourceLoadCalendar.Keys)
                            {
                                // The task's units fit on top of this load level if the sum stays
                                // within the resource quantity, which is 1 (100%) when no quantity
                                // is configured. For example, with a load of 0.5, task units of
                                // 0.6 and a quantity of 1, the sum is 1.1, so the task has to wait
                                // until that load ends.
                                if (resourceLoad + taskResourceUnits <= (ResourceQuantities != null && ResourceQuantities.ContainsKey(taskResource) ? ResourceQuantities[taskResource] : 1))
                                    continue;
                                var resourceLoadTime = resourceLoadCalendar[resourceLoad];
                                // A load that ends before the current candidate start cannot push
                                // the task later, so only later end times move the start forward.
                                if (resourceLoadTime <= constrainedStart)
                                    continue;
                                constrainedStart = resourceLoadTime;
                            }
                        }
                    }
                    // The start found from dependencies and loads can fall in non-working time, so
                    // it is moved to the next working moment before it is applied.
                    constrainedStart = GetNextWorkingTime(constrainedStart);

                    // With includeStartedTasks false, a task that has already started keeps its
                    // start. Its load is still recorded below, so other tasks are leveled around
                    // it.
                    if (includeStartedTasks || !task.HasStarted) // skip task leveling if already started (would interrupt the task by creating an undesired gap)
                        if (constrainedStart != task.Start)
                        {
                            // Preserve effort and completed effort here because start may be affected by the progress (if the task is in-progress)
                            var effort = task.Effort;
                            // Setting Start can recompute effort from the progress of an
                            // in-progress task, so both values are restored right after the move.
                            var completedEffort = task.CompletedEffort;
                            task.Start = constrainedStart;
                            task.Effort = effort;
                            task.CompletedEffort = completedEffort;
                        }

                    // Project this task in the resources load calendar, to allow other tasks make use of this knowledge for resource leveling
                    var taskFinish = task.Finish;
                    foreach (var taskResource in taskResources.Keys)
                    {
                        var taskResourceUnits = taskResources[taskResource];
                        if (!resourcesLoadCalendars.ContainsKey(taskResource))
                            resourcesLoadCalendars.Add(taskResource, new Dictionary<double, DateTime>());
                        var resourceLoadCalendar = resourcesLoadCalendars[taskResource];
                        var resourceLoadCalendarItems = new Dictionary<double, DateTime>();
                        // The task's own units form a load level on their own, lasting until the
                        // task finishes.
                        resourceLoadCalendarItems.Add(taskResourceUnits, taskFinish);
                        foreach (var load in resourceLoadCalendar.Keys)
                        {
                            var loadTime = resourceLoadCalendar[load];
                            // Loads that end before this task starts do not overlap it and produce
                            // no combined level. A started task that kept its start is measured
                            // from that start.
                            if (loadTime <= task.Start)
                                continue;
                            // Add this new leveled load
                            var newLoad = load + taskResourceUnits;
                            // When the new task overlaps an existing load, the combined level
                            // lasts only until the earlier of the two end times. For example, a
                            // load of 0.5 until day 10 plus a task of 0.5 finishing on day 8 gives
                            // a load of 1.0 until day 8.
                            var newLoadTime = loadTime < taskFinish ? loadTime : taskFinish;
                            if (!resourceLoadCalendarItems.ContainsKey(newLoad))
                                resourceLoadCalendarItems.Add(newLoad, newLoadTime);
                            else if (newLoadTime > resourceLoadCalendarItems[newLoad])
                                resourceLoadCalendarItems[newLoad] = newLoadTime;
                        }
                        // Merging keeps, for each load level, the latest end time seen, so a level
                        // is never shortened by a later task.
                        foreach (var load in resourceLoadCalendarItems.Keys)
                        {
                            var newLoadTime = resourceLoadCalendarItems[load];
                            if (!resourceLoadCalendar.ContainsKey(load))
                                resourceLoadCalendar.Add(load, newLoadTime);
                            else if (newLoadTime > resourceLoadCalendar[load])
                                resourceLoadCalendar[load] = newLoadTime;
                        }
                    }

                    // Mark as processed and remember tasks to be cleared at the beginning of next pass
                    currentProcessedTasks.Add(task);
                    // If a higher-priority task was skipped for unmet dependencies, this pass
                    // stops after one processed task. The next pass then retries the
                    // higher-priority tasks first, so priority order is kept as soon as their
                    // dependencies are processed.
                    if (!priorityAligned)
                        break; // Go to another pass
                }

                // Remove tasks that have been processed as part of this pass
                foreach (var task in currentProcessedTasks)
                    tasksPredecessors.Remove(task);
                // If none removed, that means that a task has a circular reference to a parent - so bail out
                if (tasksPredecessors.Count == count)
                    return;
                // Continue with next pass because there are further tasks left to be leveled
                count = tasksPredecessors.Count;
            }
        }

        /// <summary>
        /// Returns the earliest allowed start for the task: the requested start, raised to
        /// MinStart, then raised by predecessor links on the task and on all its ancestors. Only
        /// finish-to-start and start-to-start links are taken into account here.
        /// </summary>
        DateTime GetConstrainedStart(GanttChartItem task, bool includeStarted, DateTime start)
        {
            if (task.MinStart != null && start < task.MinStart)
                start = task.MinStart.Value;

            // A started task that is not being re-leveled gets only the MinStart-adjusted start,
            // with no dependency constraints.
            if (!includeStarted && task.HasStarted)
                return start;
            // Base start from dependencies
            for (; task != null; task = GetParent(task))
                if (task.Predecessors != null)
                    foreach (var dependency in task.Predecessors)
                        if (dependency.Item != null)
                            switch (dependency.DependencyType)
                            {
                                case DependencyType.FinishStart:
                                    // A finish-to-start link requires the predecessor's finish
                                    // plus lag, measured through GetFinish with working time.
                                    var constrainedStart = GetFinish(dependency.Item.Finish, dependency.Lag);
                                    if (constrainedStart > start)
                                        start = constrainedStart;
                                    break;
                                case DependencyType.StartStart:
                                    // A start-to-start link requires the predecessor's start plus
                                    // lag.
                                    constrainedStart = GetFinish(dependency.Item.Start, dependency.Lag);
                                    if (constrainedStart > start)
                                        start = constrainedStart;
                                    break;
                            }
            return start;
        }

        /// <summary>
        /// Summary predecessors are expanded into their leaf tasks, so dependency checks compare
        /// leaf tasks only. Duplicates are not added.
        /// </summary>
        List<GanttChartItem> GetLeafPredecessors(GanttChartItem task) // leaf predecessors have guaranteed the same level
        {
            var result = new List<GanttChartItem>();
            foreach (var predecessor in GetPredecessors(task))
                AddLeafGanttChartItems(result, predecessor);
            return result;
        }

        /// <summary>
        /// Collects the leaves under a task recursively, adding each leaf only once.
        /// </summary>
        void AddLeafGanttChartItems(List<GanttChartItem> tasks, GanttChartItem task)
        {
            if (!task.HasChildren)
            {
                if (!tasks.Contains(task))
                    tasks.Add(task);
            }
            else
            {
                foreach (var child in GetChildren(task))
                    AddLeafGanttChartItems(tasks, child);
            }
        }
        #endregion

        #region Cost management members
        /// <summary>Gets or sets the resource quantities that allow over-allocability (i.e. a value of 2 would allow allocation up to 200%).</summary>
        /// <value>The dictionary of resource quantity values.</value>
        public IDictionary<string, double> ResourceQuantities { get; set; }

        /// <summary>Gets or sets the cost associated to each task, independently of the consumed resources.</summary>
        /// <value>The cost associated to each task.</value>
        public double TaskInitiationCost
        {
            get { return taskInitiationCost; }
            set
            {
                // Costs are cached on the items, so each change of a cost setting recomputes every
                // managed task.
                taskInitiationCost = value;
                if (managedItems != null)
                    foreach (var task in managedItems)
                        task.UpdateCost();
            }
        }

        /// <summary>Gets or sets the default cost of using a resource.</summary>
        /// <value>The default cost of using a resource.</value>
        public double DefaultResourceUsageCost
        {
            get { return defaultResourceUsageCost; }
            set
            {
                defaultResourceUsageCost = value;
                if (managedItems != null)
                    foreach (var task in managedItems)
                        task.UpdateCost();
            }
        }

        /// <summary>Gets or sets the cost of using a resource for each resource specific (usage cost per resource).</summary>
        /// <value>The usage cost of each resource.</value>
        public IDictionary<string, double> SpecificResourceUsageCosts
        {
            get { return specificResourceUsageCosts; }
            set
            {
                specificResourceUsageCosts = value;
                if (managedItems != null)
                    foreach (var task in managedItems)
                        task.UpdateCost();
            }
        }

        /// <summary>Gets or sets the default hourly cost of using a resource.</summary>
        /// <value>The default hourly cost of using a resource.</value>
        public double DefaultResourceHourCost
        {
            get { return defaultResourceHourCost; }
            set
            {
                defaultResourceHourCost = value;
                if (managedItems != null)
                    foreach (var task in managedItems)
                        task.UpdateCost();
            }
        }

        /// <summary>Gets or sets the hourly cost for each resource-specific usage cost (usage hourly cost of each resource).</summary>
        /// <value>The usage hourly cost of each resource.</value>
        public IDictionary<string, double> SpecificResourceHourCosts
        {
            get { return specificResourceHourCosts; }
            set
            {
                specificResourceHourCosts = value;
                if (managedItems != null)
                    foreach (var task in managedItems)
                        task.UpdateCost();
            }
        }

        /// <summary>Gets the cost of a specified resource as a result of all assigned tasks.</summary>
        /// <param name="resourceName">The resource name.</param>
        /// <returns>The cost of all assigned tasks to the specified resource.</returns>
        public double GetResourceCost(string resourceName)
        {
            // The cost of each assignment is (usage cost + hourly cost × effort hours) × units.
            // For example, with a usage cost of 10, an hourly cost of 5, 8 hours and 0.5 units,
            // the cost is (10 + 40) × 0.5 = 25. Summary tasks add only the usage cost, with no
            // hourly part, so their effort is not counted twice. Resource-specific values take
            // precedence over the defaults.
            return GetAssignments(resourceName).Sum(a =>
                ((SpecificResourceUsageCosts != null && SpecificResourceUsageCosts.ContainsKey(resourceName) ? SpecificResourceUsageCosts[resourceName] : DefaultResourceUsageCost)
                + (!a.Key.HasChildren ? (SpecificResourceHourCosts != null && SpecificResourceHourCosts.ContainsKey(resourceName) ? SpecificResourceHourCosts[resourceName] : DefaultResourceHourCost) * a.Key.Effort.TotalHours : 0))
                * a.Value);
        }

        /// <summary>Gets the cost of the entire project.</summary>
        /// <returns>The cost of the entire project.</returns>
        public double GetProjectCost()
        {
            // With no managed items the result is NaN rather than 0, which tells "no project"
            // apart from "zero cost".
            if (managedItems == null)
                return double.NaN;
            // Only root costs are summed, because summary costs already include their children.
            return GetRoots().Sum(i => i.Cost);
        }
        #endregion

        #region Schedule chart management members
        /// <summary>Gets or sets the project (task) load schedules of the resources (the keys are resource names).</summary>
        /// <value>The project (task) load schedule of all resources.</value>
        public IDictionary<string, DalvoZa.Windows.Data.Schedule> ResourceSchedules { get; set; }

        /// <summary>Gets or sets an observable collection of assignable resources.</summary>
        /// <remarks>This value will be included besides any value assigned using <see cref="Items"/> collection items directly during calls to <see cref="GetScheduleChartItems()"/> or <see cref="GetScheduleChartItems(Boolean)"/> methods.</remarks>
        public ObservableCollection<string> AssignableResources { get { return (ObservableCollection<string>)GetValue(AssignableResourcesProperty); } set { SetValue(AssignableResourcesProperty, value); } }

        /// <summary>Gets or sets a string or a DataTemplate object instance presented as a schedule chart item that is used to represent unassigned Gantt chart items.</summary>
        /// <value>The content representing unassigned Gantt chart items.</value>
        public object UnassignedScheduleChartItemContent { get { return GetValue(UnassignedScheduleChartItemContentProperty); } set { SetValue(UnassignedScheduleChartItemContentProperty, value); } }

        /// <summary>Gets or sets a brush used for the background of the schedule chart item that is used to represent unassigned Gantt chart items.</summary>
        /// <value>The background brush.</value>
        public Brush UnassignedScheduleChartItemBackground { get { return (Brush)GetValue(UnassignedScheduleChartItemBackgroundProperty); } set { SetValue(UnassignedScheduleChartItemBackgroundProperty, value); } }

        /// <summary>Creates an observable collection of <see cref="DalvoZa.Windows.Controls.ScheduleChartItem"/> objects from all project (task) assignment information.</summary>
        /// <remarks>Assignments are automatically synchronized between the linked Gantt chart view and schedule chart view objects during their lifetime until explicitly disposed using <see cref="DisposeScheduleChartItems"/> method.<br />
        /// These assignments can be further managed through UI interaction at runtime and using the objects obtained as a result of this method call with your application code.<br />
        /// If user associated tags are required on Gantt chart items, they need to be assigned manually both on the schedule chart items and their corresponding Gantt chart items.</remarks>
        /// <returns>A collection of schedule chart items created from assignment information.</returns>
        public ObservableCollection<ScheduleChartItem> GetScheduleChartItems()
        {
            // The parameterless overload never adds predecessor links.
            const bool includingPredecessors = false;
            return GetScheduleChartItems(includingPredecessors);
        }

        /// <summary>Creates an observable collection of <see cref="DalvoZa.Windows.Controls.ScheduleChartItem"/> objects from all project (task) assignment information.</summary>
        /// <remarks>Assignments are automatically synchronized between the linked Gantt chart view and schedule chart view objects during their lifetime until explicitly disposed using <see cref="DisposeScheduleChartItems"/> method.<br />
        /// These assignments can be further managed through UI interaction at runtime and using the objects obtained as a result of this method call with your application code.<br />
        /// If user associated tags are required on Gantt chart items, they need to be assigned manually both on the schedule chart items and their corresponding Gantt chart items.</remarks>
        /// <param name="includingPredecessors">Specifies whether predecessor item objects are requested for the result (this only reports Gantt chart items linked to other Gantt chart items, since these are the only supported dependencies in <see cref="DalvoZa.Windows.Controls.GanttChartItem"/> objects).</param>
        /// <returns>A collection of schedule chart items created from assignment information.</returns>
        public ObservableCollection<ScheduleChartItem> GetScheduleChartItems(bool includingPredecessors)
        {
            var result = new ObservableCollection<ScheduleChartItem>();
            // The unassigned row is built only when content for it is set. A null list switches
            // off both the collecting and the unassigned row.
            List<GanttChartItem> collectedGanttChartItems = UnassignedScheduleChartItemContent != null ? new List<GanttChartItem>() : null;
            // When AssignableResources is set, resources found in the assignments are added to
            // that same collection, so it grows across calls. Without it, a temporary collection
            // is used.
            var assignableResources = AssignableResources ?? new ObservableCollection<string>();
            foreach (var resource in GetAssignedResources())
                if (!assignableResources.Contains(resource))
                    assignableResources.Add(resource);

            // This maps each task to all its copies across rows. It is used only to rebuild
            // predecessor links between the copies.
            var assignableGanttChartItems = includingPredecessors ? new Dictionary<GanttChartItem, List<GanttChartItem>>() : null;
            foreach (var resource in assignableResources)
            {
                // Each resource becomes one row, with the resource name as both tag and content. A
                // resource with no assignments still gets an empty row.
                var scheduleChartItem = new ScheduleChartItem { Tag = resource, Content = resource, Schedule = ResourceSchedules != null && ResourceSchedules.ContainsKey(resource) ? ResourceSchedules[resource] : null };
                var assignments = GetAssignments(resource).ToList();
                foreach (var assignment in assignments)
                {
                    var task = assignment.Key;
                    if (collectedGanttChartItems != null && !collectedGanttChartItems.Contains(task))
                        collectedGanttChartItems.Add(task);
                    // Each assignment is shown as a copy of the task. Tag points back to the task
                    // and ScheduleChartTag records the resource it came from;
                    // UpdateChangesFromScheduleChartItems uses both to apply edits.
                    var assignableGanttChartItem = new GanttChartItem
                    {
                        Tag = task,
                        ScheduleChartTag = resource,
                        Content = task.Content,
                        Start = task.Start,
                        Finish = task.Finish,
                        CompletedFinish = task.CompletedFinish,
                        IsMilestone = task.IsMilestone,
                        AssignmentsContent = assignment.Value != 1 ? String.Format(CultureInfo.InvariantCulture, "{0:0.##}%", assignment.Value * 100) : String.Empty,
                        MinStart = task.MinStart,
                        MaxStart = task.MaxStart,
                        MinFinish = task.MinFinish,
                        MaxFinish = task.MaxFinish
                    };
                    if (assignableGanttChartItems != null)
                    {
                        if (!assignableGanttChartItems.ContainsKey(task))
                            assignableGanttChartItems[task] = new List<GanttChartItem>();
                        assignableGanttChartItems[task].Add(assignableGanttChartItem);
                    }
                    scheduleChartItem.GanttChartItems.Add(assignableGanttChartItem);
                    // Content and timing edits on any copy are passed on to the other copies of
                    // the same task.
                    assignableGanttChartItem.ContentChanged += ScheduleChartAllocationItem_Changed;
                    assignableGanttChartItem.TimingChanged += ScheduleChartAllocationItem_Changed;
                }
                scheduleChartItem.GanttChartItemsChanged += ScheduleChartItem_GanttChartItemsChanged;
                result.Add(scheduleChartItem);
            }

            if (collectedGanttChartItems != null && managedItems != null)
            {
                var unassignedScheduleChartItem = new ScheduleChartItem { Tag = null, Content = UnassignedScheduleChartItemContent, ItemBackground = UnassignedScheduleChartItemBackground };
                // Leaf tasks without any assignment go to the unassigned row. Summary tasks are
                // never shown there.
                var tasks = managedItems.Where(i => !i.HasChildren && !collectedGanttChartItems.Contains(i)).ToList();
                foreach (var task in tasks)
                {
                    var assignableGanttChartItem = new GanttChartItem
                    {
                        Tag = task,
                        ScheduleChartTag = null,
                        Content = task.Content,
                        Start = task.Start,
                        Finish = task.Finish,
                        CompletedFinish = task.CompletedFinish,
                        IsMilestone = task.IsMilestone,
                        AssignmentsContent = String.Empty,
                        MinStart = task.MinStart,
                        MaxStart = task.MaxStart,
                        MinFinish = task.MinFinish,
                        MaxFinish = task.MaxFinish
                    };
                    if (assignableGanttChartItems != null)
                    {
                        if (!assignableGanttChartItems.ContainsKey(task))
                            assignableGanttChartItems[task] = new List<GanttChartItem>();
                        assignableGanttChartItems[task].Add(assignableGanttChartItem);
                    }
                    unassignedScheduleChartItem.GanttChartItems.Add(assignableGanttChartItem);
                }
                unassignedScheduleChartItem.GanttChartItemsChanged += UnassignedScheduleChartItem_GanttChartItemsChanged;
                // The unassigned row is always placed first.
                result.Insert(0, unassignedScheduleChartItem);
            }

            // Every copy of a task is linked to every copy of each predecessor task. A predecessor
            // that has no copy is skipped, and the link keeps the original dependency in Tag.
            if (includingPredecessors)
                foreach (var task in assignableGanttChartItems.Keys)
                    foreach (var item in assignableGanttChartItems[task])
                        if (task.Predecessors != null)
                        {
                            item.Predecessors = new PredecessorItemCollection();
                            foreach (var predecessor in task.Predecessors)
                            {
                                var predecessorTask = predecessor.Item;
                                if (predecessorTask == null || !assignableGanttChartItems.ContainsKey(predecessorTask))
                                    continue;
                                foreach (var predecessorItem in assignableGanttChartItems[predecessorTask])
                                    if (predecessorItem != null)
                                        item.Predecessors.Add(new PredecessorItem { Tag = predecessor, Item = predecessorItem, DependencyType = predecessor.DependencyType, Lag = predecessor.Lag });
                            }
                        }

            return result;
        }

        /// <summary>
        /// Copies the edited values onto every copy of the same task in all rows, including the
        /// edited one, then refreshes the layout of each row that changed.
        /// </summary>
        void ScheduleChartAllocationItem_Changed(object sender, EventArgs e)
        {
            var scheduleChartItem = sender as GanttChartItem;
            // Copies not placed in a schedule chart view have no rows to keep in sync.
            if (scheduleChartItem == null || scheduleChartItem.ScheduleChartView == null)
                return;
            var ganttChartItem = scheduleChartItem.Tag as GanttChartItem;
            if (ganttChartItem == null)
                return;
            var scheduleChartItems = scheduleChartItem.ScheduleChartView.Items;
            foreach (var allocationScheduleChartItem in scheduleChartItems)
                if (allocationScheduleChartItem.GanttChartItems != null)
                {
                    var found = false;
                    foreach (var allocationGanttChartItem in allocationScheduleChartItem.GanttChartItems)
                    {
                        var innerGanttChartItem = allocationGanttChartItem.Tag as GanttChartItem;
                        if (innerGanttChartItem == ganttChartItem)
                        {
                            allocationGanttChartItem.Content = scheduleChartItem.Content;
                            allocationGanttChartItem.Start = scheduleChartItem.Start;
                            allocationGanttChartItem.Finish = scheduleChartItem.Finish;
                            allocationGanttChartItem.CompletedFinish = scheduleChartItem.CompletedFinish;
                            allocationGanttChartItem.IsCompleted = scheduleChartItem.IsCompleted;
                            found = true;
                        }
                    }
                    if (found)
                    {
                        allocationScheduleChartItem.UpdateActualDisplayLineIndexes();
                        allocationScheduleChartItem.UpdateActualDisplayLineCount();
                        allocationScheduleChartItem.UpdateItemHeight();
                    }
                }
        }

        /// <summary>
        /// When a row ends up with several visible copies of the same task, for example after a
        /// drag, the extra copies are collapsed so each task appears once per row. The label on the
        /// remaining copy is cleared.
        /// </summary>
        void ScheduleChartItem_GanttChartItemsChanged(object sender, EventArgs e)
        {
            var scheduleChartItem = sender as ScheduleChartItem;
            if (scheduleChartItem == null || scheduleChartItem.GanttChartItems == null)
                return;
            foreach (var ganttChartItem in scheduleChartItem.GanttChartItems)
                if (ganttChartItem.BarVisibility == Visibility.Visible)
                {
                    var originalGanttChartItem = ganttChartItem.Tag as GanttChartItem;
                    bool isOtherVisibleCopy(GanttChartItem i) { return i != ganttChartItem && i.BarVisibility == Visibility.Visible && (i.Tag as GanttChartItem) == originalGanttChartItem; }
                    foreach (var otherGanttChartItem in scheduleChartItem.GanttChartItems.Where(isOtherVisibleCopy))
                    {
                        ganttChartItem.BarVisibility = Visibility.Collapsed;
                        if (!String.IsNullOrEmpty(otherGanttChartItem.AssignmentsContent as string))
                            otherGanttChartItem.AssignmentsContent = String.Empty;
                    }
                }
        }

        /// <summary>
        /// A task dropped into the unassigned row loses its percentage label and is removed from
        /// every resource row, so it cannot be both assigned and unassigned.
        /// </summary>
        void UnassignedScheduleChartItem_GanttChartItemsChanged(object sender, EventArgs e)
        {
            var scheduleChartItem = sender as ScheduleChartItem;
            if (scheduleChartItem == null || scheduleChartItem.ScheduleChartView == null)
                return;
            foreach (var ganttChartItem in scheduleChartItem.GanttChartItems)
            {
                if (!String.IsNullOrEmpty(ganttChartItem.AssignmentsContent as string))
                    ganttChartItem.AssignmentsContent = String.Empty; // Remove percentage from unassigned items
                var originalTask = ganttChartItem.Tag as GanttChartItem;
                if (originalTask != null)
                    foreach (var otherScheduleChartItem in scheduleChartItem.ScheduleChartView.Items)
                        if (otherScheduleChartItem != scheduleChartItem && otherScheduleChartItem.GanttChartItems != null)
                            foreach (var otherGanttChartItem in otherScheduleChartItem.GanttChartItems.ToArray())
                            {
                                var otherTask = otherGanttChartItem.Tag as GanttChartItem;
                                if (otherTask == originalTask)
                                    otherScheduleChartItem.GanttChartItems.Remove(otherGanttChartItem);
                            }
            }
        }

        /// <summary>Updates project (task) assignment information based on object changes in the specified observable collection of schedule chart items.</summary>
        /// <param name="scheduleChartItems">A collection of schedule chart items to be processed and synchronized.</param>
        public void UpdateChangesFromScheduleChartItems(ObservableCollection<ScheduleChartItem> scheduleChartItems)
        {
            // Each row is applied as one resource. The unassigned row has a null tag, so its
            // copies update the task but get no assignment.
            foreach (var scheduleChartItem in scheduleChartItems)
            {
                var resource = (string)scheduleChartItem.Tag;
                if (scheduleChartItem.GanttChartItems != null)
                    foreach (var scheduleChartAllocationItem in scheduleChartItem.GanttChartItems)
                    {
                        var task = scheduleChartAllocationItem.Tag as GanttChartItem;
                        var originalResource = scheduleChartAllocationItem.ScheduleChartTag as string;
                        // A copy whose task is no longer managed is treated as new, so the edit is
                        // kept as a new item.
                        if (task != null && !managedItems.Contains(task))
                            task = null; // The task has been detached from the GanttChartView 

                        if (task == null)
                        {
                            task = new GanttChartItem();
                            originalItems.Add(task);
                        }
                        task.Content = scheduleChartAllocationItem.Content;
                        task.Start = scheduleChartAllocationItem.Start;
                        task.Finish = scheduleChartAllocationItem.Finish;
                        task.CompletedFinish = scheduleChartAllocationItem.CompletedFinish;
                        task.IsMilestone = scheduleChartAllocationItem.IsMilestone;
                        // The old assignment is always removed first. A copy that stays visible is
                        // added back with its current row and units, which covers both moves
                        // between rows and changes of percentage.
                        if (originalResource != null)
                            RemoveAssignment(task, originalResource);

                        // Collapsed copies only have their old assignment removed, so a collapsed
                        // duplicate leaves no assignment behind.
                        if (scheduleChartAllocationItem.BarVisibility == Visibility.Visible)
                        {
                            if (resource != null)
                            {
                                // An empty label means 1.0 units. Otherwise the text before '%' is
                                // read as an invariant-culture number, for example "50%" gives
                                // 0.5. Text that is not a number makes Double.Parse throw.
                                var s = (scheduleChartAllocationItem.AssignmentsContent as string ?? String.Empty).Trim();
                                var unitUsage = 1d;
                                if (!String.IsNullOrEmpty(s))
                                {
                                    var index = s.IndexOf('%');
                                    if (index >= 0)
                                        s = s.Substring(0, index).Trim();
                                    unitUsage = Double.Parse(s, CultureInfo.InvariantCulture) / 100;
                                }
                                // The resource name is taken from the row content, not from its
                                // tag.
                                AddAssignment(task, new KeyValuePair<string, double>(scheduleChartItem.Content as string, unitUsage));
                            }
                            else if (!String.IsNullOrEmpty(task.AssignmentsContent as string))
                                task.AssignmentsContent = String.Empty; // Remove percentage from unassigned items                    
                        }
                    }
            }
        }

        /// <summary>Disposes synchronization events for all items of the specified observable collection of schedule chart items.</summary>
        /// <param name="scheduleChartItems">A collection of schedule chart items to be processed.</param>
        public void DisposeScheduleChartItems(ObservableCollection<ScheduleChartItem> scheduleChartItems)
        {
            // Unhooks the sync handlers of the rows and their copies and clears the tags, so the
            // copies no longer refer to the tasks or trigger updates on them.
            foreach (var scheduleChartItem in scheduleChartItems)
            {
                scheduleChartItem.GanttChartItemsChanged -= ScheduleChartItem_GanttChartItemsChanged;
                scheduleChartItem.GanttChartItemsChanged -= UnassignedScheduleChartItem_GanttChartItemsChanged;
                if (scheduleChartItem.GanttChartItems != null)
                {
                    foreach (var ganttChartItem in scheduleChartItem.GanttChartItems)
                    {
                        ganttChartItem.TimingChanged -= ScheduleChartAllocationItem_Changed;
                        ganttChartItem.ContentChanged -= ScheduleChartAllocationItem_Changed;
                        ganttChartItem.ScheduleChartTag = null;
                        ganttChartItem.Tag = null;
                    }
                    scheduleChartItem.Tag = null;
                }
            }
        }
        #endregion

        #region Load chart management members
        /// <summary>Creates an observable collection of <see cref="DalvoZa.Windows.Controls.LoadChartItem"/> objects from all resource load allocation information.</summary>
        /// <returns>A collection of load chart items created from resource load allocation.</returns>
        public ObservableCollection<LoadChartItem> GetLoadChartItems()
        {
            // Load chart projection of allocations
            var loadChartItems = new ObservableCollection<LoadChartItem>();
            // Only resources that appear in assignments get a load row. AssignableResources is not
            // used here.
            var assignedResources = GetAssignedResources().ToList();
            foreach (var resource in assignedResources)
            {
                var loadChartItem = new LoadChartItem { Tag = resource, Content = resource };
                foreach (var allocation in GetAllocations(resource))
                    loadChartItem.GanttChartItems.Add(new AllocationItem { Start = allocation.Key.Start, Finish = allocation.Key.Finish, Units = allocation.Value / (ResourceQuantities != null && ResourceQuantities.ContainsKey(resource) ? ResourceQuantities[resource] : 1), Content = String.Format(CultureInfo.InvariantCulture, "{0:0.##}%", allocation.Value * 100) });
                loadChartItems.Add(loadChartItem);
            }
            return loadChartItems;
        }

        /// <summary>Disposes synchronization events for all items of the specified observable collection of load chart items.</summary>
        /// <param name="loadChartItems">A collection of load chart items to be processed.</param>
        public void DisposeLoadChartItems(ObservableCollection<LoadChartItem> loadChartItems)
        {
            foreach (var loadChartItem in loadChartItems)
                loadChartItem.Tag = null;
        }
        #endregion

        #region PERT/CPM chart management members
        /// <summary>Creates an observable collection of <see cref="DalvoZa.Windows.Controls.Pert.PertChartItem"/> objects, adequate for PERT/CPM network representation, from all project management information.</summary>
        /// <param name="maxIndentation">Specifies the maximum indentation (hierarchy) view of the project to be represented on the PERT/CPM diagram (e.g. a value of 0 will present a single activity box grouping all project tasks).</param>
        /// <param name="startContent">Specifies the text for the start milestone activity of the PERT/CPM chart representation.</param>
        /// <param name="finishContent">Specifies the text for the finish milestone activity of the PERT/CPM chart representation.</param>
        /// <param name="linkContent">Specifies the text for the default displayed links between tasks in the PERT/CPM chart representation.</param>
        /// <param name="completedContentTemplate">Specifies the text template to display to linking tasks that correspond to a project task that has been 100% completed.</param>
        /// <param name="startingContentTemplate">Specifies the text template to display to linking tasks that correspond to a project task that has been partially completed.</param>
        /// <returns>A collection of PERT chart items created from project management information.</returns>
        public ObservableCollection<PertChartItem> GetPertChartItems(int maxIndentation = Int32.MaxValue, string startContent = "Start", string finishContent = "Finish", string linkContent = "Generic link", string completedContentTemplate = "{Content} completed", string startingContentTemplate = "{Content} starting")
        {
            // Returns null rather than an empty collection when no items are managed.
            if (managedItems == null)
                return null;
            // Create an observable collection mapped to GanttChartItems for PertChart
            var result = PertChartView.GetPertChartItems(managedItems.Select(t => ActivityItem.Get(t)), GetNextWorkingTime, maxIndentation, startContent, finishContent, linkContent, completedContentTemplate, startingContentTemplate);
            // The activity wrappers are cached only while the items are built, and the cache is
            // cleared right after, so they do not keep tasks alive between calls.
            ActivityItem.ClearCache();
            return result;
        }

        /// <summary>Disposes synchronization events for all items of the specified observable collection of PERT chart items.</summary>
        /// <param name="pertChartItems">A collection of PERT chart items to be processed.</param>
        public void DisposePertChartItems(ObservableCollection<PertChartItem> pertChartItems)
        {
            PertChartView.DisposePertChartItems(pertChartItems);
        }
        #endregion

        #region Network diagram view chart members
        /// <summary>Creates an observable collection of <see cref="DalvoZa.Windows.Controls.Pert.NetworkDiagramItem"/> objects, adequate for PERT/CPM network representation, from all project management information.</summary>
        /// <param name="maxIndentation">Specifies the maximum indentation (hierarchy) view of the project to be represented on the PERT/CPM diagram (e.g. a value of 0 will present a single activity box grouping all project tasks).</param>
        /// <param name="startContent">Specifies the text for the start milestone activity of the PERT/CPM chart representation.</param>
        /// <param name="finishContent">Specifies the text for the finish milestone activity of the PERT/CPM chart representation.</param>
        /// <returns>A collection of network diagram items created from project management information.</returns>
        public ObservableCollection<NetworkDiagramItem> GetNetworkDiagramItems(int maxIndentation = Int32.MaxValue, string startContent = "Start", string finishContent = "Finish")
        {
            if (managedItems == null)
                return null;
            // Create an observable collection mapped to GanttChartItems for NetworkDiagramItem
            var result = NetworkDiagramView.GetNetworkDiagramItems(managedItems.Select(t => ActivityItem.Get(t)), GetNextWorkingTime, GetPreviousWorkingTime, GetFinish, GetEffort, maxIndentation, startContent, finishContent);
            // The wrapper cache is cleared here for the same reason as for PERT items.
            ActivityItem.ClearCache();
            return result;
        }

        /// <summary>Disposes synchronization events for all items of the specified observable collection of network diagram items.</summary>
        /// <param name="networkDiagramItems">A collection of network diagram items to be processed.</param>
        public void DisposeNetworkDiagramItems(ObservableCollection<NetworkDiagramItem> networkDiagramItems)
        {
            NetworkDiagramView.DisposeNetworkDiagramItems(networkDiagramItems);
        }
        #endregion

        #region PERT/CPM chart critical path members
        /// <summary>Gets the collection of Gantt chart items belonging to the critical path in a PERT/CPM network.</summary>
        /// <returns>The collection of Gantt chart items belonging to the critical path in the PERT/CPM network.</returns>
        public IEnumerable<GanttChartItem> GetPertCriticalItems()
        {
            // Critical items are worked out on the activity wrappers and returned as the original
            // tasks.
            return PertChartView.GetPertCriticalItems<GanttChartItem, ActivityItem>(managedItems, t => ActivityItem.Get(t));
        }
        #endregion

        #region Loading and saving members
        /// <summary>Reads the stream Project XML Gantt chart project data along with included XML data for task attributes into the current Gantt chart view <see cref="Items"/> collection.</summary>
        /// <param name="stream">A stream containing the project data document.</param>
        public void LoadProjectXml(Stream stream)
        {
            LoadProjectXml(stream, (IList<string>)null);
        }

        /// <summary>Reads the stream Project XML Gantt chart project data along with included XML data for task attributes into the current Gantt chart view <see cref="Items"/> collection.</summary>
        /// <param name="stream">A stream containing the project data document.</param>
        /// <param name="assignableResources">A collection of commonly used resource names.</param>
        public void LoadProjectXml(Stream stream, IList<string> assignableResources)
        {
            var xmlSerializer = new ProjectXmlSerializer(this, assignableResources);
            xmlSerializer.Load(stream);
            // The stream is closed here, so a caller cannot reuse it after loading.
            stream.Close();
        }

        /// <summary>Reads the XML document containing Project XML Gantt chart project data along with included XML data for task attributes into the current Gantt chart view <see cref="Items"/> collection.</summary>
        /// <param name="document">An XML document containing the project data document.</param>
        public void LoadProjectXml(XDocument document)
        {
            LoadProjectXml(document, (IList<string>)null);
        }

        /// <summary>Reads the XML document containing Project XML Gantt chart project data along with included XML data for task attributes into the current Gantt chart view <see cref="Items"/> collection.</summary>
        /// <param name="document">An XML document containing the project data document.</param>
        /// <param name="assignableResources">A collection of commonly used resource names.</param>
        public void LoadProjectXml(XDocument document, IList<string> assignableResources)
        {
            var xmlSerializer = new ProjectXmlSerializer(this, assignableResources);
            xmlSerializer.Load(document);
        }

        /// <summary>Reads the XML string containing Project XML Gantt chart project data along with included XML data for task attributes into the current Gantt chart view <see cref="Items"/> collection.</summary>
        /// <param name="xml">The XML string describing project data containing XML data for task attributes.</param>
        /// <seealso cref="GetProjectXml()"/>
        public void LoadProjectXml(string xml)
        {
            LoadProjectXml(xml, (IList<string>)null);
        }

        /// <summary>Reads the XML string containing Project XML Gantt chart project data along with included XML data for task attributes into the current Gantt chart view <see cref="Items"/> collection.</summary>
        /// <param name="xml">The XML string describing project data containing XML data for task attributes.</param>
        /// <param name="assignableResources">A collection of commonly used resource names.</param>
        public void LoadProjectXml(string xml, IList<string> assignableResources)
        {
            var xmlSerializer = new ProjectXmlSerializer(this, assignableResources);
            xmlSerializer.Load(xml);
        }

        /// <summary>Writes the current Gantt chart view <see cref="Items"/> collection to the specified stream.</summary>
        /// <param name="stream">A stream containing the project data document.</param>
        public void SaveProjectXml(Stream stream)
        {
            SaveProjectXml(stream, (IList<string>)null);
        }

        /// <summary>Writes the current Gantt chart view <see cref="Items"/> collection to the specified stream.</summary>
        /// <param name="stream">A stream containing the project data document.</param>
        /// <param name="assignableResources">A collection of commonly used resource names.</param>
        public void SaveProjectXml(Stream stream, IList<string> assignableResources)
        {
            var xmlSerializer = new ProjectXmlSerializer(this, assignableResources);
            xmlSerializer.Save(stream);
            // Saving also closes the stream.
            stream.Close();
        }

        /// <summary>Presents the current Gantt chart view <see cref="Items"/> collection as a string object.</summary>
        /// <returns>A string representing corresponding project data containing XML data for task attributes.</returns>
        /// <seealso cref="LoadProjectXml(String)"/>
        public string GetProjectXml()
        {
            return GetProjectXml((IList<string>)null);
        }

        /// <summary>Presents the current Gantt chart view <see cref="Items"/> collection as a string object.</summary>
        /// <returns>A string representing corresponding project data containing XML data for task attributes.</returns>
        /// <param name="assignableResources">A collection of commonly used resource names.</param>
        /// <seealso cref="LoadProjectXml(String)"/>
        public string GetProjectXml(IList<string> assignableResources)
        {
            var xmlSerializer = new ProjectXmlSerializer(this, assignableResources);
            return xmlSerializer.GetXml();
        }
        #endregion

        #region Internal implementation
        /// <summary>
        /// Pre-increment: each call returns a value one higher than the last, so newer elements go
        /// on top.
        /// </summary>
        internal int GetNextZIndex() { return ++previousZIndex; }
        #endregion
    }
}
