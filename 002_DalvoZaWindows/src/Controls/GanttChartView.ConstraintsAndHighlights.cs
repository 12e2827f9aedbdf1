/*
 * Holds the dependency-property wrappers and change callbacks for dependency editing, constraint
 * enforcement, milestone timing, WBS numbering and row visuals, plus the code that builds per-row
 * adorner and nonworking-time highlight arrays. Turning constraints on or off also drives
 * AreCircularDependenciesAllowed, until that property is set on its own; a pair of flags records
 * whether it was. Adorner and highlight rebuilds are debounced through lazily created 0.25-second
 * DispatcherTimers, whose ticks call ChangeItemAdornersSource or
 * ChangeItemNonworkingHighlightsSource to assign fresh arrays. Nonworking intervals are computed
 * by walking the visible timeline page from nonworking to working times, and are cached per page
 * and schedule.
 */
using DalvoZa.Windows.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace DalvoZa.Windows.Controls
{
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        /// <summary>
        /// Each read builds a new validator around a provider that accepts every predecessor item,
        /// so the default lets every dependency be deleted.
        /// </summary>
        public static DependencyDeletionValidator DefaultDependencyDeletionValidator => new DependencyDeletionValidator(DefaultDependencyDeletionValidatorProvider);
        private static bool DefaultDependencyDeletionValidatorProvider(PredecessorItem predecessorItem) => true;
        public bool AreTaskDependendenciesReadOnly
        {
            get => (bool)GetValue(AreTaskDependendenciesReadOnlyProperty);
            set => SetValue(AreTaskDependendenciesReadOnlyProperty, value);
        }
        /// <summary>
        /// True nulls both the creation and the deletion validator; false puts back the two
        /// defaults, replacing any custom validators assigned before.
        /// </summary>
        private static void OnAreTaskDependendenciesReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GanttChartView ganttChartView)) return;
            ganttChartView.DependencyCreationValidator = ganttChartView.AreTaskDependendenciesReadOnly ? null : DefaultDependencyCreationValidator;
            ganttChartView.DependencyDeletionValidator = ganttChartView.AreTaskDependendenciesReadOnly ? null : DefaultDependencyDeletionValidator;
        }
        public bool IsDraggingTaskStartEndsEnabled
        {
            get => (bool)GetValue(IsDraggingTaskStartEndsEnabledProperty);
            set => SetValue(IsDraggingTaskStartEndsEnabledProperty, value);
        }
        /// <summary>
        /// The start-only thumb is enabled only when start-end dragging is on and the task start is
        /// not read-only; this is evaluated only when this property changes.
        /// </summary>
        private static void OnIsDraggingTaskStartEndsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GanttChartView ganttChartView)) return;
            ganttChartView.IsTaskStartOnlyThumbEnabled = ganttChartView.IsDraggingTaskStartEndsEnabled && !ganttChartView.IsTaskStartReadOnly;
        }
        public bool? AreMilestonesFinishTimes
        {
            get => (bool?)GetValue(AreMilestonesFinishTimesProperty);
            set => SetValue(AreMilestonesFinishTimesProperty, value);
        }
        /// <summary>
        /// With no managed items there is nothing to update; otherwise every item re-coerces its
        /// timing so milestone dates follow the new setting.
        /// </summary>
        private static void OnAreMilestonesFinishTimesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GanttChartView ganttChartView) || ganttChartView.managedItems == null) return;
            foreach (var item in ganttChartView.managedItems)
                item.CoerceTiming();
        }
        public bool AreCircularDependenciesAllowed
        {
            get => (bool)GetValue(AreCircularDependenciesAllowedProperty);
            set => SetValue(AreCircularDependenciesAllowedProperty, value);
        }
        private static void OnAreCircularDependenciesAllowedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GanttChartView ganttChartView)) return;
            // Cycles are removed right away only when they are now disallowed and asynchronous
            // presentation is off.
            if (!ganttChartView.AreCircularDependenciesAllowed && !ganttChartView.IsAsyncPresentationEnabled)
                ganttChartView.RemoveCircularDependencies();
            // Marks the value as set externally unless the change came from the constraints
            // callback, which raises the guard flag around its own assignment. Once marked,
            // toggling constraints no longer changes this property.
            if (!ganttChartView.wasAreCircularDependenciesAllowedSetExternally && !ganttChartView.isDuringAreTaskDependencyConstraintsEnabledSet)
                ganttChartView.wasAreCircularDependenciesAllowedSetExternally = true;
            // Undo history is dropped on every change to this setting, whether it came from
            // outside or from the constraints callback.
            ganttChartView.ClearUndoQueue();
        }
        public bool AreTaskDependencyConstraintsEnabled
        {
            get => (bool)GetValue(AreTaskDependencyConstraintsEnabledProperty);
            set => SetValue(AreTaskDependencyConstraintsEnabledProperty, value);
        }
        private static void OnAreTaskDependencyConstraintsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GanttChartView ganttChartView)) return;
            // While not set externally, circular dependencies follow the inverse of constraints.
            // Example: enabling constraints assigns false here, and that callback removes cycles
            // if asynchronous presentation is off, without marking the value as external.
            if (!ganttChartView.wasAreCircularDependenciesAllowedSetExternally)
            {
                // The guard flag must be raised before the assignment and lowered after it, so
                // that the nested callback sees the change as internal. No callback runs if the
                // value is already equal.
                ganttChartView.isDuringAreTaskDependencyConstraintsEnabledSet = true;
                ganttChartView.AreCircularDependenciesAllowed = !ganttChartView.AreTaskDependencyConstraintsEnabled;
                ganttChartView.isDuringAreTaskDependencyConstraintsEnabledSet = false;
            }
            // Constraints are enforced only when they are switched on; switching them off leaves
            // task dates as they are.
            if (ganttChartView.AreTaskDependencyConstraintsEnabled)
                ganttChartView.EnsureDependencyConstraints();
            ganttChartView.ClearUndoQueue();
        }
        public int AreTaskDependencyConstraintsEnabledMaxSteps
        {
            get => (int)GetValue(AreTaskDependencyConstraintsEnabledMaxStepsProperty);
            set => SetValue(AreTaskDependencyConstraintsEnabledMaxStepsProperty, value);
        }
        public bool AreTaskDependencyConstraintsDisabledWhileDragging
        {
            get => (bool)GetValue(AreTaskDependencyConstraintsDisabledWhileDraggingProperty);
            set => SetValue(AreTaskDependencyConstraintsDisabledWhileDraggingProperty, value);
        }
        /// <summary>
        /// Plain flags with no change notification, unlike the dependency properties around them.
        /// </summary>
        internal bool IsDuringDragging { get; set; }
        internal bool IsDuringDragDrop { get; set; }
        public bool AreHierarchyConstraintsEnabled
        {
            get => (bool)GetValue(AreHierarchyConstraintsEnabledProperty);
            set => SetValue(AreHierarchyConstraintsEnabledProperty, value);
        }
        /// <summary>
        /// A null backing field reads as ".", so assigning null restores the default. Before any
        /// items are managed, only the field is stored.
        /// </summary>
        public string WbsIndexStringSeparator
        {
            get => wbsIndexStringSeparator ?? ".";
            set
            {
                // The field is stored before the loop, so each item's refreshed WBS string uses
                // the new separator.
                wbsIndexStringSeparator = value;
                if (managedItems != null)
                    foreach (var item in managedItems)
                        item.UpdateWbsIndexString();
            }
        }
        /// <summary>
        /// Attached-property accessors let HeaderBackground be set on any DependencyObject, using
        /// the same property as the instance wrapper below.
        /// </summary>
        public static Brush GetHeaderBackground(DependencyObject d)
        {
            return (Brush)d.GetValue(HeaderBackgroundProperty);
        }
        public static void SetHeaderBackground(DependencyObject d, Brush value)
        {
            d.SetValue(HeaderBackgroundProperty, value);
        }
        public Brush HeaderBackground
        {
            get => (Brush)GetValue(HeaderBackgroundProperty);
            set => SetValue(HeaderBackgroundProperty, value);
        }
        public Brush WorkingTimeBackground
        {
            get => (Brush)GetValue(WorkingTimeBackgroundProperty);
            set => SetValue(WorkingTimeBackgroundProperty, value);
        }
        public Brush NonworkingTimeBackground
        {
            get => (Brush)GetValue(NonworkingTimeBackgroundProperty);
            set => SetValue(NonworkingTimeBackgroundProperty, value);
        }
        public Brush CurrentTimeLineStroke
        {
            get => (Brush)GetValue(CurrentTimeLineStrokeProperty);
            set => SetValue(CurrentTimeLineStrokeProperty, value);
        }
        public Brush ItemSeparatorLinesStroke
        {
            get => (Brush)GetValue(ItemSeparatorLinesStrokeProperty);
            set => SetValue(ItemSeparatorLinesStrokeProperty, value);
        }
        public Brush AlternatingItemBackground
        {
            get => (Brush)GetValue(AlternatingItemBackgroundProperty);
            set => SetValue(AlternatingItemBackgroundProperty, value);
        }
        /// <summary>
        /// Swaps which row parity gets AlternatingItemBackground in ChangeItemAdornersSource.
        /// </summary>
        public bool IsAlternatingItemBackgroundInverted
        {
            get => (bool)GetValue(IsAlternatingItemBackgroundInvertedProperty);
            set => SetValue(IsAlternatingItemBackgroundInvertedProperty, value);
        }
        public IEnumerable<ItemAdorner> ItemAdorners
        {
            get => (IEnumerable<ItemAdorner>)GetValue(ItemAdornersProperty);
            set => SetValue(ItemAdornersProperty, value);
        }
        /// <summary>
        /// Ignores objects that are not GanttChartView and forwards to the debounced instance
        /// rebuild.
        /// </summary>
        private static void OnItemAdornersSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GanttChartView ganttChartView)) return;
            ganttChartView.OnItemAdornersSourceChanged();
        }
        /// <summary>
        /// Builds one ItemAdorner per display row, or null. With uniform rows it reuses shared
        /// instances; with individual heights or appearance settings it builds one adorner per row
        /// from the items on that row.
        /// </summary>
        private void ChangeItemAdornersSource()
        {
            ItemAdorner[] adorners;
            if (managedItems == null)
            {
                ItemAdorners = null;
                return;
            }
            else if (!AreIndividualItemHeightsApplied && !AreIndividualItemAppearanceSettingsApplied)
            {
                // The else on the separator check pairs with the inner if, so the else-if below
                // belongs to the background check. No background and no separator gives null
                // adorners.
                if (AlternatingItemBackground == null)
                    if (ItemSeparatorLinesStroke == null)
                        adorners = null;
                    else
                    {
                        // Separator only: every row references the same adorner, whose bottom
                        // border is 1 because the stroke is known to be non-null here.
                        adorners = new ItemAdorner[ActualDisplayRowCount];
                        var adorner = new ItemAdorner { Height = ItemHeight, ItemSeparatorLineStroke = ItemSeparatorLinesStroke, ItemSeparatorLineStrokeThickness = ItemSeparatorLinesStroke != null ? new Thickness(0, 0, 0, 1) : new Thickness(0) };
                        for (var i = 0; i < ActualDisplayRowCount; i++)
                            adorners[i] = adorner;
                    }
                else if (MainScheduleChartView == null)
                {
                    // Two shared adorners, plain and alternating, are assigned by row parity.
                    adorners = new ItemAdorner[ActualDisplayRowCount];
                    var primaryAdorner = new ItemAdorner { Height = ItemHeight, ItemSeparatorLineStroke = ItemSeparatorLinesStroke, ItemSeparatorLineStrokeThickness = ItemSeparatorLinesStroke != null ? new Thickness(0, 0, 0, 1) : new Thickness(0) };
                    var secondaryAdorner = new ItemAdorner { Height = ItemHeight, Background = AlternatingItemBackground, ItemSeparatorLineStroke = ItemSeparatorLinesStroke, ItemSeparatorLineStrokeThickness = ItemSeparatorLinesStroke != null ? new Thickness(0, 0, 0, 1) : new Thickness(0) };
                    for (var i = 0; i < ActualDisplayRowCount; i++)
                    {
                        // Not inverted: rows 0, 2, 4 get the plain adorner and rows 1, 3, 5 get
                        // AlternatingItemBackground. Inverted swaps the two.
                        adorners[i] = i % 2 == (!IsAlternatingItemBackgroundInverted ? 0 : 1) ? primaryAdorner : secondaryAdorner;
                    }
                }
                else
                {
                    adorners = new ItemAdorner[ActualDisplayRowCount];
                    var primaryAdorner = new ItemAdorner { Height = ItemHeight, ItemSeparatorLineStroke = ItemSeparatorLinesStroke, ItemSeparatorLineStrokeThickness = ItemSeparatorLinesStroke != null ? new Thickness(0, 0, 0, 1) : new Thickness(0) };
                    var secondaryAdorner = new ItemAdorner { Height = ItemHeight, Background = AlternatingItemBackground, ItemSeparatorLineStroke = ItemSeparatorLinesStroke, ItemSeparatorLineStrokeThickness = ItemSeparatorLinesStroke != null ? new Thickness(0, 0, 0, 1) : new Thickness(0) };
                    for (var i = 0; i < ActualDisplayRowCount; i++)
                    {
                        adorners[i] = i % 2 == (!IsAlternatingItemBackgroundInverted ? 0 : 1) ? primaryAdorner : secondaryAdorner;
                    }
                }
            }
            else if (MainScheduleChartView == null)
            {
                // Per-row case driven by MainGanttChartView's items. A row with no item keeps a
                // null entry. Each row scans all items twice, so the cost grows with rows times
                // items.
                adorners = new ItemAdorner[ActualDisplayRowCount];
                for (var i = 0; i < ActualDisplayRowCount; i++)
                {
                    // Row height is the tallest item on that row, with NaN heights falling back to
                    // ItemHeight. Example: ItemHeight 24 and items with NaN and 30 on row 3 gives
                    // 30.
                    var heights = MainGanttChartView.ManagedItems.Where(it => it.ActualDisplayRowIndex == i).Select(it => double.IsNaN(it.ItemHeight) ? ItemHeight : it.ItemHeight);
                    var item = MainGanttChartView.ManagedItems.Where(it => it.ActualDisplayRowIndex == i).FirstOrDefault();
                    if (item != null)
                    {
                        var isIndividualItemBackground = AreIndividualItemAppearanceSettingsApplied && item.ItemBackground != null;
                        // An individual background wins only when appearance settings apply and
                        // the row's first item has a non-null ItemBackground. Otherwise even rows
                        // get no background and odd rows get the alternating brush, or the reverse
                        // when inverted.
                        adorners[i] = new ItemAdorner { Height = heights.Any() ? heights.Max() : ItemHeight, Background = isIndividualItemBackground ? item.ItemBackground : i % 2 == (!IsAlternatingItemBackgroundInverted ? 0 : 1) ? null : AlternatingItemBackground, ItemSeparatorLineStroke = ItemSeparatorLinesStroke, ItemSeparatorLineStrokeThickness = ItemSeparatorLinesStroke != null ? new Thickness(0, 0, 0, 1) : new Thickness(0) };
                    }
                }
            }
            else
            {
                // Same per-row construction, taking row membership and backgrounds from the
                // schedule chart's items.
                adorners = new ItemAdorner[ActualDisplayRowCount];
                for (var i = 0; i < ActualDisplayRowCount; i++)
                {
                    var heights = MainScheduleChartView.ManagedItems.Where(it => it.ActualDisplayRowIndex == i).Select(it => double.IsNaN(it.ItemHeight) ? ItemHeight : it.ItemHeight);
                    var item = MainScheduleChartView.ManagedItems.Where(it => it.ActualDisplayRowIndex == i).FirstOrDefault();
                    if (item != null)
                    {
                        var isIndividualItemBackground = AreIndividualItemAppearanceSettingsApplied && item.ItemBackground != null;
                        adorners[i] = new ItemAdorner { Height = heights.Any() ? heights.Max() : ItemHeight, Background = isIndividualItemBackground ? item.ItemBackground : i % 2 == (!IsAlternatingItemBackgroundInverted ? 0 : 1) ? null : AlternatingItemBackground, ItemSeparatorLineStroke = ItemSeparatorLinesStroke, ItemSeparatorLineStrokeThickness = ItemSeparatorLinesStroke != null ? new Thickness(0, 0, 0, 1) : new Thickness(0) };
                    }
                }
            }
            ItemAdorners = adorners;
        }
        /// <summary>
        /// Each call stops and restarts the 0.25 s timer, so a burst of calls yields one rebuild
        /// 0.25 s after the last one. The tick handler stops the timer, so each start runs the
        /// rebuild once.
        /// </summary>
        internal void OnItemAdornersSourceChanged(bool force = false)
        {
            if (itemAdornersSourceChangingTimer == null)
            {
                itemAdornersSourceChangingTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.25) };
                itemAdornersSourceChangingTimer.Tick += (a, e) => { ChangeItemAdornersSource(); itemAdornersSourceChangingTimer.Stop(); };
            }
            if (itemAdornersSourceChangingTimer.IsEnabled)
                itemAdornersSourceChangingTimer.Stop();
            // A forced call cancels the pending timer and queues one Background-priority
            // dispatcher call. The waiting flag collapses repeated forced calls until that queued
            // rebuild has run.
            if (force)
            {
                itemAdornersSourceChangingTimer.Stop();
                if (!isWaitingToChangeItemAdornersSource)
                {
                    isWaitingToChangeItemAdornersSource = true;
                    Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() => { ChangeItemAdornersSource(); isWaitingToChangeItemAdornersSource = false; }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            else itemAdornersSourceChangingTimer.Start();
        }

        /// <summary>
        /// When false, ChangeItemNonworkingHighlightsSource assigns null, so no per-row nonworking
        /// highlights are shown.
        /// </summary>
        public bool IsIndividualItemNonworkingTimeHighlighted
        {
            get => (bool)GetValue(IsIndividualItemNonworkingTimeHighlightedProperty);
            set => SetValue(IsIndividualItemNonworkingTimeHighlightedProperty, value);
        }

        public IEnumerable<ItemNonworkingHighlight> ItemNonworkingHighlights
        {
            get => (IEnumerable<ItemNonworkingHighlight>)GetValue(ItemNonworkingHighlightsProperty);
            set => SetValue(ItemNonworkingHighlightsProperty, value);
        }
        /// <summary>
        /// Ignores objects that are not GanttChartView and forwards to the debounced instance
        /// rebuild.
        /// </summary>
        private static void OnItemNonworkingHighlightsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GanttChartView ganttChartView)) return;
            ganttChartView.OnItemNonworkingHighlightsSourceChanged();
        }
        /// <summary>
        /// Builds one nonworking highlight per display row when individual highlighting is on and
        /// items exist, else null. The schedule chart path is used when a main schedule chart with
        /// items is attached; otherwise this view's own items are used.
        /// </summary>
        private void ChangeItemNonworkingHighlightsSource()
        {
            ItemNonworkingHighlight[] highlights;
            if (IsIndividualItemNonworkingTimeHighlighted && managedItems != null)
            {
                highlights = new ItemNonworkingHighlight[ActualDisplayRowCount];
                // Shared transparent highlight reused for rows that need no intervals and have the
                // default height.
                var emptyHighlight = new ItemNonworkingHighlight { GanttChartView = this, Opacity = 0, Height = ItemHeight, Intervals = null };
                if (MainScheduleChartView != null && MainScheduleChartView.ManagedItems != null)
                {
                    // Only visible items take part. lastItem is the last one whose row can show
                    // something, either because it has no chart items or because at least one is
                    // virtually visible.
                    var items = MainScheduleChartView.ManagedItems.Where(it => it.IsVisible).ToArray();
                    var lastItem = items.LastOrDefault(it => it.GanttChartItems == null || !it.GanttChartItems.Any() || it.GanttChartItems.Any(git => git.IsVirtuallyVisible));
                    if (lastItem != null)
                    {
                        highlights = new ItemNonworkingHighlight[ActualDisplayRowCount];
                        for (var i = 0; i < items.Length; i++)
                        {
                            var item = items[i];
                            var itemIdx = item.ActualDisplayRowIndex;
                            // The first item met for a display row index decides that row; later
                            // items with the same index are skipped.
                            if (highlights[itemIdx] == null)
                            {
                                // Individual heights count only when they are applied, and a NaN
                                // item height falls back to ItemHeight.
                                var itemHeight = !AreIndividualItemHeightsApplied ? ItemHeight : double.IsNaN(item.ItemHeight) ? ItemHeight : item.ItemHeight;
                                // Rows whose chart items are all virtually hidden get the empty
                                // highlight without computing any intervals.
                                if (item.GanttChartItems != null && item.GanttChartItems.Any() && !item.GanttChartItems.Any(git => git.IsVirtuallyVisible))
                                    highlights[itemIdx] = emptyHighlight;
                                else if (item.Schedule == null) // Default highlight
                                    highlights[itemIdx] = itemHeight == ItemHeight ? emptyHighlight : new ItemNonworkingHighlight { GanttChartView = this, Opacity = 0, Height = itemHeight, Intervals = null };
                                else
                                {
                                    // Opacity 1 with intervals computed against the base Gantt
                                    // view of the item's schedule chart.
                                    var highlight = new ItemNonworkingHighlight { GanttChartView = this, Opacity = 1, Height = itemHeight };
                                    highlight.Intervals = GetScheduleChartNonworkingHighlightIntervals(item, highlight);
                                    highlights[itemIdx] = highlight;
                                }
                                // This sits inside the unfilled-row branch, so it ends the loop
                                // only when lastItem is the first item seen for its row. Rows
                                // after it stay null.
                                if (item == lastItem)
                                    break;
                            }
                        }
                    }
                    else highlights = null;

                }
                else
                {
                    // Gantt path: the same per-row rules, using each item's IsVirtuallyVisible and
                    // GetItemSchedule instead of chart-item visibility and Schedule.
                    var items = managedItems.Where(it => it.IsVisible).ToArray();
                    var lastItem = items.LastOrDefault(it => it.IsVirtuallyVisible);
                    if (lastItem != null)
                    {
                        highlights = new ItemNonworkingHighlight[ActualDisplayRowCount];
                        for (var i = 0; i < items.Length; i++)
                        {
                            var item = items[i];
                            var itemIdx = item.ActualDisplayRowIndex;
                            if (highlights[itemIdx] == null)
                            {
                                var itemHeight = !AreIndividualItemHeightsApplied ? ItemHeight : double.IsNaN(item.ItemHeight) ? ItemHeight : item.ItemHeight;
                                if (!item.IsVirtuallyVisible)
                                    highlights[itemIdx] = emptyHighlight;
                                else if (GetItemSchedule(item) == null) // Default highlight
                                    highlights[itemIdx] = itemHeight == ItemHeight ? emptyHighlight : new ItemNonworkingHighlight { GanttChartView = this, Opacity = 0, Height = itemHeight, Intervals = null };
                                else
                                {
                                    var highlight = new ItemNonworkingHighlight { GanttChartView = this, Opacity = 1, Height = itemHeight };
                                    highlight.Intervals = GetNonworkingHighlightIntervals(item, highlight);
                                    highlights[itemIdx] = highlight;
                                }
                                if (item == lastItem)
                                    break;
                            }
                        }
                    }
                    else highlights = null;
                }
            }
            else highlights = null;
            ItemNonworkingHighlights = highlights;
        }

        /// <summary>
        /// Returns null when the item has no schedule or its chart view is not a GanttChartView;
        /// otherwise intervals follow that view's timeline page.
        /// </summary>
        private List<ItemNonworkingHighlightInterval> GetNonworkingHighlightIntervals(GanttChartItem item, ItemNonworkingHighlight highlight)
        {
            var itemSchedule = GetItemSchedule(item);
            if (itemSchedule == null)
                return null;
            if (!(item.GetChartView() is GanttChartView ganttChartView))
                return null;
            return GetNonworkingHighlightIntervalsInternal(highlight, itemSchedule, ganttChartView);
        }

        /// <summary>
        /// Uses the item's own Schedule and the base GanttChartView of its schedule chart view,
        /// returning null if either is missing.
        /// </summary>
        private List<ItemNonworkingHighlightInterval> GetScheduleChartNonworkingHighlightIntervals(ScheduleChartItem item, ItemNonworkingHighlight highlight)
        {
            var itemSchedule = item.Schedule;
            if (itemSchedule == null)
                return null;
            if (!(item.ScheduleChartView != null && item.ScheduleChartView.BaseGanttChartView is GanttChartView ganttChartView))
                return null;
            return GetNonworkingHighlightIntervalsInternal(highlight, itemSchedule, ganttChartView);
        }

        /// <summary>
        /// Turns the nonworking spans of itemSchedule within the view's visible page into pixel
        /// intervals, caching the lists of default-height highlights.
        /// </summary>
        private List<ItemNonworkingHighlightInterval> GetNonworkingHighlightIntervalsInternal(ItemNonworkingHighlight highlight, Schedule itemSchedule, GanttChartView ganttChartView)
        {
            if (nonworkingTimeHighlightIntervalCache == null)
                nonworkingTimeHighlightIntervalCache = new Dictionary<Tuple<DateTime, DateTime, Schedule>, List<ItemNonworkingHighlightInterval>>();
            // The cache is valid only while this view's page start, schedule, hour width and item
            // height are unchanged; a change in any of them clears it and records the new values.
            if (TimelinePageStart != nonworkingTimeHighlightIntervalCacheTimelinePageStart || Schedule != nonworkingTimeHighlightIntervalCacheSchedule || HourWidth != nonworkingTimeHighlightIntervalCacheHourWidth || ItemHeight != nonworkingTimeHighlightIntervalCacheItemHeight)
            {
                nonworkingTimeHighlightIntervalCache.Clear();
                nonworkingTimeHighlightIntervalCacheTimelinePageStart = TimelinePageStart;
                nonworkingTimeHighlightIntervalCacheSchedule = Schedule;
                nonworkingTimeHighlightIntervalCacheHourWidth = HourWidth;
                nonworkingTimeHighlightIntervalCacheItemHeight = ItemHeight;
            }
            Tuple<DateTime, DateTime, Schedule> tuple = null;
            // Only default-height highlights use the cache. A cached list is returned as is, so
            // its intervals still reference the highlight that first computed them.
            if (highlight.Height == nonworkingTimeHighlightIntervalCacheItemHeight)
            {
                tuple = new Tuple<DateTime, DateTime, Schedule>(ganttChartView.TimelinePageStart, ganttChartView.TimelinePageFinish, itemSchedule);
                if (nonworkingTimeHighlightIntervalCache.ContainsKey(tuple))
                    return nonworkingTimeHighlightIntervalCache[tuple];
            }
            var intervals = new List<ItemNonworkingHighlightInterval>();
            // The walk runs from the first nonworking time at the page start up to the last
            // nonworking time before the page finish.
            var start = ganttChartView.GetNextVisibleNonworkingTime(ganttChartView.TimelinePageStart, itemSchedule);
            var end = ganttChartView.GetPreviousVisibleNonworkingTime(ganttChartView.TimelinePageFinish, itemSchedule);
            while (start < end)
            {
                // Each span ends at the next working time, clamped to end, and the next span
                // starts at the nonworking time after it.
                var finish = ganttChartView.GetNextVisibleWorkingTime(start, itemSchedule);
                if (finish > end)
                    finish = end;
                if (finish > start)
                {
                    // Times become pixels. Example: positions 120 and 200 give Left 120 and Width
                    // 80.
                    var left = ganttChartView.GetPosition(start);
                    var right = ganttChartView.GetPosition(finish);
                    // Spans that map to zero or negative width are not added.
                    if (right > left)
                    {
                        intervals.Add(new ItemNonworkingHighlightInterval { Highlight = highlight, Left = left, Width = right - left });
                    }
                    start = ganttChartView.GetNextVisibleNonworkingTime(finish, itemSchedule);
                }
            }
            // Stored under the key built above, which is created only for default-height
            // highlights.
            if (highlight.Height == nonworkingTimeHighlightIntervalCacheItemHeight)
                nonworkingTimeHighlightIntervalCache.Add(tuple, intervals);
            return intervals;
        }

        /// <summary>
        /// Debounced like the adorner rebuild: each call restarts a 0.25 s timer whose tick
        /// rebuilds once and stops it, and there is no forced path.
        /// </summary>
        internal void OnItemNonworkingHighlightsSourceChanged()
        {
            if (itemNonworkingHighlightsSourceChangingTimer == null)
            {
                itemNonworkingHighlightsSourceChangingTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.25) };
                itemNonworkingHighlightsSourceChangingTimer.Tick += (a, e) => { ChangeItemNonworkingHighlightsSource(); itemNonworkingHighlightsSourceChangingTimer.Stop(); };
            }
            if (itemNonworkingHighlightsSourceChangingTimer.IsEnabled)
                itemNonworkingHighlightsSourceChangingTimer.Stop();
            itemNonworkingHighlightsSourceChangingTimer.Start();
        }

        public bool AreTaskInterruptionsHighlighted
        {
            get => (bool)GetValue(AreTaskInterruptionsHighlightedProperty);
            set => SetValue(AreTaskInterruptionsHighlightedProperty, value);
        }
        public IEnumerable<ItemNonworkingHighlight> TaskInterruptionHighlights
        {
            get => (IEnumerable<ItemNonworkingHighlight>)GetValue(TaskInterruptionHighlightsProperty);
            set => SetValue(TaskInterruptionHighlightsProperty, value);
        }
        /// <summary>
        /// Ignores objects that are not GanttChartView and forwards to the instance handler for
        /// interruption highlights.
        /// </summary>
        private static void OnTaskInterruptionHighlightsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GanttChartView ganttChartView)) return;
            ganttChartView.OnTaskInterruptionHighlightsSourceChanged();
        }
    }
}
