using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents a schedule chart: a gantt chart view whose rows are schedule chart items (such as resources) and whose
    /// bars are the gantt chart items of those rows. The bars of all rows are the items of the underlying gantt chart
    /// view, each placed on the display row (and line) of its row.
    /// </summary>
    public class ScheduleChartView : GanttChartView, IScheduleChartView
    {
        public static readonly new DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(ObservableCollection<ScheduleChartItem>), typeof(ScheduleChartView), new PropertyMetadata(null, OnItemsChanged));
        public static readonly DependencyProperty AreAssignmentsReadOnlyProperty = DependencyProperty.Register("AreAssignmentsReadOnly", typeof(bool), typeof(ScheduleChartView), new PropertyMetadata(false));
        // By default a row takes as many lines as its overlapping bars need.
        public static readonly DependencyProperty MaxLineCountPerRowProperty = DependencyProperty.Register("MaxLineCountPerRow", typeof(int), typeof(ScheduleChartView), new PropertyMetadata(int.MaxValue, OnRowLayoutChanged));

        static ScheduleChartView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ScheduleChartView), new FrameworkPropertyMetadata(typeof(ScheduleChartView)));
            // A row is as high as its lines, so the rows' own heights apply (see UseMultipleLinesPerRow); both they and
            // the base height lay the rows out again when changed.
            AreIndividualItemHeightsAppliedProperty.OverrideMetadata(typeof(ScheduleChartView), new PropertyMetadata(true, OnRowLayoutChanged));
            ItemHeightProperty.OverrideMetadata(typeof(ScheduleChartView), new PropertyMetadata(OnRowLayoutChanged));
        }

        /// <summary>
        /// Initializes a new instance of the ScheduleChartView class.
        /// </summary>
        public ScheduleChartView()
        {
            base.Items = ganttChartItems;
        }

        // The bars shown by the underlying gantt chart view: the gantt chart items of all rows.
        private readonly ObservableCollection<GanttChartItem> ganttChartItems = new ObservableCollection<GanttChartItem>();
        private IList scheduleChartItemsSource;
        private ScheduleChartItemCollection managedScheduleChartItems;
        private bool isWaitingToUpdateRows;

        /// <summary>
        /// Gets or sets the rows of the view; the gantt chart items of each row are shown as its bars.
        /// </summary>
        public new ObservableCollection<ScheduleChartItem> Items { get { return (ObservableCollection<ScheduleChartItem>)GetValue(ItemsProperty); } set { SetValue(ItemsProperty, value); } }
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = d as ScheduleChartView;
            if (view == null)
                return;
            view.UpdateScheduleChartItems(view.Items, new ScheduleChartItemCollection());
        }

        /// <summary>
        /// Gets the collection that manages the rows (their indexes, hierarchy, visibility and display rows).
        /// </summary>
        public new ScheduleChartItemCollection ManagedItems { get { return managedScheduleChartItems; } }

        /// <summary>
        /// Gets the underlying gantt chart view, which shows the bars.
        /// </summary>
        public IGanttChartView BaseGanttChartView { get { return this; } }

        /// <summary>
        /// Gets or sets a value indicating whether the bars can not be dragged to other rows.
        /// </summary>
        public bool AreAssignmentsReadOnly { get { return (bool)GetValue(AreAssignmentsReadOnlyProperty); } set { SetValue(AreAssignmentsReadOnlyProperty, value); } }

        /// <summary>
        /// Gets or sets a value indicating whether overlapping bars of a row are shown on separate lines, the row growing
        /// by one item height per line. The lines are placed by the rows' own heights, so this is
        /// AreIndividualItemHeightsApplied.
        /// </summary>
        public bool UseMultipleLinesPerRow { get { return AreIndividualItemHeightsApplied; } set { AreIndividualItemHeightsApplied = value; } }

        /// <summary>
        /// Gets or sets the maximum count of lines of a row.
        /// </summary>
        public int MaxLineCountPerRow { get { return (int)GetValue(MaxLineCountPerRowProperty); } set { SetValue(MaxLineCountPerRowProperty, value); } }

        private static void OnRowLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = d as ScheduleChartView;
            if (view == null)
                return;
            view.UpdateRowLayout();
        }

        /// <summary>
        /// Lays out the lines and heights of the rows again, then the chart's height and the bars' tops.
        /// </summary>
        internal virtual void UpdateRowLayout()
        {
            if (managedScheduleChartItems == null)
                return;
            foreach (var item in managedScheduleChartItems)
            {
                item.UpdateActualDisplayLineIndexes();
                item.UpdateItemHeight();
            }
            RefreshHeightInternal();
        }

        #region Rows

        /// <summary>
        /// Takes on a new list of rows (ScheduleChartItem objects) managed by the specified collection, in place of the
        /// previous ones, and follows its changes.
        /// </summary>
        internal void UpdateScheduleChartItems(IList items, ScheduleChartItemCollection collection)
        {
            if (scheduleChartItemsSource != null)
                ((INotifyCollectionChanged)scheduleChartItemsSource).CollectionChanged -= ScheduleChartItemsSource_CollectionChanged;
            if (managedScheduleChartItems != null)
            {
                managedScheduleChartItems.ItemPropertyChanged -= ManagedScheduleChartItems_ItemPropertyChanged;
                ClearScheduleChartItems();
            }
            scheduleChartItemsSource = items;
            managedScheduleChartItems = items != null ? collection : null;
            if (items != null)
            {
                AddScheduleChartItems(0, items);
                managedScheduleChartItems.ItemPropertyChanged += ManagedScheduleChartItems_ItemPropertyChanged;
                ((INotifyCollectionChanged)items).CollectionChanged += ScheduleChartItemsSource_CollectionChanged;
            }
            UpdateGanttChartItems();
            UpdateRowsLater();
        }

        private void ScheduleChartItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddScheduleChartItems(e.NewStartingIndex, e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Each removed row was at the starting index when it was removed.
                    foreach (ScheduleChartItem item in e.OldItems)
                    {
                        managedScheduleChartItems.RemoveAt(e.OldStartingIndex);
                        DetachScheduleChartItem(item);
                    }
                    break;
                default:
                    // Replace, Move and Reset: the whole list is taken on again.
                    ClearScheduleChartItems();
                    AddScheduleChartItems(0, scheduleChartItemsSource);
                    break;
            }
            UpdateGanttChartItems();
            UpdateRowsLater();
        }

        /// <summary>
        /// A row gets its view before it is managed, as its collection reads the view's hierarchy constraints.
        /// </summary>
        private void AddScheduleChartItems(int index, IList items)
        {
            foreach (ScheduleChartItem item in items)
            {
                AttachScheduleChartItem(item);
                managedScheduleChartItems.Insert(index++, item);
            }
        }

        private void ClearScheduleChartItems()
        {
            var items = managedScheduleChartItems.ToArray();
            managedScheduleChartItems.Clear();
            foreach (var item in items)
                DetachScheduleChartItem(item);
        }

        internal virtual void AttachScheduleChartItem(ScheduleChartItem item)
        {
            item.ScheduleChartView = this;
            item.GanttChartItemsChanged += ScheduleChartItem_GanttChartItemsChanged;
            // The lines are limited by MaxLineCountPerRow and the height follows ItemHeight only once the row has a view.
            item.UpdateActualDisplayLineIndexes();
            item.UpdateItemHeight();
        }

        internal virtual void DetachScheduleChartItem(ScheduleChartItem item)
        {
            item.GanttChartItemsChanged -= ScheduleChartItem_GanttChartItemsChanged;
            item.ScheduleChartView = null;
        }

        private void ScheduleChartItem_GanttChartItemsChanged(object sender, EventArgs e)
        {
            UpdateGanttChartItems();
        }

        /// <summary>
        /// Brings the bars of the underlying gantt chart view in step with the gantt chart items of the rows: a bar that
        /// left every row is removed, a new one is added, and each bar shown is marked with this view. A bar moved from
        /// one row to another is removed and added again.
        /// </summary>
        private void UpdateGanttChartItems()
        {
            var items = managedScheduleChartItems == null ? new List<GanttChartItem>() : managedScheduleChartItems.Where(i => i.GanttChartItems != null).SelectMany(i => i.GanttChartItems).Distinct().ToList();
            var itemSet = new HashSet<GanttChartItem>(items);
            foreach (var item in ganttChartItems.Where(i => !itemSet.Contains(i)).ToArray())
            {
                ganttChartItems.Remove(item);
                item.ScheduleChartView = null;
            }
            var shownItems = new HashSet<GanttChartItem>(ganttChartItems);
            foreach (var item in items.Where(i => !shownItems.Contains(i)))
            {
                item.ScheduleChartView = this;
                ganttChartItems.Add(item);
            }
        }

        private void ManagedScheduleChartItems_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible" || e.PropertyName == "ActualDisplayRowIndex")
                UpdateRowsLater();
        }

        /// <summary>
        /// The row count, the chart's height, the bars' tops and the realized bars follow the visible rows, rows without
        /// bars included; a burst of row changes is applied once.
        /// </summary>
        private void UpdateRowsLater()
        {
            if (isWaitingToUpdateRows)
                return;
            isWaitingToUpdateRows = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                isWaitingToUpdateRows = false;
                UpdateActualDisplayRowCount();
                RefreshHeightInternal();
            }));
        }

        #endregion

        #region Row queries

        /// <summary>
        /// Gets the visible row that is displayed at the specified vertical position in the chart, or null.
        /// </summary>
        public ScheduleChartItem GetItemAt(double position)
        {
            var index = GetItemIndexAt(position);
            return index >= 0 ? managedScheduleChartItems[index] : null;
        }

        /// <summary>
        /// Gets the index in ManagedItems of the visible row that is displayed at the specified vertical position in the
        /// chart, or -1. The display rows are as high as the bars are laid out (see GetDisplayRowHeights).
        /// </summary>
        public int GetItemIndexAt(double position)
        {
            if (managedScheduleChartItems == null || position < 0)
                return -1;
            var rowHeights = GetDisplayRowHeights();
            var top = 0.0;
            for (var rowIndex = 0; rowIndex < rowHeights.Length; rowIndex++)
            {
                top += rowHeights[rowIndex];
                if (position < top)
                {
                    var item = managedScheduleChartItems.FirstOrDefault(i => i.IsVisible && i.ActualDisplayRowIndex == rowIndex);
                    return item != null ? managedScheduleChartItems.IndexOf(item) : -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// The hierarchy queries return null while no rows are managed.
        /// </summary>
        public ScheduleChartItem GetParent(ScheduleChartItem item) { return managedScheduleChartItems != null ? managedScheduleChartItems.GetParent(item) : null; }

        public IEnumerable<ScheduleChartItem> GetAllParents(ScheduleChartItem item) { return managedScheduleChartItems != null ? managedScheduleChartItems.GetAllParents(item) : null; }

        public IEnumerable<ScheduleChartItem> GetChildren(ScheduleChartItem item) { return managedScheduleChartItems != null ? managedScheduleChartItems.GetChildren(item) : null; }

        public IEnumerable<ScheduleChartItem> GetAllChildren(ScheduleChartItem item) { return managedScheduleChartItems != null ? managedScheduleChartItems.GetAllChildren(item) : null; }

        #endregion
    }
}
