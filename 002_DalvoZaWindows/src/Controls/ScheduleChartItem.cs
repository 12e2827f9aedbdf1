/*
 * Represents one schedule chart row that owns a collection of Gantt chart bars and keeps those
 * bars in step with the row's visibility and row index. The row also works out how many stacked
 * lines its bars need, and from that its height. Tree navigation is not stored here; it is asked
 * of the owning view, and returns null until a view is set. Edits to the bar collection are
 * mirrored in a private list, so that inserts, removals and resets can be pushed as undo
 * operations to the related Gantt chart. After each such edit the bars are re-owned, and line
 * indexes, line count and height are recomputed in that order. Changes to row index, line count,
 * height and brushes fan out to the Gantt chart's redraw methods, some of them deferred through
 * the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DalvoZa.Windows.Data;
namespace DalvoZa.Windows.Controls
{
    public class ScheduleChartItem : DataTreeGridItem, IScheduleChartItem
    {
        public ScheduleChartItem()
        {
            // Assigning through the dependency property fires OnGanttChartItemsChanged, so the
            // collection-change subscription and the mirror list are in place from construction
            // on.
            GanttChartItems = new ObservableCollection<GanttChartItem>();
        }

        private IScheduleChartView scheduleChartView;
        /// <summary>
        /// The setter is internal, so only code in this assembly attaches a row to a view; every
        /// view-dependent member below degrades to null, a no-op or an early return while this is
        /// null.
        /// </summary>
        public IScheduleChartView ScheduleChartView { get { return scheduleChartView; } internal set { scheduleChartView = value; } }
        /// <summary>
        /// This is a read/write alias of the base HasChildren flag, while IsLeaf below is its
        /// read-only negation.
        /// </summary>
        public bool HasHierarchicalChildren { get { return HasChildren; } set { HasChildren = value; } }
        public bool IsLeaf { get { return !HasChildren; } }
        public ScheduleChartItem Parent { get { return scheduleChartView == null ? null : scheduleChartView.GetParent(this); } }
        public override IEnumerable<DataTreeGridItem> AllParents { get { return scheduleChartView == null ? null : scheduleChartView.GetAllParents(this).Select(i => (DataTreeGridItem)i); } }
        public IEnumerable<ScheduleChartItem> Children { get { return scheduleChartView == null ? null : scheduleChartView.GetChildren(this); } }
        public override IEnumerable<DataTreeGridItem> AllChildren { get { return scheduleChartView == null ? null : scheduleChartView.GetAllChildren(this).Select(i => (DataTreeGridItem)i); } }

        /// <summary>
        /// Computed on each read as the 1-based position in the view's ManagedItems, so position 0
        /// reads as "1".
        /// </summary>
        public string IndexString { get { return scheduleChartView == null || scheduleChartView.ManagedItems == null ? null : (scheduleChartView.ManagedItems.IndexOf(this) + 1).ToString();  } }
        /// <summary>
        /// This only raises the notification, because the text has no backing field and is
        /// recomputed when bindings read it again after positions in ManagedItems shift.
        /// </summary>
        internal void UpdateIndexString() { OnPropertyChanged("IndexString"); }

        /// <summary>
        /// Visibility is pushed down to every bar, and written only when it differs, so unchanged
        /// bars raise no change notifications.
        /// </summary>
        protected override void OnVisibilityChanged()
        {
            base.OnVisibilityChanged();
            foreach (var ganttChartItem in GanttChartItems)
                if (ganttChartItem.IsVisible != IsVisible)
                    ganttChartItem.IsVisible = IsVisible;
        }

        public ObservableCollection<GanttChartItem> GanttChartItems { get { return (ObservableCollection<GanttChartItem>)GetValue(GanttChartItemsProperty); } set { SetValue(GanttChartItemsProperty, value); } }
        public static readonly DependencyProperty GanttChartItemsProperty = DependencyProperty.Register("GanttChartItems", typeof(ObservableCollection<GanttChartItem>), typeof(ScheduleChartItem),
            new PropertyMetadata(null, OnGanttChartItemsChanged));
        /// <summary>
        /// The interface view is a projection over the same collection, not a copy, and is null
        /// when the collection is null.
        /// </summary>
        IEnumerable<IGanttChartItem> IScheduleChartItem.GanttChartItems { get { return GanttChartItems == null ? null : GanttChartItems.Select(i => (IGanttChartItem)i); } }
        /// <summary>
        /// The callback raises the notification, then rewires the collection, then hands the change
        /// to the managed-property path, which also records it for undo through the override at the
        /// end of the class.
        /// </summary>
        private static void OnGanttChartItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = d as ScheduleChartItem;
            if (s == null)
                return;
            s.OnPropertyChanged("GanttChartItems");
            s.OnGanttChartItemsChanged();
            s.OnManagedDependencyPropertyChanged(e);
        }
        /// <summary>
        /// The old collection is detached first so that its later edits no longer reach this row.
        /// The recomputations must stay in this order: the line count reads the bars'
        /// ActualDisplayLineIndex set by the first step, and the height multiplies by that count.
        /// </summary>
        protected virtual void OnGanttChartItemsChanged()
        {
            if (managedGanttChartItems != null)
                managedGanttChartItems.CollectionChanged -= ManagedGanttChartItems_CollectionChanged;
            managedGanttChartItems = GanttChartItems;
            if (managedGanttChartItems != null)
            {
                // A snapshot is taken because a Reset notification carries no old items; this list
                // is what ClearManagedGanttChartItems later reports as removed.
                internallyManagedGanttChartItems = new List<GanttChartItem>(managedGanttChartItems);
                SetManagedGanttChartItems(managedGanttChartItems);
                managedGanttChartItems.CollectionChanged += ManagedGanttChartItems_CollectionChanged;
            }
            else
                internallyManagedGanttChartItems = new List<GanttChartItem>();
            UpdateActualDisplayLineIndexes();
            UpdateActualDisplayLineCount();
            UpdateItemHeight();
            if (GanttChartItemsChanged != null)
                GanttChartItemsChanged(this, EventArgs.Empty);
        }
        public event EventHandler GanttChartItemsChanged;
        /// <summary>
        /// Last-known contents of the bound collection, kept in the same order, used to detect
        /// duplicates and to report removals.
        /// </summary>
        private List<GanttChartItem> internallyManagedGanttChartItems = new List<GanttChartItem>();
        private ObservableCollection<GanttChartItem> managedGanttChartItems;
        /// <summary>
        /// The first switch updates the mirror and records undo steps; the second re-owns bars.
        /// Move, Replace and Reset all take the default branch: every mirrored bar is reported
        /// removed at index 0, then every current bar is reinserted from index 0. Only Replace and
        /// Reset re-own the whole collection; Move leaves ownership as it was. Recalculation and
        /// the event are skipped while no view is attached.
        /// </summary>
        private void ManagedGanttChartItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("GanttChartItems");
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add: AddManagedGanttChartItems(e.NewStartingIndex, e.NewItems); break;
                case NotifyCollectionChangedAction.Remove: RemoveManagedGanttChartItems(e.OldStartingIndex, e.OldItems); break;
                default: ClearManagedGanttChartItems(); AddManagedGanttChartItems(0, managedGanttChartItems); break;
            }
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add: SetManagedGanttChartItems(e.NewItems); break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset: SetManagedGanttChartItems(managedGanttChartItems); break;
            }
            if (scheduleChartView == null)
                return;
            UpdateActualDisplayLineIndexes();
            UpdateActualDisplayLineCount();
            UpdateItemHeight();
            if (GanttChartItemsChanged != null)
                GanttChartItemsChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Items already in the mirror are skipped and do not advance the index. For example,
        /// adding two new bars at NewStartingIndex 2 places them at mirror positions 2 and 3, with
        /// one insertion undo step each.
        /// </summary>
        private void AddManagedGanttChartItems(int index, System.Collections.IList items)
        {
            foreach (GanttChartItem i in items)
                if (!internallyManagedGanttChartItems.Contains(i))
                {
                    internallyManagedGanttChartItems.Insert(index, i);
                    OnGanttChartItemInserted(managedGanttChartItems, index, i);
                    index++;
                }
        }
        /// <summary>
        /// Each removal is reported before the mirror drops the item, and every item in the batch
        /// is reported at the same starting index.
        /// </summary>
        private void RemoveManagedGanttChartItems(int index, System.Collections.IList items)
        {
            foreach (GanttChartItem i in items)
            {
                OnGanttChartItemRemoving(managedGanttChartItems, index, i);
                internallyManagedGanttChartItems.Remove(i);
            }
        }
        /// <summary>
        /// Every mirrored bar is reported as removed at index 0, and only then is the list emptied,
        /// so the undo steps name each bar that was present.
        /// </summary>
        private void ClearManagedGanttChartItems()
        {
            foreach (GanttChartItem i in internallyManagedGanttChartItems)
                OnGanttChartItemRemoving(managedGanttChartItems, 0, i);
            internallyManagedGanttChartItems.Clear();
        }
        /// <summary>
        /// Each bar is bound to this row and takes this row's visibility and ActualDisplayRowIndex.
        /// Bars with no DisplayRowIndex of their own always receive the row's value.
        /// </summary>
        private void SetManagedGanttChartItems(System.Collections.IList ganttChartItems)
        {
            foreach (GanttChartItem i in ganttChartItems)
            {
                i.ScheduleChartItem = this;
                if (i.IsVisible != IsVisible)
                    i.IsVisible = IsVisible;
                var n = i.DisplayRowIndex;
                if (n != ActualDisplayRowIndex || n == null)
                    i.DisplayRowIndex = ActualDisplayRowIndex;
            }
        }

        private DalvoZa.Windows.Data.Schedule schedule;
        public DalvoZa.Windows.Data.Schedule Schedule
        {
            get { return schedule; }
            set
            {
                // PropertyChanged is raised on every assignment, even when the value is unchanged.
                if (value != schedule)
                    schedule = value;
                OnPropertyChanged("Schedule");
            }
        }

        /// <summary>
        /// This is the requested row index and may be null; changing it only raises notifications
        /// and the DisplayRowIndexChanged event here.
        /// </summary>
        public int? DisplayRowIndex { get { return (int?)GetValue(DisplayRowIndexProperty); } set { SetValue(DisplayRowIndexProperty, value); } }
        public static readonly DependencyProperty DisplayRowIndexProperty = DependencyProperty.Register("DisplayRowIndex", typeof(int?), typeof(ScheduleChartItem),
            new PropertyMetadata(null, OnDisplayRowIndexChanged));
        private static void OnDisplayRowIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = d as ScheduleChartItem;
            if (s == null)
                return;
            s.OnPropertyChanged("DisplayRowIndex");
            s.OnDisplayRowIndexChanged();
        }
        protected virtual void OnDisplayRowIndexChanged() { if (DisplayRowIndexChanged != null) DisplayRowIndexChanged(this, EventArgs.Empty); }
        public event EventHandler DisplayRowIndexChanged;
        public int ActualDisplayRowIndex { get { return (int)GetValue(ActualDisplayRowIndexProperty); } set { SetValue(ActualDisplayRowIndexProperty, value); } }
        public static readonly DependencyProperty ActualDisplayRowIndexProperty = DependencyProperty.Register("ActualDisplayRowIndex", typeof(int), typeof(ScheduleChartItem),
            new PropertyMetadata(0, OnActualDisplayRowIndexChanged));
        /// <summary>
        /// Only in multi-line mode does a row move trigger a bar re-layout and a redraw of the
        /// chart's nonworking highlights and adorners.
        /// </summary>
        private static void OnActualDisplayRowIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = d as ScheduleChartItem;
            if (s == null)
                return;
            s.OnPropertyChanged("ActualDisplayRowIndex");
            s.OnActualDisplayRowIndexChanged();
            var scv = s.ScheduleChartView;
            if (scv == null || !scv.UseMultipleLinesPerRow)
                return;
            s.UpdateActualDisplayLineIndexes();
            var gcv = scv.BaseGanttChartView as GanttChartView;
            if (gcv == null)
                return;
            gcv.OnItemNonworkingHighlightsSourceChanged();
            gcv.OnItemAdornersSourceChanged(false);
        }
        protected virtual void OnActualDisplayRowIndexChanged()
        {
            // The body runs later on the dispatcher and reads ActualDisplayRowIndex at that time,
            // so several quick changes push the final value. Bars are updated before
            // ActualDisplayRowIndexChanged is raised, so handlers see bars that already match the
            // row.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (GanttChartItems != null)
                {
                    int v = ActualDisplayRowIndex;
                    foreach (var i in GanttChartItems)
                    {
                        if (v != i.DisplayRowIndex || i.DisplayRowIndex == null)
                            i.DisplayRowIndex = v;
                        if (v != i.ActualDisplayRowIndex)
                            i.ActualDisplayRowIndex = v;
                    }
                }
                if (ActualDisplayRowIndexChanged != null)
                    ActualDisplayRowIndexChanged(this, EventArgs.Empty);
            })); // Delayed UI updates for improved responding and display performance.
        }
        public event EventHandler ActualDisplayRowIndexChanged;
        /// <summary>
        /// An explicit line count overrides the computed one; null means the count is derived from
        /// the bars.
        /// </summary>
        public int? DisplayLineCount { get { return (int?)GetValue(DisplayLineCountProperty); } set { SetValue(DisplayLineCountProperty, value); } }
        public static readonly DependencyProperty DisplayLineCountProperty = DependencyProperty.Register("DisplayLineCount", typeof(int?), typeof(ScheduleChartItem),
            new PropertyMetadata(null, OnDisplayLineCountChanged));
        private static void OnDisplayLineCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = d as ScheduleChartItem;
            if (s == null)
                return;
            s.UpdateActualDisplayLineCount();
        }

        public int ActualDisplayLineCount { get { return (int)GetValue(ActualDisplayLineCountProperty); } set { SetValue(ActualDisplayLineCountProperty, value); } }
        /// <summary>
        /// The default of 1 keeps the row one line tall until bars say otherwise.
        /// </summary>
        public static readonly DependencyProperty ActualDisplayLineCountProperty = DependencyProperty.Register("ActualDisplayLineCount", typeof(int), typeof(ScheduleChartItem),
            new PropertyMetadata(1, OnActualDisplayLineCountChanged));
        /// <summary>
        /// Listeners are told first, then the height is recomputed. In multi-line mode the
        /// dependency lines of this row's bars are refreshed, and so are those of every bar in each
        /// bar's chart, not only this row's.
        /// </summary>
        private static void OnActualDisplayLineCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = d as ScheduleChartItem;
            if (s == null)
                return;
            s.OnActualDisplayLineCountChanged();
            s.UpdateItemHeight();

            if (s.ScheduleChartView != null && s.ScheduleChartView.UseMultipleLinesPerRow)
            {
                foreach (var gi in s.GanttChartItems)
                {
                    gi.UpdateDependencyLines();
                    if (gi.GanttChartView != null && gi.GanttChartView.ManagedItems != null)
                        foreach (var ogi in gi.GanttChartView.ManagedItems)
                            ogi.UpdateDependencyLines();
                }
            }
        }
        protected virtual void OnActualDisplayLineCountChanged() { if (ActualDisplayLineCountChanged != null) ActualDisplayLineCountChanged(this, EventArgs.Empty); }
        public event EventHandler ActualDisplayLineCountChanged;

        internal void UpdateActualDisplayLineCount()
        {
            if (DisplayLineCount != null)
                ActualDisplayLineCount = DisplayLineCount.Value;
            else
                if (managedGanttChartItems == null)
                    ActualDisplayLineCount = 1;
                else
                {
                    var visibleGanttChartItems = managedGanttChartItems.Where(i => i.IsVisible && i.BarVisibility == Visibility.Visible);
                    ActualDisplayLineCount = !visibleGanttChartItems.Any() ? 1 : visibleGanttChartItems.Max(i => i.ActualDisplayLineIndex) + 1;
                }
        }

        /// <summary>
        /// The row height is the view's per-line height times the line count; for example, 24 and 3
        /// give 72. A NaN view height yields NaN, and the value is written only when it differs.
        /// </summary>
        internal void UpdateItemHeight()
        {
            if (scheduleChartView == null)
                return;
            double itemHeight = !double.IsNaN(scheduleChartView.ItemHeight) ? scheduleChartView.ItemHeight * ActualDisplayLineCount : double.NaN;
            if (itemHeight != ItemHeight)
                ItemHeight = itemHeight;
        }

        internal void UpdateActualDisplayLineIndexes() { UpdateActualDisplayLineIndexes(null); }
        /// <summary>
        /// Only bars that are visible and have a visible bar are placed. Sorting by
        /// DisplayLineIndex descending puts nulls last, so bars with a fixed line are handled first
        /// and auto-placed bars see them as preceding. The stable sort keeps auto bars in
        /// collection order.
        /// </summary>
        internal void UpdateActualDisplayLineIndexes(GanttChartItem exceptingItem)
        {
            if (GanttChartItems == null)
                return;
            var items = GanttChartItems.Where(i => i.IsVisible && i.BarVisibility == Visibility.Visible).OrderByDescending(i => i.DisplayLineIndex).ToArray();
            for (int pos = 0; pos < items.Length; pos += 1)
            {
                var item = items[pos];
                if (item.DisplayLineIndex == null)
                {
                    // Find the first line not used by a preceding item overlapping this item.
                    int line;
                    // With no view the search has no upper bound and stops at the first free line.
                    // With a view, if no line below MaxLineCountPerRow is free, the bar shares the
                    // last allowed line.
                    for (line = 0; scheduleChartView == null || line < scheduleChartView.MaxLineCountPerRow; line += 1)
                        if (!items.Take(pos).Where(li => li != item && li.ActualDisplayLineIndex == line).Any(li =>
                            li.Start < item.Start && li.Finish > item.Start || li.Start < item.Finish && li.Finish > item.Finish ||
                            li.Start >= item.Start && li.Finish <= item.Finish || li.Start <= item.Start && li.Finish >= item.Finish))
                            break;
                    if (scheduleChartView != null && line > 0 && line == scheduleChartView.MaxLineCountPerRow)
                        line--;
                    if (line != item.ActualDisplayLineIndex)
                        item.ActualDisplayLineIndex = line;
                }
                else
                {
                    // A fixed line index is taken as given and is not limited by
                    // MaxLineCountPerRow.
                    int line = item.DisplayLineIndex.Value;
                    if (line != item.ActualDisplayLineIndex)
                        item.ActualDisplayLineIndex = line;
                }
            }
        }

        public double ItemHeight { get { return (double)GetValue(ItemHeightProperty); } set { SetValue(ItemHeightProperty, value); } }
        /// <summary>
        /// NaN as the default means no individual height until UpdateItemHeight computes one from a
        /// view.
        /// </summary>
        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(ScheduleChartItem),
            new PropertyMetadata(double.NaN, OnItemHeightChanged));
        /// <summary>
        /// The chart is recomputed only when the view applies individual heights. Item tops are
        /// refreshed from the next row on, because this row's own top does not move when its height
        /// changes.
        /// </summary>
        private static void OnItemHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = d as ScheduleChartItem;
            if (s == null)
                return;
            s.OnPropertyChanged("ItemHeight");
            s.OnItemHeightChanged();
            var scv = s.ScheduleChartView;
            if (scv == null || !scv.AreIndividualItemHeightsApplied)
                return;
            var gcv = scv.BaseGanttChartView as GanttChartView;
            if (gcv == null)
                return;
            gcv.UpdateComputedHeight();
            gcv.UpdateComputedItemTops(s.ActualDisplayRowIndex + 1);
            gcv.UpdateVirtualizationVisibility();
            gcv.OnItemNonworkingHighlightsSourceChanged();
            gcv.OnItemAdornersSourceChanged(false);
        }
        protected virtual void OnItemHeightChanged() { if (ItemHeightChanged != null) ItemHeightChanged(this, EventArgs.Empty); }
        public event EventHandler ItemHeightChanged;

        public Brush ItemBackground { get { return (Brush)GetValue(ItemBackgroundProperty); } set { SetValue(ItemBackgroundProperty, value); } }
        public static readonly DependencyProperty ItemBackgroundProperty = DependencyProperty.Register("ItemBackground", typeof(Brush), typeof(ScheduleChartItem),
            new PropertyMetadata(null, OnItemBackgroundChanged));
        /// <summary>
        /// The chart redraws only the features that use per-item settings: highlights when per-item
        /// nonworking time is on, and adorners when per-item appearance is on.
        /// </summary>
        private static void OnItemBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var scheduleChartItem = d as ScheduleChartItem;
            if (scheduleChartItem == null)
                return;
            scheduleChartItem.OnPropertyChanged("ItemBackground");
            var gcv = scheduleChartItem.ScheduleChartView == null ? null : scheduleChartItem.ScheduleChartView.BaseGanttChartView as GanttChartView;
            if (gcv == null)
                return;
            if (gcv.IsIndividualItemNonworkingTimeHighlighted)
                gcv.OnItemNonworkingHighlightsSourceChanged();
            if (gcv.AreIndividualItemAppearanceSettingsApplied)
                gcv.OnItemAdornersSourceChanged(false);
        }

        public Brush ItemForeground { get { return (Brush)GetValue(ItemForegroundProperty); } set { SetValue(ItemForegroundProperty, value); } }
        public static readonly DependencyProperty ItemForegroundProperty = DependencyProperty.Register("ItemForeground", typeof(Brush), typeof(ScheduleChartItem),
            new PropertyMetadata(null, OnItemForegroundChanged));
        /// <summary>
        /// Mirrors the background handler: it notifies, then refreshes chart highlights and
        /// adorners only where per-item settings are enabled.
        /// </summary>
        private static void OnItemForegroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var scheduleChartItem = d as ScheduleChartItem;
            if (scheduleChartItem == null)
                return;
            scheduleChartItem.OnPropertyChanged("ItemForeground");
            var gcv = scheduleChartItem.ScheduleChartView == null ? null : scheduleChartItem.ScheduleChartView.BaseGanttChartView as GanttChartView;
            if (gcv == null)
                return;
            if (gcv.IsIndividualItemNonworkingTimeHighlighted)
                gcv.OnItemNonworkingHighlightsSourceChanged();
            if (gcv.AreIndividualItemAppearanceSettingsApplied)
                gcv.OnItemAdornersSourceChanged(false);
        }

        /// <summary>
        /// The Gantt chart is either the view itself or the one held by a data grid view; with
        /// neither, or with undo disabled, nothing is recorded.
        /// </summary>
        protected internal void AddPropertyChangeToUndoQueue(DependencyProperty property, object oldValue, object newValue)
        {
            // Get the related Gantt chart if any.
            var ganttChartView = scheduleChartView as GanttChartView;
            if (ganttChartView == null)
            {
                var dataGrid = scheduleChartView as GanttChartDataGrid;
                ganttChartView = dataGrid == null ? null : dataGrid.GanttChartView;
            }
            if (ganttChartView == null || !ganttChartView.IsUndoEnabled)
                return;

            ganttChartView.PushUndoOperation(new GanttChartView.ItemPropertyChange { Item = this, Property = property, OldValue = oldValue, NewValue = newValue });
        }
        /// <summary>
        /// This uses the bar's own views, not this row's. In multi-line mode a re-layout is queued
        /// at Background priority, so it runs after pending higher-priority dispatcher work. The
        /// undo step keeps the collection and index needed to reverse the insert.
        /// </summary>
        internal void OnGanttChartItemInserted(ObservableCollection<GanttChartItem> collection, int index, GanttChartItem item)
        {
            if (item.ScheduleChartView != null && item.ScheduleChartView.UseMultipleLinesPerRow)
                Dispatcher.BeginInvoke((Action)UpdateActualDisplayLineIndexes, System.Windows.Threading.DispatcherPriority.Background);

            // Get the related Gantt chart if any.
            var ganttChartView = item.GanttChartView as GanttChartView;
            if (ganttChartView == null) {
                var dataGrid = item.GanttChartView as GanttChartDataGrid;
                ganttChartView = dataGrid == null ? null : dataGrid.GanttChartView;
            }
            if (ganttChartView == null || !ganttChartView.IsUndoEnabled)
                return;

            ganttChartView.PushUndoOperation(new GanttChartView.ItemInsertion { Collection = collection, Index = index, Item = item });
        }
        /// <summary>
        /// Called before the bar leaves the mirror, with the same deferred re-layout and the same
        /// undo lookup as insertion, recording a removal step.
        /// </summary>
        internal void OnGanttChartItemRemoving(ObservableCollection<GanttChartItem> collection, int index, GanttChartItem item)
        {
            if (item.ScheduleChartView != null && item.ScheduleChartView.UseMultipleLinesPerRow)
                Dispatcher.BeginInvoke((Action)UpdateActualDisplayLineIndexes, System.Windows.Threading.DispatcherPriority.Background);

            // Get the related Gantt chart if any.
            var ganttChartView = item.GanttChartView as GanttChartView;
            if (ganttChartView == null) {
                var dataGrid = item.GanttChartView as GanttChartDataGrid;
                ganttChartView = dataGrid == null ? null : dataGrid.GanttChartView;
            }
            if (ganttChartView == null || !ganttChartView.IsUndoEnabled)
                return;

            ganttChartView.PushUndoOperation(new GanttChartView.ItemRemoval { Collection = collection, Index = index, Item = item });
        }

        /// <summary>
        /// The public overload passes the event's own new value as the value to record.
        /// </summary>
        public override void OnManagedDependencyPropertyChanged(DependencyPropertyChangedEventArgs e) { OnManagedDependencyPropertyChanged(e, e.NewValue); }
        /// <summary>
        /// Base handling runs before the undo step is queued.
        /// </summary>
        private void OnManagedDependencyPropertyChanged(DependencyPropertyChangedEventArgs e, object actualNewValue)
        {
            base.OnManagedDependencyPropertyChanged(e);
            AddPropertyChangeToUndoQueue(e.Property, e.OldValue, actualNewValue);
        }

        /// <summary>
        /// These explicit implementations expose the base Content and Indentation through the
        /// schedule interface.
        /// </summary>
        object IScheduleChartItem.Content { get { return Content; } }
        int IScheduleChartItem.Indentation { get { return Indentation; } }
    }
}
