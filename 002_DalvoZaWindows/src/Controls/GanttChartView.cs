/*
 * Tracks the items of a GanttChartItemCollection bound as ItemsSource and keeps the chart's layout
 * in step with them. It subscribes to each item's hierarchy, expansion, display-row and, in some
 * cases, visibility events. Bursts of those notifications are merged through the waitingToRefresh
 * and isWaitingToHandleVisibilityChanged flags, so only one dispatcher-queued pass runs per burst.
 * Most boolean options are mirrored into Visibility or enabled properties by static change
 * callbacks. A DispatcherTimer refreshes the current-time scales, the timeline page buttons follow
 * the ScrollViewer offset, and a default validator decides which dependency links may be created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;

namespace DalvoZa.Windows.Controls
{
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        public event EventHandler AsyncPresentationStarted;
        /// <summary>
        /// Raises AsyncPresentationStarted with EventArgs.Empty, but only when at least one handler
        /// is attached. Derived classes can override it to run their own code around the
        /// notification.
        /// </summary>
        protected virtual void OnAsyncPresentationStarted()
        {
            if (AsyncPresentationStarted != null)
                AsyncPresentationStarted(this, EventArgs.Empty);
        }
        public event EventHandler AsyncPresentationCompleted;
        /// <summary>
        /// Raises AsyncPresentationCompleted with EventArgs.Empty, and only when at least one
        /// handler is attached.
        /// </summary>
        protected virtual void OnAsyncPresentationCompleted()
        {
            if (AsyncPresentationCompleted != null)
                AsyncPresentationCompleted(this, EventArgs.Empty);
        }
        /// <summary>
        /// Pauses only when asyncTimer exists and is running. In that case isAsyncTimerPaused is
        /// set, which is the only state ContinueAsyncPresentation acts on. Pausing a timer that is
        /// stopped or null changes nothing, so a later Continue will not start it.
        /// </summary>
        public void PauseAsyncPresentation()
        {
            if (asyncTimer != null && asyncTimer.IsEnabled)
            {
                asyncTimer.Stop();
                isAsyncTimerPaused = true;
            }
        }
        /// <summary>
        /// Resumes only after a pause that took effect. The flag is cleared before restarting, so
        /// calling this twice starts the timer once. If asyncTimer has since become null, the pause
        /// is simply forgotten.
        /// </summary>
        public void ContinueAsyncPresentation()
        {
            if (!isAsyncTimerPaused)
                return;
            isAsyncTimerPaused = false;
            if (asyncTimer != null)
                asyncTimer.Start();
        }
        /// <summary>
        /// Only Reset is handled here, and only after the template has been applied. Add and Remove
        /// reach the view through the collection's own CollectionChanged subscription that
        /// UpdateManagedItems sets up.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (!isTemplateApplied)
                return;
            if (e.Action == NotifyCollectionChangedAction.Reset)
                UpdateManagedItems();
        }
        /// <summary>
        /// Swaps the tracked collection. The old one is unsubscribed and every item detached before
        /// managedItems is replaced. If ItemsSource is not a GanttChartItemCollection, managedItems
        /// becomes null and no item events are tracked at all.
        /// </summary>
        internal void UpdateManagedItems()
        {
            if (managedItems != null)
            {
                // The collection handler is removed first, so the old collection's later changes
                // no longer reach ManagedItems_CollectionChanged while its items are being
                // detached.
                managedItems.CollectionChanged -= ManagedItems_CollectionChanged;
                ClearManagedItems();
            }
            managedItems = ItemsSource as GanttChartItemCollection;
            if (managedItems != null)
            {
                // Items are attached and subscribed before the collection handler is added, so a
                // change raised during attachment is not handled against a half-subscribed
                // collection.
                AddManagedItems(managedItems);
                managedItems.CollectionChanged += ManagedItems_CollectionChanged;
            }
            // Force update in case computed height dependent on VerticalAlignmentMode value.
            Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                // These run after the current dispatcher work, in this order: computed height,
                // item tops starting from index 0, bars, then virtualization visibility.
                UpdateComputedHeight();
                UpdateComputedItemTops(0);
                UpdateBars();
                UpdateVirtualizationVisibility(); // Still needed (ItemsControl items dependent).
            }));
        }
        /// <summary>
        /// Null when ItemsSource is not a GanttChartItemCollection.
        /// </summary>
        public GanttChartItemCollection ManagedItems
        {
            get { return managedItems; }
        }
        /// <summary>
        /// Add and Remove are applied incrementally, using only the items carried by the event
        /// args.
        /// </summary>
        private void ManagedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddManagedItems(e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveManagedItems(e.OldItems);
                    break;
                // Replace, Move and Reset are not applied as a diff. The replaced items and every
                // current item are unsubscribed, and the current items subscribed again, so items
                // present both before and after are never subscribed twice.
                default:
                    if (e.OldItems != null)
                        RemoveManagedItems(e.OldItems);
                    ClearManagedItems();
                    // The whole current collection is passed, so this path also queues the
                    // coalesced refresh and, with a main schedule chart view, the synchronization
                    // pass.
                    AddManagedItems(managedItems);
                    break;
            }
        }
        /// <summary>
        /// For each item, it attaches the item and subscribes its event handlers. VisibilityChanged
        /// is subscribed only when individual item heights are applied and the item is linked to a
        /// ScheduleChartItem. UpdateIsCompleted is called on every item. With a main schedule chart
        /// view, row index and visibility are copied from the linked schedule item later on the
        /// dispatcher. A single refresh is then queued for the whole batch.
        /// </summary>
        private void AddManagedItems(IList items)
        {
            // Each element is cast to GanttChartItem by the foreach, so any other element type
            // throws InvalidCastException partway through the batch.
            foreach (GanttChartItem item in items)
            {
                AttachManagedItem(item);
                item.HierarchyChanged += Item_HierarchyChanged;
                item.ExpansionChanged += Item_ExpansionChanged;
                item.ActualDisplayRowIndexChanged += Item_ActualDisplayRowIndexChanged;
                if (AreIndividualItemHeightsApplied && item.ScheduleChartItem != null)
                    item.VisibilityChanged += Item_VisibilityChanged;
                item.UpdateIsCompleted();
                if (MainScheduleChartView != null && item.IsVisible)
                    item.IsVisible = false; // Source presentation was already updated; avoid extra visibility transfer (for animations).
            }
            // The delegate enumerates items when it runs, not when it is queued. For the whole
            // collection it therefore sees the contents at that later time.
            if (MainScheduleChartView != null)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (GanttChartItem item in items)
                    {
                        ScheduleChartItem scheduleChartItem = item.ScheduleChartItem;
                        // Items with no linked ScheduleChartItem keep their own row index and
                        // visibility.
                        if (scheduleChartItem != null)
                        {
                            if (item.ActualDisplayRowIndex != scheduleChartItem.ActualDisplayRowIndex)
                                item.ActualDisplayRowIndex = scheduleChartItem.ActualDisplayRowIndex;
                            if (scheduleChartItem.IsVisible != item.IsVisible)
                                item.IsVisible = scheduleChartItem.IsVisible;
                        }
                    }
                }));
            // Coalescing: the first caller sets waitingToRefresh and queues Refresh at Normal
            // priority, and later callers return until Refresh clears the flag. For example, three
            // items added one by one within the same dispatcher operation produce three
            // AddManagedItems calls but only one Refresh.
            if (waitingToRefresh)
                return;
            waitingToRefresh = true;
            Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Normal);
        }
        /// <summary>
        /// Undoes AddManagedItems for the given items, then queues the same coalesced refresh.
        /// VisibilityChanged is removed whenever individual heights are applied, including for
        /// items without a ScheduleChartItem. Removing a handler that was never added has no effect
        /// on a standard event.
        /// </summary>
        private void RemoveManagedItems(IList items)
        {
            foreach (GanttChartItem item in items)
            {
                DetachManagedItem(item);
                if (AreIndividualItemHeightsApplied)
                    item.VisibilityChanged -= Item_VisibilityChanged;
                item.ActualDisplayRowIndexChanged -= Item_ActualDisplayRowIndexChanged;
                item.ExpansionChanged -= Item_ExpansionChanged;
                item.HierarchyChanged -= Item_HierarchyChanged;
            }
            if (waitingToRefresh)
                return;
            waitingToRefresh = true;
            Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Normal);
        }
        /// <summary>
        /// Detaches every item of the current managedItems without scheduling a refresh or
        /// replacing the field. Its callers either assign a new collection or re-add the items
        /// straight after. managedItems must not be null here, because enumerating null throws
        /// NullReferenceException.
        /// </summary>
        private void ClearManagedItems()
        {
            // Unsubscribe from old source notifications/changes.
            foreach (GanttChartItem item in managedItems)
            {
                DetachManagedItem(item);
                if (AreIndividualItemHeightsApplied)
                    item.VisibilityChanged -= Item_VisibilityChanged;
                item.ActualDisplayRowIndexChanged -= Item_ActualDisplayRowIndexChanged;
                item.ExpansionChanged -= Item_ExpansionChanged;
                item.HierarchyChanged -= Item_HierarchyChanged;
            }
        }
        /// <summary>
        /// This handler and the hierarchy and expansion handlers below all do the same thing. Each
        /// only joins the pending refresh, or queues one if none is pending.
        /// </summary>
        private void Item_ActualDisplayRowIndexChanged(object sender, EventArgs e)
        {
            if (waitingToRefresh)
                return;
            waitingToRefresh = true;
            Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Normal);
        }
        private void Item_HierarchyChanged(object sender, EventArgs e)
        {
            if (waitingToRefresh)
                return;
            waitingToRefresh = true;
            Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Normal);
        }
        private void Item_ExpansionChanged(object sender, EventArgs e)
        {
            if (waitingToRefresh)
                return;
            waitingToRefresh = true;
            Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Normal);
        }
        /// <summary>
        /// Recomputes the display row count, then the height, then virtualization visibility.
        /// waitingToRefresh stays true until the end, so notifications raised by these updates are
        /// absorbed by this run and do not queue another Refresh.
        /// </summary>
        private void Refresh()
        {
            UpdateActualDisplayRowCount();
            UpdateComputedHeight(); // Update ActualHeight.
            UpdateVirtualizationVisibility();
            waitingToRefresh = false;
        }
        /// <summary>
        /// Uses its own flag, independent of the refresh flag. The queued work does not use the
        /// sender. It walks all currently visible items, so a burst of visibility changes is
        /// handled in one pass.
        /// </summary>
        private void Item_VisibilityChanged(object sender, EventArgs e)
        {
            if (isWaitingToHandleVisibilityChanged)
                return;
            isWaitingToHandleVisibilityChanged = true;
            Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                isWaitingToHandleVisibilityChanged = false;
                // The rows of all the bars shown now are laid out, so that those of the other
                // items of the burst are not missed.
                if (managedItems != null)
                    foreach (var scheduleChartItem in managedItems.Where(i => i.IsVisible && i.ScheduleChartItem != null).Select(i => i.ScheduleChartItem).Distinct().ToArray())
                        scheduleChartItem.UpdateActualDisplayLineIndexes();
            }));
        }
        /// <summary>
        /// True when asyncItemCount is negative, or when originalItems exists and asyncItemCount
        /// has reached its count (&amp;&amp; binds tighter than ||). Example: with 500 original
        /// items, a count of 200 gives false, 500 gives true, and -1 gives true whatever the list
        /// holds.
        /// </summary>
        public bool IsItemLoadCompleted
        {
            get
            {
                return asyncItemCount < 0 || originalItems != null && asyncItemCount >= originalItems.Count;
            }
        }
        /// <summary>
        /// Gets or sets if items should be presented in back-ground.
        /// </summary>
        public bool IsAsyncPresentationEnabled { get { return (bool)GetValue(IsAsyncPresentationEnabledProperty); } set { SetValue(IsAsyncPresentationEnabledProperty, value); } }
        /// <summary>
        /// Any change of the flag rebuilds the items source through UpdateItemsSource.
        /// </summary>
        private static void OnIsAsyncPresentationEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.UpdateItemsSource();
        }
        /// <summary>
        /// Gets or sets the count above which items are presented in back-ground (provided that IsAsyncPresentationEnabled is also true).
        /// </summary>
        public int IsAsyncPresentationEnabledMinCount { get { return (int)GetValue(IsAsyncPresentationEnabledMinCountProperty); } set { SetValue(IsAsyncPresentationEnabledMinCountProperty, value); } }
        /// <summary>
        /// Gets or sets the page size under which items are presented in back-ground (provided that IsAsyncPresentationEnabled is also true), one after each other, scheduling the next portion in the user interface thread dispatcher queue, meaning that responds to XAML events in between. Use a larger value than 1 to allow items to be presented with larger portions.
        /// </summary>
        public int IsAsyncPresentationEnabledPageSize { get { return (int)GetValue(IsAsyncPresentationEnabledPageSizeProperty); } set { SetValue(IsAsyncPresentationEnabledPageSizeProperty, value); } }
        public bool IsAsyncSchedulingEnabled { get { return (bool)GetValue(IsAsyncSchedulingEnabledProperty); } set { SetValue(IsAsyncSchedulingEnabledProperty, value); } }
        #region IsReadOnly
        public bool IsReadOnly { get { return (bool)GetValue(IsReadOnlyProperty); } set { SetValue(IsReadOnlyProperty, value); } }
        /// <summary>
        /// Inverts the flag into ThumbVisibility: read-only collapses the thumbs, and editable
        /// shows them.
        /// </summary>
        private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.ThumbVisibility = view.IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
        }
        public Visibility ThumbVisibility { get { return (Visibility)GetValue(ThumbVisibilityProperty); } set { SetValue(ThumbVisibilityProperty, value); } }
        #endregion
        #region IsTaskStartReadOnly
        public bool IsTaskStartReadOnly { get { return (bool)GetValue(IsTaskStartReadOnlyProperty); } set { SetValue(IsTaskStartReadOnlyProperty, value); } }
        /// <summary>
        /// The start thumb follows only the read-only flag. The start-only thumb also needs
        /// IsDraggingTaskStartEndsEnabled. That second value is combined only when
        /// IsTaskStartReadOnly changes here.
        /// </summary>
        private static void OnIsTaskStartReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.IsTaskStartThumbEnabled = !view.IsTaskStartReadOnly;
            view.IsTaskStartOnlyThumbEnabled = view.IsDraggingTaskStartEndsEnabled && !view.IsTaskStartReadOnly;
        }
        public bool IsTaskStartThumbEnabled { get { return (bool)GetValue(IsTaskStartThumbEnabledProperty); } set { SetValue(IsTaskStartThumbEnabledProperty, value); } }
        public bool IsTaskStartOnlyThumbEnabled { get { return (bool)GetValue(IsTaskStartOnlyThumbEnabledProperty); } set { SetValue(IsTaskStartOnlyThumbEnabledProperty, value); } }
        #endregion
        #region IsTaskFinishReadOnly
        public bool IsTaskFinishReadOnly { get { return (bool)GetValue(IsTaskFinishReadOnlyProperty); } set { SetValue(IsTaskFinishReadOnlyProperty, value); } }
        /// <summary>
        /// Inverts the read-only flag into IsTaskFinishThumbEnabled. The completion callback below
        /// does the same for its thumb.
        /// </summary>
        private static void OnIsTaskFinishReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.IsTaskFinishThumbEnabled = !view.IsTaskFinishReadOnly;
        }
        public bool IsTaskFinishThumbEnabled { get { return (bool)GetValue(IsTaskFinishThumbEnabledProperty); } set { SetValue(IsTaskFinishThumbEnabledProperty, value); } }
        #endregion
        #region IsTaskCompletionReadOnly
        public bool IsTaskCompletionReadOnly { get { return (bool)GetValue(IsTaskCompletionReadOnlyProperty); } set { SetValue(IsTaskCompletionReadOnlyProperty, value); } }
        private static void OnIsTaskCompletionReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.IsTaskCompletionThumbEnabled = !view.IsTaskCompletionReadOnly;
        }
        public bool IsTaskCompletionThumbEnabled { get { return (bool)GetValue(IsTaskCompletionThumbEnabledProperty); } set { SetValue(IsTaskCompletionThumbEnabledProperty, value); } }
        #endregion
        #region IsReadOnly - bar level
        /// <summary>
        /// Attached-property style accessors forward to the item's own property. If d is not a
        /// GanttChartItem, the cast yields null and the access throws NullReferenceException.
        /// SetIsBarReadOnly behaves the same way.
        /// </summary>
        public static bool GetIsBarReadOnly(DependencyObject d)
        {
            GanttChartItem item = d as GanttChartItem;
            return item.IsBarReadOnly;
        }
        public static void SetIsBarReadOnly(DependencyObject d, bool value)
        {
            GanttChartItem item = d as GanttChartItem;
            item.IsBarReadOnly = value;
        }
        #endregion
        #region ToolTips
        public bool IsTaskToolTipVisible { get { return (bool)GetValue(IsTaskToolTipVisibleProperty); } set { SetValue(IsTaskToolTipVisibleProperty, value); } }
        /// <summary>
        /// Each tooltip flag maps true to Visible and false to Collapsed on its own Visibility
        /// property. The dependency tooltip below works the same way.
        /// </summary>
        private static void OnIsTaskToolTipVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.TaskToolTipVisibility = view.IsTaskToolTipVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility TaskToolTipVisibility { get { return (Visibility)GetValue(TaskToolTipVisibilityProperty); } set { SetValue(TaskToolTipVisibilityProperty, value); } }
        public bool IsDependencyToolTipVisible { get { return (bool)GetValue(IsDependencyToolTipVisibleProperty); } set { SetValue(IsDependencyToolTipVisibleProperty, value); } }
        private static void OnIsDependencyToolTipVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.DependencyToolTipVisibility = view.IsDependencyToolTipVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility DependencyToolTipVisibility { get { return (Visibility)GetValue(DependencyToolTipVisibilityProperty); } set { SetValue(DependencyToolTipVisibilityProperty, value); } }
        #endregion
        #region IsTaskCompletedEffortVisible
        public bool IsTaskCompletedEffortVisible { get { return (bool)GetValue(IsTaskCompletedEffortVisibleProperty); } set { SetValue(IsTaskCompletedEffortVisibleProperty, value); } }
        /// <summary>
        /// Maps the flag to TaskCompletedEffortVisibility and touches no bars, unlike the summary
        /// variant below.
        /// </summary>
        private static void OnIsTaskCompletedEffortVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.TaskCompletedEffortVisibility = view.IsTaskCompletedEffortVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility TaskCompletedEffortVisibility { get { return (Visibility)GetValue(TaskCompletedEffortVisibilityProperty); } set { SetValue(TaskCompletedEffortVisibilityProperty, value); } }
        #endregion
        #region IsSummaryTaskCompletedEffortVisible
        public bool IsSummaryTaskCompletedEffortVisible { get { return (bool)GetValue(IsSummaryTaskCompletedEffortVisibleProperty); } set { SetValue(IsSummaryTaskCompletedEffortVisibleProperty, value); } }
        /// <summary>
        /// Every managed item's bar is updated before SummaryTaskCompletedEffortVisibility is set.
        /// When ManagedItems is null, only the visibility changes.
        /// </summary>
        private static void OnIsSummaryTaskCompletedEffortVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            if (view.ManagedItems != null)
                foreach (GanttChartItem item in view.ManagedItems)
                    item.UpdateBar();
            view.SummaryTaskCompletedEffortVisibility = view.IsSummaryTaskCompletedEffortVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility SummaryTaskCompletedEffortVisibility { get { return (Visibility)GetValue(SummaryTaskCompletedEffortVisibilityProperty); } set { SetValue(SummaryTaskCompletedEffortVisibilityProperty, value); } }
        #endregion
        #region AreTaskDependenciesVisible
        public bool AreTaskDependenciesVisible { get { return (bool)GetValue(AreTaskDependenciesVisibleProperty); } set { SetValue(AreTaskDependenciesVisibleProperty, value); } }
        /// <summary>
        /// Maps the flag to TaskDependenciesVisibility: true gives Visible, false gives Collapsed.
        /// </summary>
        private static void OnAreTaskDependenciesVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.TaskDependenciesVisibility = view.AreTaskDependenciesVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility TaskDependenciesVisibility { get { return (Visibility)GetValue(TaskDependenciesVisibilityProperty); } set { SetValue(TaskDependenciesVisibilityProperty, value); } }
        #endregion
        #region AllowCreatingStartDependencies
        public bool AllowCreatingStartDependencies { get { return (bool)GetValue(AllowCreatingStartDependenciesProperty); } set { SetValue(AllowCreatingStartDependenciesProperty, value); } }
        /// <summary>
        /// Only start dependencies get a thumb visibility derived here.
        /// AllowCreatingToFinishDependencies below has no change callback in this part of the
        /// class.
        /// </summary>
        private static void OnAllowCreatingStartDependenciesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.StartDependencyThumbVisibility = view.AllowCreatingStartDependencies ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility StartDependencyThumbVisibility { get { return (Visibility)GetValue(StartDependencyThumbVisibilityProperty); } set { SetValue(StartDependencyThumbVisibilityProperty, value); } }
        #endregion
        #region AllowCreatingToFinishDependencies
        public bool AllowCreatingToFinishDependencies { get { return (bool)GetValue(AllowCreatingToFinishDependenciesProperty); } set { SetValue(AllowCreatingToFinishDependenciesProperty, value); } }
        #endregion
        #region IsNonworkingTimeHighlighted
        public bool IsNonworkingTimeHighlighted { get { return (bool)GetValue(IsNonworkingTimeHighlightedProperty); } set { SetValue(IsNonworkingTimeHighlightedProperty, value); } }
        /// <summary>
        /// Both this flag and the current time line flag below rebuild the scales through
        /// UpdateScales.
        /// </summary>
        private static void OnIsNonworkingTimeHighlightedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.UpdateScales();
        }
        #endregion
        #region CurrentTimeLine
        public bool IsCurrentTimeLineVisible { get { return (bool)GetValue(IsCurrentTimeLineVisibleProperty); } set { SetValue(IsCurrentTimeLineVisibleProperty, value); } }
        private static void OnIsCurrentTimeLineVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.UpdateScales();
        }
        public TimeSpan CurrentTimeLineUpdateInterval { get { return (TimeSpan)GetValue(CurrentTimeLineUpdateIntervalProperty); } set { SetValue(CurrentTimeLineUpdateIntervalProperty, value); } }
        private static void OnCurrentTimeLineUpdateIntervalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.OnCurrentTimeLineUpdateIntervalChanged();
        }
        /// <summary>
        /// Stops the existing timer and detaches its handler before reconfiguring, so the handler
        /// is attached exactly once. A zero or negative interval leaves the timer stopped.
        /// Otherwise the timer is created on first use and reused. Example: one minute ticks every
        /// minute, and a later change to zero stops it.
        /// </summary>
        private void OnCurrentTimeLineUpdateIntervalChanged()
        {
            if (currentTimeLineUpdateTimer != null)
            {
                currentTimeLineUpdateTimer.Stop();
                currentTimeLineUpdateTimer.Tick -= CurrentTimeLineUpdateTimer_Tick;
            }
            if (CurrentTimeLineUpdateInterval <= TimeSpan.Zero)
                return;
            if (currentTimeLineUpdateTimer == null)
            {
                currentTimeLineUpdateTimer = new DispatcherTimer();
            }
            // The Tick handler detached above is attached again for the new interval.
            currentTimeLineUpdateTimer.Tick += CurrentTimeLineUpdateTimer_Tick;
            currentTimeLineUpdateTimer.Interval = CurrentTimeLineUpdateInterval;
            currentTimeLineUpdateTimer.Start();
        }
        /// <summary>
        /// Only CurrentTime and FutureTime scales recompute their intervals, and only while the
        /// current time line is visible and scales are managed.
        /// </summary>
        private void CurrentTimeLineUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (IsCurrentTimeLineVisible && managedScales != null)
                foreach (Scale scale in managedScales.Where(s => s.ScaleType == ScaleType.CurrentTime || s.ScaleType == ScaleType.FutureTime))
                    scale.UpdateIntervals();
        }
        #endregion
        #region UpdateTimelinePageButtonsVisible
        public bool AreUpdateTimelinePageButtonsVisible { get { return (bool)GetValue(AreUpdateTimelinePageButtonsVisibleProperty); } set { SetValue(AreUpdateTimelinePageButtonsVisibleProperty, value); } }
        private static void OnAreUpdateTimelinePageButtonsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.UpdateComputedUpdateTimelinePageButtonsVisibility();
        }
        public TimeSpan UpdateTimelinePageAmount { get { return (TimeSpan)GetValue(UpdateTimelinePageAmountProperty); } set { SetValue(UpdateTimelinePageAmountProperty, value); } }
        /// <summary>
        /// Static accessors allow the computed value to be read or set on any DependencyObject, not
        /// only on this view.
        /// </summary>
        public static Visibility GetComputedIncreaseTimelinePageButtonVisibility(DependencyObject d)
        {
            return (Visibility)d.GetValue(ComputedIncreaseTimelinePageButtonVisibilityProperty);
        }
        public static void SetComputedIncreaseTimelinePageButtonVisibility(DependencyObject d, Visibility value)
        {
            d.SetValue(ComputedIncreaseTimelinePageButtonVisibilityProperty, value);
        }
        public Visibility ComputedIncreaseTimelinePageButtonVisibility { get { return (Visibility)GetValue(ComputedIncreaseTimelinePageButtonVisibilityProperty); } set { SetValue(ComputedIncreaseTimelinePageButtonVisibilityProperty, value); } }
        public static Visibility GetComputedDecreaseTimelinePageButtonVisibility(DependencyObject d)
        {
            return (Visibility)d.GetValue(ComputedDecreaseTimelinePageButtonVisibilityProperty);
        }
        public static void SetComputedDecreaseTimelinePageButtonVisibility(DependencyObject d, Visibility value)
        {
            d.SetValue(ComputedDecreaseTimelinePageButtonVisibilityProperty, value);
        }
        public Visibility ComputedDecreaseTimelinePageButtonVisibility { get { return (Visibility)GetValue(ComputedDecreaseTimelinePageButtonVisibilityProperty); } set { SetValue(ComputedDecreaseTimelinePageButtonVisibilityProperty, value); } }
        /// <summary>
        /// The increase button shows only at the right end of the scroll range, and the decrease
        /// button only at the left end, each within a 0.001 tolerance. Example: with
        /// ScrollableWidth 800, offset 799.9995 shows increase and hides decrease. With
        /// ScrollableWidth 0, offset 0 shows both.
        /// </summary>
        internal void UpdateComputedUpdateTimelinePageButtonsVisibility()
        {
            // scrollViewer is null-checked here, and the && short-circuits below rely on it before
            // HorizontalOffset is read.
            bool areUpdateTimelinePageButtonsVisible = AreUpdateTimelinePageButtonsVisible && scrollViewer != null;
            ComputedIncreaseTimelinePageButtonVisibility = areUpdateTimelinePageButtonsVisible && scrollViewer.HorizontalOffset >= scrollViewer.ScrollableWidth - 0.001 ? Visibility.Visible : Visibility.Collapsed;
            ComputedDecreaseTimelinePageButtonVisibility = areUpdateTimelinePageButtonsVisible && scrollViewer.HorizontalOffset <= 0.001 ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
        #region Bar and Baseline - bar level
        /// <summary>
        /// Forwards to the item's BarVisibility. A d that is not a GanttChartItem becomes null and
        /// throws NullReferenceException. SetBarVisibility behaves the same way.
        /// </summary>
        public static Visibility GetBarVisibility(DependencyObject d)
        {
            GanttChartItem item = d as GanttChartItem;
            return item.BarVisibility;
        }
        public static void SetBarVisibility(DependencyObject d, Visibility value)
        {
            GanttChartItem item = d as GanttChartItem;
            item.BarVisibility = value;
        }
        #endregion
        #region Baseline
        public bool IsBaselineVisible { get { return (bool)GetValue(IsBaselineVisibleProperty); } set { SetValue(IsBaselineVisibleProperty, value); } }
        private static void OnIsBaselineVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.UpdateBaselineVisibility();
        }
        public Visibility BaselineVisibility { get { return (Visibility)GetValue(BaselineVisibilityProperty); } set { SetValue(BaselineVisibilityProperty, value); } }
        internal void UpdateBaselineVisibility()
        {
            BaselineVisibility = IsBaselineVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
        public DependencyCreationValidator DependencyCreationValidator { get { return (DependencyCreationValidator)GetValue(DependencyCreationValidatorProperty); } set { SetValue(DependencyCreationValidatorProperty, value); } }
        private static void OnDependencyCreationValidatorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.UpdateDependencyCreationThumbVisibility();
        }
        /// <summary>
        /// The creation thumb is visible only while a validator is assigned.
        /// </summary>
        internal void UpdateDependencyCreationThumbVisibility()
        {
            DependencyCreationThumbVisibility = DependencyCreationValidator != null ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Each read returns a new delegate wrapping DefaultDependencyCreationValidatorProvider.
        /// </summary>
        public static DependencyCreationValidator DefaultDependencyCreationValidator
        {
            get { return new DependencyCreationValidator(DefaultDependencyCreationValidatorProvider); }
        }
        public Visibility DependencyCreationThumbVisibility { get { return (Visibility)GetValue(DependencyCreationThumbVisibilityProperty); } set { SetValue(DependencyCreationThumbVisibilityProperty, value); } }
        /// <summary>
        /// Rejects the link when the items are in different views or there is no managed
        /// collection. It also rejects the same item twice, either item being in the other's
        /// GetAllChildren result, or item already being a predecessor of dependentItem. Otherwise
        /// it allows the link if AreCircularDependenciesAllowed is set, or if
        /// item.DependsOf(dependentItem) is false.
        /// </summary>
        private static bool DefaultDependencyCreationValidatorProvider(GanttChartItem dependentItem, GanttChartItem item)
        {
            GanttChartView view = dependentItem.GetChartView();
            if (view == null || item.GetChartView() != view)
                return false;
            GanttChartItemCollection items = view.managedItems;
            if (items == null)
                return false;
            if (item == dependentItem || items.GetAllChildren(item).Contains(dependentItem) || items.GetAllChildren(dependentItem).Contains(item))
                return false;
            if (dependentItem.Predecessors != null && dependentItem.Predecessors.Any(p => p.Item == item))
                return false;
            return view.AreCircularDependenciesAllowed || !item.DependsOf(dependentItem);
        }
        public DependencyDeletionValidator DependencyDeletionValidator { get { return (DependencyDeletionValidator)GetValue(DependencyDeletionValidatorProperty); } set { SetValue(DependencyDeletionValidatorProperty, value); } }
        /// <summary>
        /// The deletion popup is shown only while a deletion validator is assigned.
        /// </summary>
        private static void OnDependencyDeletionValidatorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.DependencyDeletionPopupVisibility = view.DependencyDeletionValidator != null ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility DependencyDeletionPopupVisibility { get { return (Visibility)GetValue(DependencyDeletionPopupVisibilityProperty); } set { SetValue(DependencyDeletionPopupVisibilityProperty, value); } }
    }
}
