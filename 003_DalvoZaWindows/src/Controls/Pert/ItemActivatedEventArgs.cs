using System;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Provides the PERT chart item that was activated, usually by double click.
    /// </summary>
    public class ItemActivatedEventArgs : EventArgs
    {
        /// <summary>Initializes a new instance for the activated item.</summary>
        public ItemActivatedEventArgs(PertChartItem item)
        {
            Item = item;
        }

        /// <summary>Gets the activated item.</summary>
        public PertChartItem Item { get; private set; }
    }

    /// <summary>
    /// Provides the PERT chart activity (predecessor link) that was activated, usually by double click.
    /// </summary>
    public class PredecessorItemActivatedEventArgs : EventArgs
    {
        /// <summary>Initializes a new instance for the activated link.</summary>
        public PredecessorItemActivatedEventArgs(PredecessorItem predecessorItem)
        {
            PredecessorItem = predecessorItem;
        }

        /// <summary>Gets the activated link.</summary>
        public PredecessorItem PredecessorItem { get; private set; }
    }

    /// <summary>
    /// Provides the network diagram item that was activated, usually by double click.
    /// </summary>
    public class NetworkItemActivatedEventArgs : EventArgs
    {
        /// <summary>Initializes a new instance for the activated item.</summary>
        public NetworkItemActivatedEventArgs(NetworkDiagramItem item)
        {
            Item = item;
        }

        /// <summary>Gets the activated item.</summary>
        public NetworkDiagramItem Item { get; private set; }
    }

    /// <summary>
    /// Provides the network diagram dependency (predecessor link) that was activated, usually by double click.
    /// </summary>
    public class NetworkPredecessorItemActivatedEventArgs : EventArgs
    {
        /// <summary>Initializes a new instance for the activated link.</summary>
        public NetworkPredecessorItemActivatedEventArgs(NetworkPredecessorItem predecessorItem)
        {
            PredecessorItem = predecessorItem;
        }

        /// <summary>Gets the activated link.</summary>
        public NetworkPredecessorItem PredecessorItem { get; private set; }
    }
}
