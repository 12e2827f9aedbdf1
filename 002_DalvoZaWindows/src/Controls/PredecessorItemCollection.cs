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
            // Recorded after the constraints that the new link applies, so Undo removes the link
            // before it moves the pushed successor back.
            var view = GetUndoChartView();
            if (view != null)
                view.PushUndoOperation(new GanttChartView.ItemInsertion { Collection = this, Index = index, Item = item });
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
            var view = GetUndoChartView();
            if (view != null)
                view.PushUndoOperation(new GanttChartView.ItemRemoval { Collection = this, Index = index, Item = item });
        }

        /// <summary>
        /// The chart that records link changes for undo: that of the dependent item, when its undo is enabled.
        /// </summary>
        private GanttChartView GetUndoChartView()
        {
            var view = dependentItem != null ? dependentItem.GetChartView() : null;
            return view != null && view.IsUndoEnabled ? view : null;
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
