using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents the predecessor collection of an item. Each link added gets the item as its
    /// dependent item, and each change is passed on to the item.
    /// </summary>
    public class PredecessorItemCollection : ObservableCollection<PredecessorItem>
    {
        private GanttChartItem dependentItem;
        /// <summary>
        /// The item whose Predecessors is this collection; links added before it is set are attached
        /// when it is.
        /// </summary>
        internal GanttChartItem DependentItem
        {
            get { return dependentItem; }
            set
            {
                foreach (var predecessorItem in this)
                    Detach(predecessorItem);
                dependentItem = value;
                foreach (var predecessorItem in this)
                    Attach(predecessorItem);
            }
        }

        protected override void InsertItem(int index, PredecessorItem item)
        {
            Attach(item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, PredecessorItem item)
        {
            Detach(this[index]);
            Attach(item);
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            Detach(item);
        }

        protected override void ClearItems()
        {
            // A Reset carries no old items, so the links are detached here.
            foreach (var predecessorItem in this)
                Detach(predecessorItem);
            base.ClearItems();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            if (dependentItem != null)
                dependentItem.OnPredecessorsChanged();
        }

        private void Attach(PredecessorItem predecessorItem)
        {
            predecessorItem.DependentItem = dependentItem;
            if (dependentItem != null && predecessorItem.Item != null)
                predecessorItem.Item.SuccessorPredecessorItems.Add(predecessorItem);
        }

        private void Detach(PredecessorItem predecessorItem)
        {
            if (predecessorItem.DependentItem != null && predecessorItem.Item != null)
                predecessorItem.Item.SuccessorPredecessorItems.Remove(predecessorItem);
            predecessorItem.DependentItem = null;
        }
    }
}
