using System.ComponentModel;
using System.Windows;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Represents a network diagram dependency: the link from its predecessor task (<see cref="Item"/>) to the item whose
    /// <see cref="NetworkDiagramItem.Predecessors"/> collection holds it.
    /// </summary>
    public class NetworkPredecessorItem : DependencyObject, INetworkPredecessorItem, INotifyPropertyChanged
    {
        /// <summary>Identifies the Item dependency property.</summary>
        public static readonly DependencyProperty ItemProperty = DependencyProperty.Register("Item", typeof(NetworkDiagramItem), typeof(NetworkPredecessorItem), new PropertyMetadata(null, OnItemChanged));
        /// <summary>Gets or sets the predecessor task.</summary>
        public NetworkDiagramItem Item { get { return (NetworkDiagramItem)GetValue(ItemProperty); } set { SetValue(ItemProperty, value); } }
        INetworkDiagramItem INetworkPredecessorItem.Item { get { return Item; } }
        private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NetworkPredecessorItem)d).OnPropertyChanged("Item");
        }

        /// <summary>Gets or sets the source object of the link (set by <see cref="NetworkTaskItemsConverter"/>).</summary>
        public object Tag { get; set; }

        /// <summary>Gets where the dependency line starts in the diagram (set by <see cref="NetworkDiagramItem.UpdateDependencyLines"/>).</summary>
        public Point ComputedDependencyLineStart
        {
            get { return computedDependencyLineStart; }
            internal set { computedDependencyLineStart = value; OnPropertyChanged("ComputedDependencyLineStart"); }
        }
        private Point computedDependencyLineStart;

        /// <summary>Gets where the dependency line ends in the diagram (set by <see cref="NetworkDiagramItem.UpdateDependencyLines"/>).</summary>
        public Point ComputedDependencyLineFinish
        {
            get { return computedDependencyLineFinish; }
            internal set { computedDependencyLineFinish = value; OnPropertyChanged("ComputedDependencyLineFinish"); }
        }
        private Point computedDependencyLineFinish;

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
