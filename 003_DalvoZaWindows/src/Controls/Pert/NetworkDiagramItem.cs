using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Represents a network diagram task with its early and late dates, effort and slack; its dependencies are the links in its
    /// <see cref="Predecessors"/> collection.
    /// </summary>
    public class NetworkDiagramItem : DependencyObject, INetworkDiagramItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Initializes a new instance with an empty predecessor collection.
        /// </summary>
        public NetworkDiagramItem()
        {
            Predecessors = new NetworkPredecessorItemCollection();
        }

        /// <summary>Identifies the Content dependency property.</summary>
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(NetworkDiagramItem), new PropertyMetadata(null, OnItemPropertyChanged));
        /// <summary>Gets or sets the content of the task.</summary>
        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }

        /// <summary>Identifies the DisplayedText dependency property.</summary>
        public static readonly DependencyProperty DisplayedTextProperty = DependencyProperty.Register("DisplayedText", typeof(string), typeof(NetworkDiagramItem), new PropertyMetadata(null, OnItemPropertyChanged));
        /// <summary>Gets or sets the text displayed for the task.</summary>
        public string DisplayedText { get { return (string)GetValue(DisplayedTextProperty); } set { SetValue(DisplayedTextProperty, value); } }

        /// <summary>Identifies the EarlyStart dependency property.</summary>
        public static readonly DependencyProperty EarlyStartProperty = DependencyProperty.Register("EarlyStart", typeof(DateTime), typeof(NetworkDiagramItem), new PropertyMetadata(default(DateTime), OnItemPropertyChanged));
        /// <summary>Gets or sets the earliest start of the task.</summary>
        public DateTime EarlyStart { get { return (DateTime)GetValue(EarlyStartProperty); } set { SetValue(EarlyStartProperty, value); } }

        /// <summary>Identifies the EarlyFinish dependency property.</summary>
        public static readonly DependencyProperty EarlyFinishProperty = DependencyProperty.Register("EarlyFinish", typeof(DateTime), typeof(NetworkDiagramItem), new PropertyMetadata(default(DateTime), OnItemPropertyChanged));
        /// <summary>Gets or sets the earliest finish of the task.</summary>
        public DateTime EarlyFinish { get { return (DateTime)GetValue(EarlyFinishProperty); } set { SetValue(EarlyFinishProperty, value); } }

        /// <summary>Identifies the LateStart dependency property.</summary>
        public static readonly DependencyProperty LateStartProperty = DependencyProperty.Register("LateStart", typeof(DateTime), typeof(NetworkDiagramItem), new PropertyMetadata(default(DateTime), OnItemPropertyChanged));
        /// <summary>Gets or sets the latest start of the task.</summary>
        public DateTime LateStart { get { return (DateTime)GetValue(LateStartProperty); } set { SetValue(LateStartProperty, value); } }

        /// <summary>Identifies the LateFinish dependency property.</summary>
        public static readonly DependencyProperty LateFinishProperty = DependencyProperty.Register("LateFinish", typeof(DateTime), typeof(NetworkDiagramItem), new PropertyMetadata(default(DateTime), OnItemPropertyChanged));
        /// <summary>Gets or sets the latest finish of the task.</summary>
        public DateTime LateFinish { get { return (DateTime)GetValue(LateFinishProperty); } set { SetValue(LateFinishProperty, value); } }

        /// <summary>Identifies the Effort dependency property.</summary>
        public static readonly DependencyProperty EffortProperty = DependencyProperty.Register("Effort", typeof(TimeSpan), typeof(NetworkDiagramItem), new PropertyMetadata(TimeSpan.Zero, OnItemPropertyChanged));
        /// <summary>Gets or sets the effort of the task.</summary>
        public TimeSpan Effort { get { return (TimeSpan)GetValue(EffortProperty); } set { SetValue(EffortProperty, value); } }

        /// <summary>Identifies the IsMilestone dependency property.</summary>
        public static readonly DependencyProperty IsMilestoneProperty = DependencyProperty.Register("IsMilestone", typeof(bool), typeof(NetworkDiagramItem), new PropertyMetadata(false, OnItemPropertyChanged));
        /// <summary>Gets or sets a value indicating whether the task is a milestone.</summary>
        public bool IsMilestone { get { return (bool)GetValue(IsMilestoneProperty); } set { SetValue(IsMilestoneProperty, value); } }

        /// <summary>Identifies the Slack dependency property.</summary>
        public static readonly DependencyProperty SlackProperty = DependencyProperty.Register("Slack", typeof(TimeSpan), typeof(NetworkDiagramItem), new PropertyMetadata(TimeSpan.Zero, OnItemPropertyChanged));
        /// <summary>Gets or sets the slack of the task.</summary>
        public TimeSpan Slack { get { return (TimeSpan)GetValue(SlackProperty); } set { SetValue(SlackProperty, value); } }

        /// <summary>Identifies the AssignmentsContent dependency property.</summary>
        public static readonly DependencyProperty AssignmentsContentProperty = DependencyProperty.Register("AssignmentsContent", typeof(object), typeof(NetworkDiagramItem), new PropertyMetadata(null, OnItemPropertyChanged));
        /// <summary>Gets or sets the content describing the resources assigned to the task.</summary>
        public object AssignmentsContent { get { return GetValue(AssignmentsContentProperty); } set { SetValue(AssignmentsContentProperty, value); } }

        /// <summary>Identifies the DisplayedRowIndex dependency property.</summary>
        public static readonly DependencyProperty DisplayedRowIndexProperty = DependencyProperty.Register("DisplayedRowIndex", typeof(double), typeof(NetworkDiagramItem), new PropertyMetadata(double.NaN, OnDisplayedRowIndexChanged));
        /// <summary>Gets or sets the row where the item is displayed; NaN lets the owning collection place it.</summary>
        public double DisplayedRowIndex { get { return (double)GetValue(DisplayedRowIndexProperty); } set { SetValue(DisplayedRowIndexProperty, value); } }
        private static void OnDisplayedRowIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (NetworkDiagramItem)d;
            // The owning collection places only the items without a displayed row, so a set row is
            // the actual one.
            if (!double.IsNaN(item.DisplayedRowIndex))
                item.ActualRowIndex = item.DisplayedRowIndex;
            item.OnPropertyChanged("DisplayedRowIndex");
        }

        /// <summary>Identifies the DisplayedColumnIndex dependency property.</summary>
        public static readonly DependencyProperty DisplayedColumnIndexProperty = DependencyProperty.Register("DisplayedColumnIndex", typeof(double), typeof(NetworkDiagramItem), new PropertyMetadata(double.NaN, OnDisplayedColumnIndexChanged));
        /// <summary>Gets or sets the column where the item is displayed; NaN lets the owning collection place it.</summary>
        public double DisplayedColumnIndex { get { return (double)GetValue(DisplayedColumnIndexProperty); } set { SetValue(DisplayedColumnIndexProperty, value); } }
        private static void OnDisplayedColumnIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (NetworkDiagramItem)d;
            if (!double.IsNaN(item.DisplayedColumnIndex))
                item.ActualColumnIndex = item.DisplayedColumnIndex;
            item.OnPropertyChanged("DisplayedColumnIndex");
        }

        /// <summary>Identifies the ActualRowIndex dependency property.</summary>
        public static readonly DependencyProperty ActualRowIndexProperty = DependencyProperty.Register("ActualRowIndex", typeof(double), typeof(NetworkDiagramItem), new PropertyMetadata(0.0, OnActualIndexChanged));
        /// <summary>Gets or sets the row where the item is laid out.</summary>
        public double ActualRowIndex { get { return (double)GetValue(ActualRowIndexProperty); } set { SetValue(ActualRowIndexProperty, value); } }

        /// <summary>Identifies the ActualColumnIndex dependency property.</summary>
        public static readonly DependencyProperty ActualColumnIndexProperty = DependencyProperty.Register("ActualColumnIndex", typeof(double), typeof(NetworkDiagramItem), new PropertyMetadata(0.0, OnActualIndexChanged));
        /// <summary>Gets or sets the column where the item is laid out.</summary>
        public double ActualColumnIndex { get { return (double)GetValue(ActualColumnIndexProperty); } set { SetValue(ActualColumnIndexProperty, value); } }
        private static void OnActualIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (NetworkDiagramItem)d;
            item.OnPropertyChanged(e.Property.Name);
            item.UpdateComputedItemPosition();
        }

        /// <summary>Gets or sets the source object of the item (set by <see cref="NetworkTaskItemsConverter"/>).</summary>
        public object Tag { get; set; }

        /// <summary>Identifies the Predecessors dependency property.</summary>
        public static readonly DependencyProperty PredecessorsProperty = DependencyProperty.Register("Predecessors", typeof(ObservableCollection<NetworkPredecessorItem>), typeof(NetworkDiagramItem), new PropertyMetadata(null, OnPredecessorsChanged));
        /// <summary>Gets or sets the links from the predecessor tasks.</summary>
        public ObservableCollection<NetworkPredecessorItem> Predecessors { get { return (ObservableCollection<NetworkPredecessorItem>)GetValue(PredecessorsProperty); } set { SetValue(PredecessorsProperty, value); } }
        IEnumerable<INetworkPredecessorItem> INetworkDiagramItem.Predecessors { get { return Predecessors; } }
        private static void OnPredecessorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (NetworkDiagramItem)d;
            var oldPredecessors = e.OldValue as ObservableCollection<NetworkPredecessorItem>;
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
                foreach (NetworkPredecessorItem predecessorItem in e.OldItems)
                    predecessorItem.PropertyChanged -= PredecessorItem_PropertyChanged;
            if (e.NewItems != null)
                foreach (NetworkPredecessorItem predecessorItem in e.NewItems)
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
            if (e.PropertyName == "Item" && Predecessors != null && Predecessors.Contains((NetworkPredecessorItem)sender))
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

        /// <summary>Gets the network diagram view that shows this item (set by the view).</summary>
        public INetworkDiagramView NetworkDiagramView
        {
            get { return networkDiagramView; }
            internal set
            {
                networkDiagramView = value;
                OnPropertyChanged("NetworkDiagramView");
                UpdateComputedItemPosition();
            }
        }
        private INetworkDiagramView networkDiagramView;

        /// <summary>
        /// Gets the left of the item in the diagram: each column takes the item width and the minimum dependency line length.
        /// </summary>
        public double ComputedItemLeft { get { return NetworkDiagramView == null ? 0 : ActualColumnIndex * (NetworkDiagramView.ItemWidth + NetworkDiagramView.MinDependencyLineLength); } }

        /// <summary>
        /// Gets the top of the item in the diagram: each row takes the item height and the minimum dependency line length scaled by the aspect ratio.
        /// </summary>
        public double ComputedItemTop { get { return NetworkDiagramView == null ? 0 : ActualRowIndex * (NetworkDiagramView.ItemHeight + NetworkDiagramView.MinDependencyLineLength / NetworkDiagramView.AspectRatio); } }

        /// <summary>
        /// Notifies the computed position and redraws the lines that end or start at this item; the view calls it when its sizes change.
        /// </summary>
        internal void UpdateComputedItemPosition()
        {
            OnPropertyChanged("ComputedItemLeft");
            OnPropertyChanged("ComputedItemTop");
            UpdateDependencyLines();
            if (NetworkDiagramView != null && NetworkDiagramView.ManagedItems != null)
                foreach (var successorItem in NetworkDiagramView.ManagedItems.GetSuccessors(this))
                    successorItem.UpdateDependencyLines();
        }

        /// <summary>
        /// Recomputes the lines of the links to this item, from the right middle of the predecessor to the left middle of this item.
        /// Without a view, or for a link with no predecessor item, nothing is computed.
        /// </summary>
        public void UpdateDependencyLines()
        {
            if (NetworkDiagramView == null || Predecessors == null)
                return;
            foreach (var predecessorItem in Predecessors)
            {
                if (predecessorItem.Item == null)
                    continue;
                predecessorItem.ComputedDependencyLineStart = new Point(predecessorItem.Item.ComputedItemLeft + NetworkDiagramView.ItemWidth, predecessorItem.Item.ComputedItemTop + NetworkDiagramView.ItemHeight / 2);
                predecessorItem.ComputedDependencyLineFinish = new Point(ComputedItemLeft, ComputedItemTop + NetworkDiagramView.ItemHeight / 2);
            }
        }

        private static void OnItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NetworkDiagramItem)d).OnPropertyChanged(e.Property.Name);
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
