using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Represents a PERT chart task event (milestone); the activities leading to it are the links in its <see cref="Predecessors"/> collection.
    /// </summary>
    public class PertChartItem : DependencyObject, IPertChartItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Initializes a new instance with an empty predecessor collection.
        /// </summary>
        public PertChartItem()
        {
            Predecessors = new PredecessorItemCollection();
        }

        /// <summary>Identifies the Content dependency property.</summary>
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(PertChartItem), new PropertyMetadata(null, OnItemPropertyChanged));
        /// <summary>Gets or sets the content of the task event.</summary>
        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }

        /// <summary>Identifies the DisplayedText dependency property.</summary>
        public static readonly DependencyProperty DisplayedTextProperty = DependencyProperty.Register("DisplayedText", typeof(string), typeof(PertChartItem), new PropertyMetadata(null, OnItemPropertyChanged));
        /// <summary>Gets or sets the text displayed for the task event.</summary>
        public string DisplayedText { get { return (string)GetValue(DisplayedTextProperty); } set { SetValue(DisplayedTextProperty, value); } }

        /// <summary>Identifies the DisplayedRowIndex dependency property.</summary>
        public static readonly DependencyProperty DisplayedRowIndexProperty = DependencyProperty.Register("DisplayedRowIndex", typeof(double), typeof(PertChartItem), new PropertyMetadata(double.NaN, OnDisplayedRowIndexChanged));
        /// <summary>Gets or sets the row where the item is displayed; NaN lets the owning collection place it.</summary>
        public double DisplayedRowIndex { get { return (double)GetValue(DisplayedRowIndexProperty); } set { SetValue(DisplayedRowIndexProperty, value); } }
        private static void OnDisplayedRowIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (PertChartItem)d;
            // The owning collection places only the items without a displayed row, so a set row is
            // the actual one.
            if (!double.IsNaN(item.DisplayedRowIndex))
                item.ActualRowIndex = item.DisplayedRowIndex;
            item.OnPropertyChanged("DisplayedRowIndex");
        }

        /// <summary>Identifies the DisplayedColumnIndex dependency property.</summary>
        public static readonly DependencyProperty DisplayedColumnIndexProperty = DependencyProperty.Register("DisplayedColumnIndex", typeof(double), typeof(PertChartItem), new PropertyMetadata(double.NaN, OnDisplayedColumnIndexChanged));
        /// <summary>Gets or sets the column where the item is displayed; NaN lets the owning collection place it.</summary>
        public double DisplayedColumnIndex { get { return (double)GetValue(DisplayedColumnIndexProperty); } set { SetValue(DisplayedColumnIndexProperty, value); } }
        private static void OnDisplayedColumnIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (PertChartItem)d;
            if (!double.IsNaN(item.DisplayedColumnIndex))
                item.ActualColumnIndex = item.DisplayedColumnIndex;
            item.OnPropertyChanged("DisplayedColumnIndex");
        }

        /// <summary>Identifies the ActualRowIndex dependency property.</summary>
        public static readonly DependencyProperty ActualRowIndexProperty = DependencyProperty.Register("ActualRowIndex", typeof(double), typeof(PertChartItem), new PropertyMetadata(0.0, OnActualIndexChanged));
        /// <summary>Gets or sets the row where the item is laid out.</summary>
        public double ActualRowIndex { get { return (double)GetValue(ActualRowIndexProperty); } set { SetValue(ActualRowIndexProperty, value); } }

        /// <summary>Identifies the ActualColumnIndex dependency property.</summary>
        public static readonly DependencyProperty ActualColumnIndexProperty = DependencyProperty.Register("ActualColumnIndex", typeof(double), typeof(PertChartItem), new PropertyMetadata(0.0, OnActualIndexChanged));
        /// <summary>Gets or sets the column where the item is laid out.</summary>
        public double ActualColumnIndex { get { return (double)GetValue(ActualColumnIndexProperty); } set { SetValue(ActualColumnIndexProperty, value); } }
        private static void OnActualIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (PertChartItem)d;
            item.OnPropertyChanged(e.Property.Name);
            item.UpdateComputedItemPosition();
        }

        /// <summary>Gets or sets the source object of the item (set by <see cref="TaskEventItemsConverter"/>).</summary>
        public object Tag { get; set; }

        /// <summary>Identifies the Predecessors dependency property.</summary>
        public static readonly DependencyProperty PredecessorsProperty = DependencyProperty.Register("Predecessors", typeof(PredecessorItemCollection), typeof(PertChartItem), new PropertyMetadata(null, OnPredecessorsChanged));
        /// <summary>Gets or sets the links from the predecessor task events; each link carries the activity ending at this item.</summary>
        public PredecessorItemCollection Predecessors { get { return (PredecessorItemCollection)GetValue(PredecessorsProperty); } set { SetValue(PredecessorsProperty, value); } }
        IEnumerable<IPredecessorItem> IPertChartItem.Predecessors { get { return Predecessors; } }
        private static void OnPredecessorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (PertChartItem)d;
            var oldPredecessors = e.OldValue as PredecessorItemCollection;
            if (oldPredecessors != null)
            {
                oldPredecessors.CollectionChanged -= item.Predecessors_CollectionChanged;
                foreach (var predecessorItem in oldPredecessors)
                    predecessorItem.PropertyChanged -= item.PredecessorItem_PropertyChanged;
            }
            if (item.Predecessors != null)
            {
                item.Predecessors.CollectionChanged += item.Predecessors_CollectionChanged;
                foreach (var predecessorItem in item.Predecessors)
                    predecessorItem.PropertyChanged += item.PredecessorItem_PropertyChanged;
            }
            item.OnPropertyChanged("Predecessors");
            item.OnDependenciesChanged();
        }

        private void Predecessors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (PredecessorItem predecessorItem in e.OldItems)
                    predecessorItem.PropertyChanged -= PredecessorItem_PropertyChanged;
            if (e.NewItems != null)
                foreach (PredecessorItem predecessorItem in e.NewItems)
                {
                    predecessorItem.PropertyChanged -= PredecessorItem_PropertyChanged;
                    predecessorItem.PropertyChanged += PredecessorItem_PropertyChanged;
                }
            OnDependenciesChanged();
        }

        private void PredecessorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A cleared collection reports no old items, so links dropped that way may still call
            // here.
            if (e.PropertyName == "Item" && Predecessors != null && Predecessors.Contains((PredecessorItem)sender))
                OnDependenciesChanged();
        }

        private void OnDependenciesChanged()
        {
            UpdateDependencyLines();
            if (DependenciesChanged != null)
                DependenciesChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when <see cref="Predecessors"/> is replaced, when links are added to or removed from it, or when a link's item changes.
        /// </summary>
        public event EventHandler DependenciesChanged;

        /// <summary>Gets the PERT chart view that shows this item (set by the view).</summary>
        public IPertChartView PertChartView
        {
            get { return pertChartView; }
            internal set
            {
                pertChartView = value;
                OnPropertyChanged("PertChartView");
                UpdateComputedItemPosition();
            }
        }
        private IPertChartView pertChartView;

        /// <summary>
        /// Gets the left of the item in the chart: each column takes the item width and the width of the activity text block beside it.
        /// </summary>
        public double ComputedItemLeft { get { return PertChartView == null ? 0 : ActualColumnIndex * (PertChartView.ItemWidth + PertChartView.DependencyTextBlockWidth); } }

        /// <summary>
        /// Gets the top of the item in the chart: each row takes the item height and the activity text block width scaled by the aspect ratio.
        /// </summary>
        public double ComputedItemTop { get { return PertChartView == null ? 0 : ActualRowIndex * (PertChartView.ItemHeight + PertChartView.DependencyTextBlockWidth / PertChartView.AspectRatio); } }

        /// <summary>
        /// Notifies the computed position and redraws the lines that end or start at this item; the view calls it when its sizes change.
        /// </summary>
        internal void UpdateComputedItemPosition()
        {
            OnPropertyChanged("ComputedItemLeft");
            OnPropertyChanged("ComputedItemTop");
            UpdateDependencyLines();
            if (PertChartView != null && PertChartView.ManagedItems != null)
                foreach (var successorItem in PertChartView.ManagedItems.GetSuccessors(this))
                    successorItem.UpdateDependencyLines();
        }

        /// <summary>
        /// Recomputes the lines of the links to this item, from the right middle of the predecessor to the left middle of this item.
        /// Without a view, or for a link with no predecessor item, nothing is computed.
        /// </summary>
        public void UpdateDependencyLines()
        {
            if (PertChartView == null || Predecessors == null)
                return;
            foreach (var predecessorItem in Predecessors)
            {
                if (predecessorItem.Item == null)
                    continue;
                predecessorItem.ComputedDependencyLineStart = new Point(predecessorItem.Item.ComputedItemLeft + PertChartView.ItemWidth, predecessorItem.Item.ComputedItemTop + PertChartView.ItemHeight / 2);
                predecessorItem.ComputedDependencyLineFinish = new Point(ComputedItemLeft, ComputedItemTop + PertChartView.ItemHeight / 2);
            }
        }

        private static void OnItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PertChartItem)d).OnPropertyChanged(e.Property.Name);
        }

        /// <summary>Raises the <see cref="PropertyChanged"/> event.</summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Occurs when a property value changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
