/*
 * Keeps a typed collection of AllocationItem bars and mirrors it into the inherited
 * GanttChartItems list, so the base chart item shows what this row owns. Replacing the collection
 * through the dependency property detaches the old one and clears the base list. It then points
 * each new item's LoadChartItem back at this row and refills the base list. Later additions,
 * removals and other changes on the adopted collection are copied across by its CollectionChanged
 * handler, and listeners hear of changes through PropertyChanged and the GanttChartItemsChanged
 * event.
 */
namespace DalvoZa.Windows.Controls
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;

    public class LoadChartItem : ScheduleChartItem, ILoadChartItem
    {
        /// <summary>Identifies the GanttChartItems dependency property.</summary>
        public static new readonly DependencyProperty GanttChartItemsProperty = DependencyProperty.Register("GanttChartItems", typeof(ObservableCollection<AllocationItem>), typeof(LoadChartItem), new PropertyMetadata(null, OnGanttChartItemsChanged));

        /// <summary>Gets the load chart view that hosts this item.</summary>
        public ILoadChartView LoadChartView { get; internal set; }

        /// <summary>Initializes a new instance of the LoadChartItem class.</summary>
        public LoadChartItem()
        {
            // Assigning a non-null collection fires OnGanttChartItemsChanged, so a new row starts
            // already subscribed and mirrored.
            this.GanttChartItems = new ObservableCollection<AllocationItem>();
        }

        /// <summary>
        /// Hides the base property; the base list is only the mirror filled from this collection.
        /// </summary>
        public new ObservableCollection<AllocationItem> GanttChartItems
        {
            get { return (ObservableCollection<AllocationItem>)GetValue(GanttChartItemsProperty); }
            set { SetValue(GanttChartItemsProperty, value); }
        }

        IEnumerable<IAllocationItem> ILoadChartItem.GanttChartItems
        {
            // Select is deferred, so each enumeration reads the live collection rather than a
            // snapshot taken here.
            get { return this.GanttChartItems == null ? null : this.GanttChartItems.Select(i => (IAllocationItem)i); }
        }

        private static void OnGanttChartItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as LoadChartItem;
            if (item == null)
            {
                return;
            }
            item.OnPropertyChanged("GanttChartItems");
            item.OnGanttChartItemsChanged();
        }

        protected new virtual void OnGanttChartItemsChanged()
        {
            // Detach from the previous collection first, or its later changes would still be
            // mirrored after it is replaced, and remove its bars from the base list.
            if (this.managedGanttChartItems != null)
            {
                this.managedGanttChartItems.CollectionChanged -= ManagedGanttChartItems_CollectionChanged;
                ClearManagedGanttChartItems();
            }
            this.managedGanttChartItems = this.GanttChartItems; // Adopt and use new collection.
            if (this.managedGanttChartItems != null)
            {
                SetManagedGanttChartItems(this.managedGanttChartItems);
                AddManagedGanttChartItems(0, this.managedGanttChartItems);
                this.managedGanttChartItems.CollectionChanged += ManagedGanttChartItems_CollectionChanged;
            }
            if (this.GanttChartItemsChanged != null)
            {
                this.GanttChartItemsChanged(this, EventArgs.Empty);
            }
        }

        public new event EventHandler GanttChartItemsChanged;

        private void ManagedGanttChartItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged("GanttChartItems");
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Back-references are set before insertion, and NewStartingIndex matches the
                    // base list position as long as the two lists stay in step.
                    SetManagedGanttChartItems(e.NewItems);
                    AddManagedGanttChartItems(e.NewStartingIndex, e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveManagedGanttChartItems(e.OldItems);
                    break;
                // Replace, Move and Reset are rebuilt in full; Reset carries no OldItems, so
                // clearing and refilling from the whole source is how the mirror resynchronises.
                default:
                    ClearManagedGanttChartItems();
                    SetManagedGanttChartItems(this.managedGanttChartItems);
                    AddManagedGanttChartItems(0, this.managedGanttChartItems);
                    break;
            }
        }

        private void SetManagedGanttChartItems(IList ganttChartItems)
        {
            // An element that is not an AllocationItem makes the foreach cast throw
            // InvalidCastException.
            foreach (AllocationItem item in ganttChartItems)
            {
                item.LoadChartItem = this;
            }
        }

        /// <summary>
        /// Inserts at consecutive positions, so index 2 with items [a, b] puts a at 2 and b at 3,
        /// keeping the source order.
        /// </summary>
        private void AddManagedGanttChartItems(int index, IList items)
        {
            foreach (AllocationItem item in items)
            {
                base.GanttChartItems.Insert(index++, item);
            }
        }

        private void RemoveManagedGanttChartItems(IList items)
        {
            foreach (AllocationItem item in items)
            {
                base.GanttChartItems.Remove(item);
            }
        }

        private void ClearManagedGanttChartItems()
        {
            base.GanttChartItems.Clear();
        }

        object IScheduleChartItem.Content { get { return this.Content; } }
        int IScheduleChartItem.Indentation { get { return this.Indentation; } }

        /// <summary>
        /// The collection currently subscribed to, kept so its handler can be removed when
        /// GanttChartItems is replaced.
        /// </summary>
        private ObservableCollection<AllocationItem> managedGanttChartItems;
    }
}
