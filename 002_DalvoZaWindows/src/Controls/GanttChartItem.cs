using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DalvoZa.Windows.Data;
namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Gantt chart task. Its dates are kept on the working time of the owning view, a summary
    /// follows its children, and its bar, row top and incoming dependency lines are computed for
    /// the templates. Changes of its data are recorded for undo.
    /// </summary>
    public class GanttChartItem : DataTreeGridItem, IGanttChartItem
    {
        /// <summary>
        /// Assigning the collection here gives every task an empty predecessor list, so links can
        /// be added to it at once.
        /// </summary>
        public GanttChartItem()
        {
            Predecessors = new PredecessorItemCollection();
        }

        #region Owners and hierarchy

        /// <summary>
        /// The collection that manages the item; it keeps Index, the hierarchy flags and the
        /// display row in step.
        /// </summary>
        internal GanttChartItemCollection Collection { get; set; }

        /// <summary>
        /// The links of other items that depend on this one.
        /// </summary>
        internal List<PredecessorItem> SuccessorPredecessorItems { get; } = new List<PredecessorItem>();

        private IGanttChartView ganttChartView;
        /// <summary>
        /// Gets the view that manages the item: a gantt chart view or the data grid that embeds one.
        /// </summary>
        public IGanttChartView GanttChartView
        {
            get { return ganttChartView; }
            internal set
            {
                if (value == ganttChartView)
                    return;
                ganttChartView = value;
                if (value == null)
                    return;
                // The dates are put on the view's working time, and the computed values follow
                // the view.
                CoerceTiming();
                UpdateWbsIndexString();
                UpdateCost();
                UpdateBar();
                UpdateComputedItemTop();
            }
        }

        /// <summary>
        /// The chart whose working time and positions the item uses: the view itself, or the chart
        /// embedded in the data grid.
        /// </summary>
        internal GanttChartView GetChartView()
        {
            var view = ganttChartView as GanttChartView;
            if (view != null)
                return view;
            var dataGrid = ganttChartView as GanttChartDataGrid;
            return dataGrid != null ? dataGrid.GanttChartView : null;
        }

        private IScheduleChartView scheduleChartView;
        /// <summary>
        /// Gets the schedule chart view that shows the item; for a bar of a schedule chart row
        /// this is the row's view unless it was set.
        /// </summary>
        public IScheduleChartView ScheduleChartView
        {
            get { return scheduleChartView ?? (ScheduleChartItem != null ? ScheduleChartItem.ScheduleChartView : null); }
            internal set { scheduleChartView = value; }
        }

        /// <summary>
        /// Gets or sets the schedule chart row that shows the item as one of its bars.
        /// </summary>
        public ScheduleChartItem ScheduleChartItem { get; set; }

        /// <summary>
        /// Gets or sets the resource that a schedule chart copy of a task was made for.
        /// </summary>
        public object ScheduleChartTag { get; set; }

        /// <summary>
        /// Parent and children come from the managing collection; while the item is not managed
        /// there are none. Descendants are the items after this one, in the managing collection or
        /// else in the view's, while they are indented more: for an item outside the list, such as
        /// a project root of indentation -1, that is every item of the view.
        /// </summary>
        public GanttChartItem Parent { get { return Collection != null ? Collection.GetParent(this) : null; } }
        public IEnumerable<GanttChartItem> Children { get { return Collection != null ? Collection.GetChildren(this) : Enumerable.Empty<GanttChartItem>(); } }
        public IEnumerable<GanttChartItem> Descendants
        {
            get
            {
                var items = Collection ?? (ganttChartView != null ? ganttChartView.ManagedItems : null);
                return items != null ? items.Skip(items.IndexOf(this) + 1).TakeWhile(i => i.Indentation > Indentation) : Enumerable.Empty<GanttChartItem>();
            }
        }
        public override IEnumerable<DataTreeGridItem> AllParents { get { return Collection != null ? Collection.GetAllParents(this).Cast<DataTreeGridItem>() : Enumerable.Empty<DataTreeGridItem>(); } }
        public override IEnumerable<DataTreeGridItem> AllChildren { get { return Descendants.Cast<DataTreeGridItem>(); } }

        private bool hasHierarchicalChildren;
        /// <summary>
        /// Gets whether the item has children in the hierarchy. HasChildren, which marks a summary,
        /// is also true for a virtual summary.
        /// </summary>
        public bool HasHierarchicalChildren
        {
            get { return hasHierarchicalChildren; }
            internal set
            {
                hasHierarchicalChildren = value;
                OnPropertyChanged("HasHierarchicalChildren");
                UpdateHasChildren();
            }
        }
        private void UpdateHasChildren()
        {
            var hasChildren = hasHierarchicalChildren || IsVirtualSummary;
            if (HasChildren == hasChildren)
                return;
            HasChildren = hasChildren;
        }

        /// <summary>
        /// One-based position in the managing collection, so the first item shows "1"; null while
        /// the item is not managed.
        /// </summary>
        public string IndexString { get { return Collection == null ? null : (Collection.IndexOf(this) + 1).ToString(CultureInfo.InvariantCulture); } }
        internal void UpdateIndexString() { OnPropertyChanged("IndexString"); }

        /// <summary>
        /// Determines whether this item depends on the specified item, directly, through other
        /// dependencies or through the hierarchy.
        /// </summary>
        public bool DependsOf(GanttChartItem dependentItem)
        {
            var view = GetChartView();
            return view != null && view.DependsOf(this, dependentItem);
        }

        #endregion

        #region Timing

        public DateTime Start { get { return (DateTime)GetValue(StartProperty); } set { SetValue(StartProperty, value); } }
        public static readonly DependencyProperty StartProperty = DependencyProperty.Register("Start", typeof(DateTime), typeof(GanttChartItem),
            new PropertyMetadata(DateTime.Today, OnStartChanged, CoerceStart));
        /// <summary>
        /// A summary starts with its first summarized child. Otherwise the start is moved to the
        /// next working time, or for a milestone shown at finish times to the previous one.
        /// </summary>
        private static object CoerceStart(DependencyObject d, object value)
        {
            var item = (GanttChartItem)d;
            var children = item.GetSummarizedChildren();
            if (children.Length > 0)
                return children.Min(i => i.Start);
            var view = item.GetChartView();
            if (view == null)
                return value;
            var schedule = view.GetItemSchedule(item);
            return item.IsMilestone && view.AreMilestonesFinishTimes == true ? view.GetPreviousWorkingTime((DateTime)value, schedule) : view.GetNextWorkingTime((DateTime)value, schedule);
        }
        private static void OnStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("Start");
            item.OnManagedDependencyPropertyChanged(e);
            // A start set while the view enforces dependency constraints is a push, not a choice.
            var view = item.GetChartView();
            if (view == null || view.itemsDuringEnforcingTaskDepencencyConstraints == null || view.itemsDuringEnforcingTaskDepencencyConstraints.Count == 0)
                item.preferredStart = (DateTime)e.NewValue;
            // The finish and the completed finish are bounded by the start.
            item.CoerceValue(FinishProperty);
            item.CoerceValue(CompletedFinishProperty);
            item.OnTimingChanged();
        }

        public DateTime Finish { get { return (DateTime)GetValue(FinishProperty); } set { SetValue(FinishProperty, value); } }
        public static readonly DependencyProperty FinishProperty = DependencyProperty.Register("Finish", typeof(DateTime), typeof(GanttChartItem),
            new PropertyMetadata(DateTime.Today.AddDays(1), OnFinishChanged, CoerceFinish));
        /// <summary>
        /// A summary finishes with its last summarized child and a milestone at its start.
        /// Otherwise the finish is moved back to the end of the previous working time, and never
        /// before the start.
        /// </summary>
        private static object CoerceFinish(DependencyObject d, object value)
        {
            var item = (GanttChartItem)d;
            var children = item.GetSummarizedChildren();
            if (children.Length > 0)
                return children.Max(i => i.Finish);
            if (item.IsMilestone)
                return item.Start;
            var finish = (DateTime)value;
            var view = item.GetChartView();
            if (view != null)
                finish = view.GetPreviousWorkingTime(finish, view.GetItemSchedule(item));
            return finish < item.Start ? item.Start : finish;
        }
        private static void OnFinishChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("Finish");
            item.OnManagedDependencyPropertyChanged(e);
            item.CoerceValue(CompletedFinishProperty);
            item.OnTimingChanged();
        }

        public DateTime CompletedFinish { get { return (DateTime)GetValue(CompletedFinishProperty); } set { SetValue(CompletedFinishProperty, value); } }
        public static readonly DependencyProperty CompletedFinishProperty = DependencyProperty.Register("CompletedFinish", typeof(DateTime), typeof(GanttChartItem),
            new PropertyMetadata(DateTime.Today, OnCompletedFinishChanged, CoerceCompletedFinish));
        /// <summary>
        /// The completed part of a summary has the share of its effort that its summarized children
        /// have completed. Otherwise the completed finish is moved back to the end of the previous
        /// working time; it always lies between the start and the finish.
        /// </summary>
        private static object CoerceCompletedFinish(DependencyObject d, object value)
        {
            var item = (GanttChartItem)d;
            var completedFinish = (DateTime)value;
            var children = item.GetSummarizedChildren();
            if (children.Length > 0)
            {
                double effort = children.Sum(i => (double)i.Effort.Ticks);
                double completedEffort = children.Sum(i => (double)i.CompletedEffort.Ticks);
                completedFinish = effort > 0 ? item.GetWorkingFinish(item.Start, TimeSpan.FromTicks((long)(item.Effort.Ticks * completedEffort / effort))) : children.All(i => i.IsCompleted) ? item.Finish : item.Start;
            }
            else
            {
                var view = item.GetChartView();
                if (view != null && completedFinish > item.Start && completedFinish < item.Finish)
                    completedFinish = view.GetPreviousWorkingTime(completedFinish, view.GetItemSchedule(item));
            }
            return completedFinish < item.Start ? item.Start : completedFinish > item.Finish ? item.Finish : completedFinish;
        }
        private static void OnCompletedFinishChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("CompletedFinish");
            item.OnManagedDependencyPropertyChanged(e);
            item.OnTimingChanged();
        }

        public bool IsMilestone { get { return (bool)GetValue(IsMilestoneProperty); } set { SetValue(IsMilestoneProperty, value); } }
        public static readonly DependencyProperty IsMilestoneProperty = DependencyProperty.Register("IsMilestone", typeof(bool), typeof(GanttChartItem),
            new PropertyMetadata(false, OnIsMilestoneChanged));
        private static void OnIsMilestoneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("IsMilestone");
            item.OnManagedDependencyPropertyChanged(e);
            item.CoerceTiming();
        }

        /// <summary>
        /// Puts the dates on the view's working time again and applies the milestone and summary
        /// rules, for example after the working time changed.
        /// </summary>
        public void CoerceTiming()
        {
            CoerceValue(StartProperty);
            CoerceValue(FinishProperty);
            CoerceValue(CompletedFinishProperty);
        }

        /// <summary>
        /// Working time from the start to the finish; setting it moves the finish.
        /// </summary>
        public TimeSpan Effort { get { return GetWorkingEffort(Start, Finish); } set { Finish = GetWorkingFinish(Start, value); } }
        /// <summary>
        /// Working time from the start to the completed finish; setting it moves the completed finish.
        /// </summary>
        public TimeSpan CompletedEffort { get { return GetWorkingEffort(Start, CompletedFinish); } set { CompletedFinish = GetWorkingFinish(Start, value); } }
        public TimeSpan Duration { get { return Finish - Start; } }
        public TimeSpan ActualDuration { get { return CompletedFinish - Start; } }
        /// <summary>
        /// Completed share of the effort, from 0 to 1; without effort it is 1 when the item is completed.
        /// </summary>
        public double Completion
        {
            get
            {
                var effort = Effort;
                return effort > TimeSpan.Zero ? (double)CompletedEffort.Ticks / effort.Ticks : IsCompleted ? 1 : 0;
            }
        }
        public bool HasStarted { get { return CompletedFinish > Start; } }
        private DateTime? preferredStart;
        /// <summary>
        /// The start that dependency constraints pull the task back to before pushing it after its
        /// predecessors: the start last set outside a constraint enforcement, never before its
        /// minimum start.
        /// </summary>
        public DateTime PreferredStart
        {
            get
            {
                var start = preferredStart ?? Start;
                return MinStart != null && MinStart.Value > start ? MinStart.Value : start;
            }
        }

        /// <summary>
        /// Moves the task to start at the specified time, keeping its effort and completed effort.
        /// </summary>
        public void RescheduleToStart(DateTime value)
        {
            var effort = Effort;
            var completedEffort = CompletedEffort;
            Start = value;
            if (IsMilestone)
                return;
            Effort = effort;
            CompletedEffort = completedEffort;
        }

        public bool IsCompleted { get { return (bool)GetValue(IsCompletedProperty); } set { SetValue(IsCompletedProperty, value); } }
        public static readonly DependencyProperty IsCompletedProperty = DependencyProperty.Register("IsCompleted", typeof(bool), typeof(GanttChartItem),
            new PropertyMetadata(false, OnIsCompletedChanged));
        /// <summary>
        /// A task's completion follows its completed finish, so setting it moves that to the
        /// finish or back to the start. A milestone has no completed part and keeps the value set.
        /// </summary>
        private static void OnIsCompletedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("IsCompleted");
            if (item.IsMilestone)
                return;
            if (item.IsCompleted && item.CompletedFinish < item.Finish)
                item.CompletedFinish = item.Finish;
            else if (!item.IsCompleted && item.CompletedFinish >= item.Finish)
                item.CompletedFinish = item.Start;
        }
        public void UpdateIsCompleted()
        {
            if (IsMilestone)
                return;
            var isCompleted = CompletedFinish >= Finish;
            if (IsCompleted != isCompleted)
                IsCompleted = isCompleted;
        }

        public Schedule Schedule { get { return (Schedule)GetValue(ScheduleProperty); } set { SetValue(ScheduleProperty, value); } }
        public static readonly DependencyProperty ScheduleProperty = DependencyProperty.Register("Schedule", typeof(Schedule), typeof(GanttChartItem),
            new PropertyMetadata(null, OnScheduleChanged));
        private static void OnScheduleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("Schedule");
            item.CoerceTiming();
            item.UpdateCost();
        }

        private TimeSpan GetWorkingEffort(DateTime start, DateTime finish)
        {
            var view = GetChartView();
            return view != null ? view.GetEffort(start, finish, view.GetItemSchedule(this)) : finish - start;
        }

        private DateTime GetWorkingFinish(DateTime start, TimeSpan effort)
        {
            var view = GetChartView();
            return view != null ? view.GetFinish(start, effort, view.GetItemSchedule(this)) : start + effort;
        }

        /// <summary>
        /// Everything that follows the dates: the computed values and their notifications, the
        /// bar, the lines of the successors, the parent summary, the cost, the schedule chart
        /// lines, the event, and the dependency constraints of a linked task.
        /// </summary>
        private void OnTimingChanged()
        {
            OnPropertyChanged("Effort");
            OnPropertyChanged("CompletedEffort");
            OnPropertyChanged("Duration");
            OnPropertyChanged("Completion");
            UpdateIsCompleted();
            UpdateBar();
            UpdateSuccessorDependencyLines();
            var parent = Parent;
            if (parent != null && IsParentSummarizationEnabled)
                parent.CoerceTiming();
            UpdateCost();
            if (ScheduleChartItem != null && ScheduleChartView != null && ScheduleChartView.UseMultipleLinesPerRow)
            {
                ScheduleChartItem.UpdateActualDisplayLineIndexes();
                ScheduleChartItem.UpdateActualDisplayLineCount();
            }
            if (TimingChanged != null)
                TimingChanged(this, EventArgs.Empty);
            var view = GetChartView();
            if (view != null && view.AreTaskDependencyConstraintsEnabled && IsLinked())
                view.EnsureDependencyConstraints();
        }
        public event EventHandler TimingChanged;

        /// <summary>
        /// Whether dependency constraints can involve the task: it has successors, or it or one of
        /// its parents has predecessors.
        /// </summary>
        private bool IsLinked()
        {
            return SuccessorPredecessorItems.Count > 0 || Predecessors != null && Predecessors.Count > 0 ||
                Collection != null && Collection.GetAllParents(this).Any(p => p.Predecessors != null && p.Predecessors.Count > 0);
        }

        #endregion

        #region Summary

        public bool IsSummaryEnabled { get { return (bool)GetValue(IsSummaryEnabledProperty); } set { SetValue(IsSummaryEnabledProperty, value); } }
        public static readonly DependencyProperty IsSummaryEnabledProperty = DependencyProperty.Register("IsSummaryEnabled", typeof(bool), typeof(GanttChartItem),
            new PropertyMetadata(true, OnIsSummaryEnabledChanged));
        private static void OnIsSummaryEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("IsSummaryEnabled");
            item.CoerceTiming();
        }

        public bool IsParentSummarizationEnabled { get { return (bool)GetValue(IsParentSummarizationEnabledProperty); } set { SetValue(IsParentSummarizationEnabledProperty, value); } }
        public static readonly DependencyProperty IsParentSummarizationEnabledProperty = DependencyProperty.Register("IsParentSummarizationEnabled", typeof(bool), typeof(GanttChartItem),
            new PropertyMetadata(true, OnIsParentSummarizationEnabledChanged));
        private static void OnIsParentSummarizationEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("IsParentSummarizationEnabled");
            var parent = item.Parent;
            if (parent != null)
                parent.CoerceTiming();
        }

        /// <summary>
        /// Gets or sets whether the item is a summary (HasChildren) even without children; its
        /// timing is then its own.
        /// </summary>
        public bool IsVirtualSummary { get { return (bool)GetValue(IsVirtualSummaryProperty); } set { SetValue(IsVirtualSummaryProperty, value); } }
        public static readonly DependencyProperty IsVirtualSummaryProperty = DependencyProperty.Register("IsVirtualSummary", typeof(bool), typeof(GanttChartItem),
            new PropertyMetadata(false, OnIsVirtualSummaryChanged));
        private static void OnIsVirtualSummaryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("IsVirtualSummary");
            item.UpdateHasChildren();
        }

        private static readonly GanttChartItem[] noItems = new GanttChartItem[0];
        /// <summary>
        /// The children whose timing a summary follows; none unless the item has children and
        /// summarizing is enabled.
        /// </summary>
        private GanttChartItem[] GetSummarizedChildren()
        {
            if (!hasHierarchicalChildren || !IsSummaryEnabled || Collection == null)
                return noItems;
            return Collection.GetChildren(this).Where(i => i.IsParentSummarizationEnabled).ToArray();
        }

        /// <summary>
        /// Recomputes what a summary takes from its children, after the hierarchy changed.
        /// </summary>
        internal void UpdateSummary()
        {
            CoerceTiming();
            UpdateCost();
        }

        #endregion

        #region Data

        public object AssignmentsContent { get { return GetValue(AssignmentsContentProperty); } set { SetValue(AssignmentsContentProperty, value); } }
        public static readonly DependencyProperty AssignmentsContentProperty = DependencyProperty.Register("AssignmentsContent", typeof(object), typeof(GanttChartItem),
            new PropertyMetadata(null, OnAssignmentsContentChanged));
        private static void OnAssignmentsContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("AssignmentsContent");
            item.OnManagedDependencyPropertyChanged(e);
            item.UpdateCost();
        }

        /// <summary>
        /// Gets the resource assignments parsed from AssignmentsContent.
        /// </summary>
        public GanttChartItemAssignments Assignments { get { return new GanttChartItemAssignments(this); } }

        public DateTime? BaselineStart { get { return (DateTime?)GetValue(BaselineStartProperty); } set { SetValue(BaselineStartProperty, value); } }
        public static readonly DependencyProperty BaselineStartProperty = DependencyProperty.Register("BaselineStart", typeof(DateTime?), typeof(GanttChartItem),
            new PropertyMetadata(null, OnBaselineChanged));
        public DateTime? BaselineFinish { get { return (DateTime?)GetValue(BaselineFinishProperty); } set { SetValue(BaselineFinishProperty, value); } }
        public static readonly DependencyProperty BaselineFinishProperty = DependencyProperty.Register("BaselineFinish", typeof(DateTime?), typeof(GanttChartItem),
            new PropertyMetadata(null, OnBaselineChanged));
        private static void OnBaselineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged(e.Property.Name);
            item.OnManagedDependencyPropertyChanged(e);
            item.UpdateBar();
        }

        public DateTime? MinStart { get { return (DateTime?)GetValue(MinStartProperty); } set { SetValue(MinStartProperty, value); } }
        public static readonly DependencyProperty MinStartProperty = DependencyProperty.Register("MinStart", typeof(DateTime?), typeof(GanttChartItem),
            new PropertyMetadata(null, OnDataPropertyChanged));
        public DateTime? MaxStart { get { return (DateTime?)GetValue(MaxStartProperty); } set { SetValue(MaxStartProperty, value); } }
        public static readonly DependencyProperty MaxStartProperty = DependencyProperty.Register("MaxStart", typeof(DateTime?), typeof(GanttChartItem),
            new PropertyMetadata(null, OnDataPropertyChanged));
        public DateTime? MinFinish { get { return (DateTime?)GetValue(MinFinishProperty); } set { SetValue(MinFinishProperty, value); } }
        public static readonly DependencyProperty MinFinishProperty = DependencyProperty.Register("MinFinish", typeof(DateTime?), typeof(GanttChartItem),
            new PropertyMetadata(null, OnDataPropertyChanged));
        public DateTime? MaxFinish { get { return (DateTime?)GetValue(MaxFinishProperty); } set { SetValue(MaxFinishProperty, value); } }
        public static readonly DependencyProperty MaxFinishProperty = DependencyProperty.Register("MaxFinish", typeof(DateTime?), typeof(GanttChartItem),
            new PropertyMetadata(null, OnDataPropertyChanged));
        /// <summary>
        /// Notifies and records for undo a change of data that nothing else follows.
        /// </summary>
        private static void OnDataPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged(e.Property.Name);
            item.OnManagedDependencyPropertyChanged(e);
        }

        public bool AreDependencyConstraintsEnabled { get { return (bool)GetValue(AreDependencyConstraintsEnabledProperty); } set { SetValue(AreDependencyConstraintsEnabledProperty, value); } }
        public static readonly DependencyProperty AreDependencyConstraintsEnabledProperty = DependencyProperty.Register("AreDependencyConstraintsEnabled", typeof(bool), typeof(GanttChartItem),
            new PropertyMetadata(true, OnSettingChanged));
        public int LevelingPriority { get { return (int)GetValue(LevelingPriorityProperty); } set { SetValue(LevelingPriorityProperty, value); } }
        public static readonly DependencyProperty LevelingPriorityProperty = DependencyProperty.Register("LevelingPriority", typeof(int), typeof(GanttChartItem),
            new PropertyMetadata(0, OnSettingChanged));
        public bool IsBarReadOnly { get { return (bool)GetValue(IsBarReadOnlyProperty); } set { SetValue(IsBarReadOnlyProperty, value); } }
        public static readonly DependencyProperty IsBarReadOnlyProperty = DependencyProperty.Register("IsBarReadOnly", typeof(bool), typeof(GanttChartItem),
            new PropertyMetadata(false, OnSettingChanged));
        public bool IsVirtuallyVisible { get { return (bool)GetValue(IsVirtuallyVisibleProperty); } set { SetValue(IsVirtuallyVisibleProperty, value); } }
        public static readonly DependencyProperty IsVirtuallyVisibleProperty = DependencyProperty.Register("IsVirtuallyVisible", typeof(bool), typeof(GanttChartItem),
            new PropertyMetadata(false, OnSettingChanged));
        private static void OnSettingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged(e.Property.Name);
        }

        public string WbsIndexString { get { return (string)GetValue(WbsIndexStringProperty); } set { SetValue(WbsIndexStringProperty, value); } }
        public static readonly DependencyProperty WbsIndexStringProperty = DependencyProperty.Register("WbsIndexString", typeof(string), typeof(GanttChartItem),
            new PropertyMetadata(null, OnWbsIndexStringChanged));
        /// <summary>
        /// A code set from outside is custom and is kept; setting null returns to the computed code.
        /// Computed codes below the item start with its code, so they are computed again.
        /// </summary>
        private static void OnWbsIndexStringChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("WbsIndexString");
            if (item.isUpdatingWbsIndexString)
                return;
            // A computed code is recorded as null, so that undoing returns to the computed code.
            var oldValue = item.IsCustomWbsIndexString ? e.OldValue : null;
            item.IsCustomWbsIndexString = e.NewValue != null;
            item.OnManagedDependencyPropertyChanged(new DependencyPropertyChangedEventArgs(e.Property, oldValue, e.NewValue));
            if (!item.IsCustomWbsIndexString)
                item.UpdateWbsIndexString();
            foreach (var child in item.Descendants.ToArray())
                child.UpdateWbsIndexString();
        }
        /// <summary>
        /// Gets whether WbsIndexString was set from outside rather than computed.
        /// </summary>
        public bool IsCustomWbsIndexString { get; private set; }
        private bool isUpdatingWbsIndexString;
        /// <summary>
        /// One-based position among the items of the same parent.
        /// </summary>
        private int wbsNumber;
        /// <summary>
        /// Computes the WBS code from the parent's code and the position among its children, joined
        /// by the view's separator, for example "1.2.3". A custom code is kept.
        /// </summary>
        public void UpdateWbsIndexString()
        {
            var items = Collection;
            int index = items != null ? items.IndexOf(this) : -1;
            if (index < 0)
                return;
            // The number continues from the previous sibling, which is found before any item of a
            // lower level; deeper items between them are its descendants.
            wbsNumber = 1;
            for (int i = index; i-- > 0; )
            {
                var previousItem = items[i];
                if (previousItem.Indentation < Indentation)
                    break;
                if (previousItem.Indentation == Indentation)
                {
                    wbsNumber = previousItem.wbsNumber + 1;
                    break;
                }
            }
            if (IsCustomWbsIndexString)
                return;
            var parent = items.GetParent(index);
            var view = GetChartView();
            var separator = view != null ? view.WbsIndexStringSeparator : ".";
            isUpdatingWbsIndexString = true;
            WbsIndexString = (parent != null ? parent.WbsIndexString + separator : string.Empty) + wbsNumber.ToString(CultureInfo.InvariantCulture);
            isUpdatingWbsIndexString = false;
        }

        public PredecessorItemCollection Predecessors { get { return (PredecessorItemCollection)GetValue(PredecessorsProperty); } set { SetValue(PredecessorsProperty, value); } }
        public static readonly DependencyProperty PredecessorsProperty = DependencyProperty.Register("Predecessors", typeof(PredecessorItemCollection), typeof(GanttChartItem),
            new PropertyMetadata(null, OnPredecessorsChanged));
        /// <summary>
        /// A replaced collection gives up its links, so they no longer act on this item; a null
        /// collection means the item takes no links.
        /// </summary>
        private static void OnPredecessorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            var oldPredecessors = e.OldValue as PredecessorItemCollection;
            if (oldPredecessors != null)
                oldPredecessors.DependentItem = null;
            var newPredecessors = e.NewValue as PredecessorItemCollection;
            if (newPredecessors != null)
                newPredecessors.DependentItem = item;
            item.OnPropertyChanged("Predecessors");
            item.OnManagedDependencyPropertyChanged(e);
            item.OnPredecessorsChanged();
        }
        /// <summary>
        /// Called when the links change: the incoming lines are drawn again and the dependency
        /// constraints are applied.
        /// </summary>
        internal void OnPredecessorsChanged()
        {
            UpdateDependencyLines();
            var view = GetChartView();
            if (view != null && view.AreTaskDependencyConstraintsEnabled)
                view.EnsureDependencyConstraints();
        }

        #endregion

        #region Cost

        /// <summary>
        /// Gets the cost computed by UpdateCost.
        /// </summary>
        public double Cost { get; private set; }
        /// <summary>
        /// Computes the cost from the view's cost settings: a task costs the task initiation cost
        /// and a summary the costs of its children; each assignment adds the resource usage cost
        /// and, on a task, the hourly cost for the effort, times the allocation units. A change
        /// reaches the parent.
        /// </summary>
        public void UpdateCost()
        {
            var view = GetChartView();
            if (view == null)
                return;
            double cost = hasHierarchicalChildren && Collection != null ? Collection.GetChildren(this).Sum(i => i.Cost) : view.TaskInitiationCost;
            foreach (var assignment in view.GetAssignments(this))
            {
                var resource = assignment.Key;
                var usageCost = view.SpecificResourceUsageCosts != null && view.SpecificResourceUsageCosts.ContainsKey(resource) ? view.SpecificResourceUsageCosts[resource] : view.DefaultResourceUsageCost;
                var hourCost = view.SpecificResourceHourCosts != null && view.SpecificResourceHourCosts.ContainsKey(resource) ? view.SpecificResourceHourCosts[resource] : view.DefaultResourceHourCost;
                cost += (usageCost + (!HasChildren ? hourCost * Effort.TotalHours : 0)) * assignment.Value;
            }
            if (cost == Cost)
                return;
            Cost = cost;
            OnPropertyChanged("Cost");
            var parent = Parent;
            if (parent != null)
                parent.UpdateCost();
        }

        #endregion

        #region Rows

        public int? DisplayRowIndex { get { return (int?)GetValue(DisplayRowIndexProperty); } set { SetValue(DisplayRowIndexProperty, value); } }
        public static readonly DependencyProperty DisplayRowIndexProperty = DependencyProperty.Register("DisplayRowIndex", typeof(int?), typeof(GanttChartItem),
            new PropertyMetadata(null, OnSettingChanged));

        public int ActualDisplayRowIndex { get { return (int)GetValue(ActualDisplayRowIndexProperty); } set { SetValue(ActualDisplayRowIndexProperty, value); } }
        public static readonly DependencyProperty ActualDisplayRowIndexProperty = DependencyProperty.Register("ActualDisplayRowIndex", typeof(int), typeof(GanttChartItem),
            new PropertyMetadata(0, OnActualDisplayRowIndexChanged));
        private static void OnActualDisplayRowIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("ActualDisplayRowIndex");
            item.UpdateComputedItemTop();
            if (item.ActualDisplayRowIndexChanged != null)
                item.ActualDisplayRowIndexChanged(item, EventArgs.Empty);
        }
        public event EventHandler ActualDisplayRowIndexChanged;

        public int? DisplayLineIndex { get { return (int?)GetValue(DisplayLineIndexProperty); } set { SetValue(DisplayLineIndexProperty, value); } }
        public static readonly DependencyProperty DisplayLineIndexProperty = DependencyProperty.Register("DisplayLineIndex", typeof(int?), typeof(GanttChartItem),
            new PropertyMetadata(null, OnDisplayLineIndexChanged));
        private static void OnDisplayLineIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("DisplayLineIndex");
            if (item.ScheduleChartItem != null)
                item.ScheduleChartItem.UpdateActualDisplayLineIndexes();
        }

        public int ActualDisplayLineIndex { get { return (int)GetValue(ActualDisplayLineIndexProperty); } set { SetValue(ActualDisplayLineIndexProperty, value); } }
        public static readonly DependencyProperty ActualDisplayLineIndexProperty = DependencyProperty.Register("ActualDisplayLineIndex", typeof(int), typeof(GanttChartItem),
            new PropertyMetadata(0, OnActualDisplayLineIndexChanged));
        private static void OnActualDisplayLineIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("ActualDisplayLineIndex");
            item.UpdateComputedItemTop();
            // The row has as many lines as its bars use.
            if (item.ScheduleChartItem != null)
                item.ScheduleChartItem.UpdateActualDisplayLineCount();
        }

        public double ItemHeight { get { return (double)GetValue(ItemHeightProperty); } set { SetValue(ItemHeightProperty, value); } }
        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(GanttChartItem),
            new PropertyMetadata(double.NaN, OnSettingChanged));

        public Brush ItemBackground { get { return (Brush)GetValue(ItemBackgroundProperty); } set { SetValue(ItemBackgroundProperty, value); } }
        public static readonly DependencyProperty ItemBackgroundProperty = DependencyProperty.Register("ItemBackground", typeof(Brush), typeof(GanttChartItem),
            new PropertyMetadata(null, OnItemAppearanceChanged));
        public Brush ItemForeground { get { return (Brush)GetValue(ItemForegroundProperty); } set { SetValue(ItemForegroundProperty, value); } }
        public static readonly DependencyProperty ItemForegroundProperty = DependencyProperty.Register("ItemForeground", typeof(Brush), typeof(GanttChartItem),
            new PropertyMetadata(null, OnItemAppearanceChanged));
        private static void OnItemAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged(e.Property.Name);
            var gcv = item.GetChartView();
            if (gcv == null)
                return;
            // Colours only affect highlights or adorners when the view draws them per item.
            if (gcv.IsIndividualItemNonworkingTimeHighlighted)
                gcv.OnItemNonworkingHighlightsSourceChanged();
            if (gcv.AreIndividualItemAppearanceSettingsApplied)
                gcv.OnItemAdornersSourceChanged(false);
        }

        protected override void OnVisibilityChanged()
        {
            base.OnVisibilityChanged();
            if (VisibilityChanged != null)
                VisibilityChanged(this, EventArgs.Empty);
            // Lines are drawn only between shown bars.
            UpdateDependencyLines();
            UpdateSuccessorDependencyLines();
        }
        public event EventHandler VisibilityChanged;

        #endregion

        #region Bar layout

        public Visibility BarVisibility { get { return (Visibility)GetValue(BarVisibilityProperty); } set { SetValue(BarVisibilityProperty, value); } }
        public static readonly DependencyProperty BarVisibilityProperty = DependencyProperty.Register("BarVisibility", typeof(Visibility), typeof(GanttChartItem),
            new PropertyMetadata(Visibility.Visible, OnBarVisibilityChanged));
        private static void OnBarVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.OnPropertyChanged("BarVisibility");
            // Hidden bars take no line in their schedule chart row.
            if (item.ScheduleChartItem != null)
            {
                item.ScheduleChartItem.UpdateActualDisplayLineIndexes();
                item.ScheduleChartItem.UpdateActualDisplayLineCount();
            }
            item.UpdateDependencyLines();
            item.UpdateSuccessorDependencyLines();
        }
        private bool IsBarShown { get { return IsVisible && BarVisibility == Visibility.Visible; } }

        /// <summary>
        /// Position of the bar's start on the timeline; the item's container is placed there.
        /// </summary>
        public double ComputedBarLeft { get { return (double)GetValue(ComputedBarLeftProperty); } private set { SetValue(ComputedBarLeftProperty, value); } }
        public static readonly DependencyProperty ComputedBarLeftProperty = DependencyProperty.Register("ComputedBarLeft", typeof(double), typeof(GanttChartItem), new PropertyMetadata(0.0));
        /// <summary>
        /// Width of the bar from the start to the finish (0 for a milestone).
        /// </summary>
        public double ComputedBarWidth { get { return (double)GetValue(ComputedBarWidthProperty); } private set { SetValue(ComputedBarWidthProperty, value); } }
        public static readonly DependencyProperty ComputedBarWidthProperty = DependencyProperty.Register("ComputedBarWidth", typeof(double), typeof(GanttChartItem), new PropertyMetadata(0.0));
        /// <summary>
        /// Width of the completed part, from the bar's start to the completed finish; 0 for a
        /// summary while the view hides summary progress.
        /// </summary>
        public double ComputedCompletedBarWidth { get { return (double)GetValue(ComputedCompletedBarWidthProperty); } private set { SetValue(ComputedCompletedBarWidthProperty, value); } }
        public static readonly DependencyProperty ComputedCompletedBarWidthProperty = DependencyProperty.Register("ComputedCompletedBarWidth", typeof(double), typeof(GanttChartItem), new PropertyMetadata(0.0));
        /// <summary>
        /// Start of the baseline relative to the bar's start (ComputedBarLeft), as the template is
        /// laid out from the bar's start.
        /// </summary>
        public double ComputedBaselineLeft { get { return (double)GetValue(ComputedBaselineLeftProperty); } private set { SetValue(ComputedBaselineLeftProperty, value); } }
        public static readonly DependencyProperty ComputedBaselineLeftProperty = DependencyProperty.Register("ComputedBaselineLeft", typeof(double), typeof(GanttChartItem), new PropertyMetadata(0.0));
        /// <summary>
        /// Width of the baseline (0 without a baseline finish, as for a milestone).
        /// </summary>
        public double ComputedBaselineWidth { get { return (double)GetValue(ComputedBaselineWidthProperty); } private set { SetValue(ComputedBaselineWidthProperty, value); } }
        public static readonly DependencyProperty ComputedBaselineWidthProperty = DependencyProperty.Register("ComputedBaselineWidth", typeof(double), typeof(GanttChartItem), new PropertyMetadata(0.0));

        /// <summary>
        /// Computes the bar from the view's positions of the dates, then draws the incoming
        /// dependency lines again. An item outside a view keeps its values.
        /// </summary>
        public void UpdateBar()
        {
            var view = GetChartView();
            if (view == null)
                return;
            var left = view.GetPosition(Start);
            var width = Math.Max(0, view.GetPosition(Finish) - left);
            ComputedBarLeft = left;
            ComputedBarWidth = width;
            ComputedCompletedBarWidth = HasChildren && !view.IsSummaryTaskCompletedEffortVisible ? 0 : Math.Min(width, Math.Max(0, view.GetPosition(CompletedFinish) - left));
            if (BaselineStart != null)
            {
                var baselineLeft = view.GetPosition(BaselineStart.Value);
                ComputedBaselineLeft = baselineLeft - left;
                ComputedBaselineWidth = BaselineFinish != null ? Math.Max(0, view.GetPosition(BaselineFinish.Value) - baselineLeft) : 0;
            }
            else
            {
                ComputedBaselineLeft = 0;
                ComputedBaselineWidth = 0;
            }
            UpdateDependencyLines();
        }

        /// <summary>
        /// Top of the item's row (and line) in the chart; the item's container is placed there.
        /// </summary>
        public double ComputedItemTop { get { return (double)GetValue(ComputedItemTopProperty); } private set { SetValue(ComputedItemTopProperty, value); } }
        public static readonly DependencyProperty ComputedItemTopProperty = DependencyProperty.Register("ComputedItemTop", typeof(double), typeof(GanttChartItem),
            new PropertyMetadata(0.0, OnComputedItemTopChanged));
        private static void OnComputedItemTopChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as GanttChartItem;
            if (item == null)
                return;
            item.UpdateDependencyLines();
            item.UpdateSuccessorDependencyLines();
        }

        /// <summary>
        /// With uniform heights the top is the display row times the view's ItemHeight, for
        /// example 3 times 20 gives 60. Otherwise each preceding row counts as its tallest visible
        /// item (rows of the main schedule chart view when there is one), with NaN meaning the
        /// default height, an empty row counts as the default height, and the item's line inside
        /// its row is added at the default height.
        /// </summary>
        public void UpdateComputedItemTop()
        {
            var view = GetChartView();
            if (view == null)
                return;
            var itemHeight = view.ItemHeight;
            var rowIndex = ActualDisplayRowIndex;
            double top;
            if (!view.AreIndividualItemHeightsApplied)
                top = rowIndex * itemHeight;
            else
            {
                var rowHeights = new Dictionary<int, double>();
                if (view.MainScheduleChartView != null)
                {
                    if (view.MainScheduleChartView.ManagedItems != null)
                        foreach (var row in view.MainScheduleChartView.ManagedItems.Where(i => i.IsVisible && i.ActualDisplayRowIndex < rowIndex))
                            AddRowHeight(rowHeights, row.ActualDisplayRowIndex, double.IsNaN(row.ItemHeight) ? itemHeight : row.ItemHeight);
                }
                else if (view.MainGanttChartView != null && view.MainGanttChartView.ManagedItems != null)
                {
                    foreach (var item in view.MainGanttChartView.ManagedItems.Where(i => i.IsVisible && i.ActualDisplayRowIndex < rowIndex))
                        AddRowHeight(rowHeights, item.ActualDisplayRowIndex, double.IsNaN(item.ItemHeight) ? itemHeight : item.ItemHeight);
                }
                top = 0;
                for (var i = 0; i < rowIndex; i++)
                {
                    double rowHeight;
                    top += rowHeights.TryGetValue(i, out rowHeight) ? rowHeight : itemHeight;
                }
                top += ActualDisplayLineIndex * itemHeight;
            }
            ComputedItemTop = top;
        }
        private static void AddRowHeight(Dictionary<int, double> rowHeights, int rowIndex, double height)
        {
            double rowHeight;
            if (!rowHeights.TryGetValue(rowIndex, out rowHeight) || height > rowHeight)
                rowHeights[rowIndex] = height;
        }

        #endregion

        #region Dependency lines

        private const double dependencyLineMargin = 6;
        private const double arrowLength = 4;
        private const double arrowHalfWidth = 3;
        private bool isWaitingToUpdateDependencyLines;

        /// <summary>
        /// Draws the incoming dependency lines again: each PredecessorItem of this item gets its
        /// ComputedLineGeometry. Requests are gathered and served once on the dispatcher, after the
        /// bars and rows they depend on are updated.
        /// </summary>
        public void UpdateDependencyLines()
        {
            if (isWaitingToUpdateDependencyLines)
                return;
            isWaitingToUpdateDependencyLines = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                isWaitingToUpdateDependencyLines = false;
                ComputeDependencyLines();
            }));
        }

        private void UpdateSuccessorDependencyLines()
        {
            foreach (var predecessorItem in SuccessorPredecessorItems.ToArray())
                if (predecessorItem.DependentItem != null)
                    predecessorItem.DependentItem.UpdateDependencyLines();
        }

        /// <summary>
        /// The view's CreatingDependencyLine event is raised for each line that is drawn.
        /// </summary>
        private void ComputeDependencyLines()
        {
            var predecessors = Predecessors;
            if (predecessors == null)
                return;
            var view = GetChartView();
            foreach (var predecessorItem in predecessors.ToArray())
            {
                var geometry = view != null ? GetDependencyLineGeometry(view, predecessorItem) : null;
                predecessorItem.ComputedLineGeometry = geometry;
                if (geometry != null)
                    view.OnCreatingDependencyLine(this, predecessorItem);
            }
        }

        /// <summary>
        /// The line leaves the predecessor's bar at its finish (going right) or its start (going
        /// left) and enters this item's bar at its start (coming from the left) or its finish
        /// (coming from the right), at the middle of the rows, with one vertical segment when it
        /// fits between the two ends, or around the end of this item's row otherwise. The arrow
        /// head points into the bar. Points are relative to this item's bar start and row top.
        /// </summary>
        private Geometry GetDependencyLineGeometry(GanttChartView view, PredecessorItem predecessorItem)
        {
            var predecessor = predecessorItem.Item;
            var dependencyType = predecessorItem.DependencyType;
            var itemHeight = view.ItemHeight;
            if (predecessor == null || dependencyType == DependencyType.Unknown || !IsBarShown || !predecessor.IsBarShown || double.IsNaN(itemHeight))
                return null;
            var isFromFinish = dependencyType == DependencyType.FinishStart || dependencyType == DependencyType.FinishFinish;
            var isToStart = dependencyType == DependencyType.FinishStart || dependencyType == DependencyType.StartStart;
            var left = view.GetPosition(Start);
            var xs = view.GetPosition(isFromFinish ? predecessor.Finish : predecessor.Start) - left;
            var ys = predecessor.ComputedItemTop - ComputedItemTop + itemHeight / 2;
            var xt = view.GetPosition(isToStart ? Start : Finish) - left;
            var yt = itemHeight / 2;
            var sourceDirection = isFromFinish ? 1 : -1;
            var targetDirection = isToStart ? 1 : -1;
            // Bounds of a vertical segment that leaves the source and reaches the target each by
            // at least the margin.
            var low = isFromFinish ? xs + dependencyLineMargin : double.NegativeInfinity;
            var high = isFromFinish ? double.PositiveInfinity : xs - dependencyLineMargin;
            if (isToStart)
                high = Math.Min(high, xt - dependencyLineMargin);
            else
                low = Math.Max(low, xt + dependencyLineMargin);
            var points = new List<Point> { new Point(xs, ys) };
            if (low <= high)
            {
                var x = isFromFinish ? low : high;
                points.Add(new Point(x, ys));
                points.Add(new Point(x, yt));
            }
            else
            {
                var sourceX = xs + sourceDirection * dependencyLineMargin;
                var targetX = xt - targetDirection * dependencyLineMargin;
                var y = yt > ys ? 0 : itemHeight;
                points.Add(new Point(sourceX, ys));
                points.Add(new Point(sourceX, y));
                points.Add(new Point(targetX, y));
                points.Add(new Point(targetX, yt));
            }
            points.Add(new Point(xt, yt));
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], false, false);
                context.PolyLineTo(points.Skip(1).ToList(), true, true);
                context.BeginFigure(new Point(xt, yt), true, true);
                context.PolyLineTo(new[] { new Point(xt - targetDirection * arrowLength, yt - arrowHalfWidth), new Point(xt - targetDirection * arrowLength, yt + arrowHalfWidth) }, true, true);
            }
            geometry.Freeze();
            return geometry;
        }

        #endregion

        #region Change notification and undo

        public event EventHandler ContentChanged;

        /// <summary>
        /// Every change of the item's data passes here: ContentChanged is raised for the content,
        /// and the change is recorded for undo after the base handling.
        /// </summary>
        public override void OnManagedDependencyPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnManagedDependencyPropertyChanged(e);
            if (e.Property == ContentProperty && ContentChanged != null)
                ContentChanged(this, EventArgs.Empty);
            AddPropertyChangeToUndoQueue(e.Property, e.OldValue, e.NewValue);
        }

        /// <summary>
        /// The view may be a Gantt chart or a data grid wrapping one. Without either, with undo
        /// off, or for an item outside the managed list (such as the root built to save a
        /// project), nothing is recorded.
        /// </summary>
        protected internal void AddPropertyChangeToUndoQueue(DependencyProperty property, object oldValue, object newValue)
        {
            var view = GetChartView();
            if (view == null || !view.IsUndoEnabled || Collection == null)
                return;
            view.PushUndoOperation(new DalvoZa.Windows.Controls.GanttChartView.ItemPropertyChange { Item = this, Property = property, OldValue = oldValue, NewValue = newValue });
        }

        #endregion
    }
}
