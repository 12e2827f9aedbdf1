using System.Collections.ObjectModel;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Represents the collection of links to the predecessors of a <see cref="NetworkDiagramItem"/>.
    /// </summary>
    public class NetworkPredecessorItemCollection : ObservableCollection<NetworkPredecessorItem>
    {
    }
}
