using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Implements a custom collection of <see cref="PertChartItem"/> items providing extended event notifications and connecting
    /// child chart items as indicated by predecessor relationship items.
    /// </summary>
    public class PertChartItemCollection : ObservableCollection<PertChartItem> 
    {
        /// <inheritdoc />
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Base notification runs first, so the item has already been added to the collection
            // before its successors and position are tracked.
            base.OnCollectionChanged(e);
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddManagedItems(e.NewStartingIndex, e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveManagedItems(e.OldStartingIndex, e.OldItems);
                    break;
                case NotifyCollectionChangedAction.Move:
                default:
                    // Move, Reset and Replace rebuild all tracking from the current contents rather
                    // than applying the change item by item.
                    ClearManagedItems();
                    AddManagedItems(0, this);
                    break;
            }
        }

        private void AddManagedItems(int index, IList items)
        {
            foreach (PertChartItem item in items)
            {
                // The check skips items already tracked, but their event handlers are attached
                // again.
                if (!managedItems.Contains(item))
                    managedItems.Insert(index++, item);
                item.DependenciesChanged += Item_DependenciesChanged;
                item.PropertyChanged += Item_PropertyChanged;
                AddManagedSuccessorItems(item);
                // Only the new item is placed here, next to the items placed before it; other
                // items keep their positions.
                UpdateActualPosition(item);
                item.UpdateDependencyLines();
                // Successors need their lines redrawn now that the predecessor they point to
                // exists.
                if (managedSuccessorItems.ContainsKey(item))
                    foreach (var successorItem in managedSuccessorItems[item])
                        successorItem.UpdateDependencyLines();
            }
        }

        private void RemoveManagedItems(int index, IList items)
        {
            foreach (PertChartItem item in items)
            {
                // Links from successors to the removed item are cut, so that none keeps a
                // PredecessorItem pointing outside the collection.
                if (managedSuccessorItems.ContainsKey(item))
                    foreach (var successorItem in managedSuccessorItems[item].ToList())
                    {
                        if (successorItem.Predecessors != null)
                        {
                            // Links are gathered first and removed afterwards, since removing them
                            // inside the loop would change the list being enumerated.
                            var removedPredecessors = new List<PredecessorItem>();
                            foreach (var predecessor in successorItem.Predecessors)
                                if (predecessor.Item == item)
                                    removedPredecessors.Add(predecessor);
                            foreach (var removedPredecesor in removedPredecessors)
                                successorItem.Predecessors.Remove(removedPredecesor);
                        }
                        successorItem.UpdateDependencyLines();
                    }
                RemoveManagedSuccessorItems(item);
                managedSuccessorItems.Remove(item);
                item.PropertyChanged -= Item_PropertyChanged;
                item.DependenciesChanged -= Item_DependenciesChanged;
                managedItems.Remove(item);
            }
            // After the items are removed, positions are recalculated to close the gaps they left.
            ResetPositionedItems();
        }
        private void ClearManagedItems()
        {
            ClearManagedSuccessorItems();
            foreach (var item in managedItems)
            {
                item.PropertyChanged -= Item_PropertyChanged;
                item.DependenciesChanged -= Item_DependenciesChanged;
            }
            managedItems.Clear();
            ResetPositionedItems();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnItemPropertyChanged(sender, e);
        }

        private void Item_DependenciesChanged(object sender, EventArgs e)
        {
            var item = sender as PertChartItem;
            if (item == null)
                return;
            // The item is removed from every successor list, then added again from its current
            // predecessor list.
            UpdateManagedSuccessorItems(item);
            ResetPositionedItems();
        }

        private void AddManagedSuccessorItems(PertChartItem item)
        {
            if (item.Predecessors == null)
                return;
            foreach (var pi in item.Predecessors)
            {
                var predecessorItem = pi.Item;
                if (predecessorItem != null)
                {
                    if (!managedSuccessorItems.ContainsKey(predecessorItem))
                        managedSuccessorItems.Add(predecessorItem, new List<PertChartItem>());
                    // Adding the same item to one predecessor twice lists it as a successor twice.
                    managedSuccessorItems[predecessorItem].Add(item);
                }
            }
        }

        private void RemoveManagedSuccessorItems(PertChartItem item)
        {
            // Every list is searched, since the links the item was listed by may already be gone
            // from its Predecessors.
            foreach (var successorItems in managedSuccessorItems.Values)
                successorItems.RemoveAll(successorItem => successorItem == item);
        }

        private void UpdateManagedSuccessorItems(PertChartItem item)
        {
            RemoveManagedSuccessorItems(item);
            AddManagedSuccessorItems(item);
        }

        private void ClearManagedSuccessorItems()
        {
            managedSuccessorItems.Clear();
        }

        /// <summary>
        /// Raises the <see cref="ItemPropertyChanged"/> event.
        /// </summary>
        /// <param name="sender">The <see cref="PertChartItem"/> that notified the property change.</param>
        /// <param name="e">Event data for the current notification.</param>
        protected virtual void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ItemPropertyChanged != null)
                ItemPropertyChanged(sender, e);
        }
        /// <summary>
        /// Occurs when the value of the property on any item (<see cref="PertChartItem"/>) contained in the collection is changed.
        /// </summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;

        private List<PertChartItem> managedItems = new List<PertChartItem>();
        /// <summary>
        /// Maps each predecessor item to the items that list it as a predecessor, so successors can
        /// be found without scanning the collection.
        /// </summary>
        private Dictionary<PertChartItem, List<PertChartItem>> managedSuccessorItems = new Dictionary<PertChartItem, List<PertChartItem>>();

        /// <summary>Get all the chart items acting as direct predecessors of the specified item in this collection.</summary>
        /// <param name="item">The item from which to retrieve predecessor items.</param> 
        /// <returns>The <see cref="IEnumerable{PertChartItem}"/> of all the predecessor items.</returns>
        public IEnumerable<PertChartItem> GetPredecessors(PertChartItem item)
        {
            if (item.Predecessors == null)
                yield break;
            foreach (var predecessorItem in item.Predecessors)
            {
                // Null items and items that are not in this collection are left out.
                var managedItem = predecessorItem.Item;
                if (managedItem != null && managedItems.Contains(managedItem))
                    yield return managedItem;
            }
        }

        /// <summary>Get all the chart items acting as direct successors of the specified item in this collection.</summary>
        /// <param name="item">The item from which to retrieve successor items.</param> 
        /// <returns>The <see cref="IEnumerable{PertChartItem}"/> of all the successor items.</returns>
        public IEnumerable<PertChartItem> GetSuccessors(PertChartItem item)
        {
            if (!managedSuccessorItems.ContainsKey(item))
                yield break;
            foreach (var managedItem in managedSuccessorItems[item])
                yield return managedItem;
        }

        /// <summary>Get all the direct predecessor relationship items of another chart item in this collection.</summary>
        /// <param name="item">The item from which to retrieve the successor relationship items.</param> 
        /// <returns>The <see cref="IEnumerable{PredecessorItem}"/> of all the successor relationship items.</returns>
        public IEnumerable<PredecessorItem> GetSuccessorPredecessorItems(PertChartItem item)
        {
            if (!managedSuccessorItems.ContainsKey(item))
                yield break;
            foreach (var managedItem in managedSuccessorItems[item])
            {
                if (managedItem.Predecessors == null)
                    continue;
                foreach (var predecessorItem in managedItem.Predecessors)
                    if (predecessorItem.Item == item)
                        yield return predecessorItem;
            }
        }

        private List<PertChartItem> positionedItems = new List<PertChartItem>();
        private double? maxRowIndex;

        /// <summary>
        /// Positions depend on placement order, so every item is placed again in collection order
        /// after any structural change.
        /// </summary>
        internal void ResetPositionedItems()
        {
            maxRowIndex = null;
            positionedItems.Clear();
            foreach (var item in managedItems)
                UpdateActualPosition(item);
        }

        /// <summary>
        /// Places an item with no fixed row in the next free cell near its placed predecessors.
        /// Only items already placed are considered, so the result depends on the order in which
        /// items are placed.
        /// </summary>
        internal void UpdateActualPosition(PertChartItem item)
        {
            if (Double.IsNaN(item.DisplayedRowIndex))
            {
                // Fetches the maximum row index of the predecessor items.
                var predecessorItems = item.Predecessors != null ? 
                    from it in positionedItems where item.Predecessors.Any(p => p.Item == it) select it : null;
                var predecessorsRowIndices = predecessorItems != null ? 
                    (from pi in predecessorItems select pi.ActualRowIndex).Distinct() : null;
                // The row is the highest row among the placed predecessors; with none placed it is
                // one below the lowest placed row, or 0 for the first item. Example: predecessors
                // in rows 1 and 3 give row 3.
                var rowIndex = predecessorsRowIndices != null && predecessorsRowIndices.Any() ? 
                    predecessorsRowIndices.Max() : 
                        (maxRowIndex != null ? (double) maxRowIndex + 1 : 0);

                if (Double.IsNaN(item.DisplayedColumnIndex))
                {
                    var columnIndices = (from it in positionedItems where it.ActualRowIndex == rowIndex select it.ActualColumnIndex).Distinct();
                    // The default column is just after the last occupied column in that row; for
                    // example, cells at columns 0 and 2 give column 3.
                    var columnIndex = columnIndices.Any() ? columnIndices.Max() + 1 : 0;

                    // The available column index is the maximum column index of the predecessors starting from the minimum vacant one.
                    var availableColumnIndices = predecessorItems != null ? 
                        (from it in predecessorItems where it.ActualRowIndex == rowIndex select it.ActualColumnIndex).Distinct() : null;
                    var newColumnIndex = availableColumnIndices != null && availableColumnIndices.Any() ? availableColumnIndices.Min() + 1 : (double?) null;
                    // If the column just after the predecessor does not match the first free
                    // column, the item moves one row down and takes the column after its rightmost
                    // predecessor.
                    if (newColumnIndex != null && ((double) newColumnIndex) != columnIndex)
                    {
                        rowIndex++;
                        var availablePredecessorColumnIndices = predecessorItems != null ? 
                            (from it in predecessorItems select it.ActualColumnIndex).Distinct() : null;
                        columnIndex = availablePredecessorColumnIndices != null && availablePredecessorColumnIndices.Any() ?
                            availablePredecessorColumnIndices.Max() + 1 : 0;
                    }
                    item.ActualColumnIndex = columnIndex;

                    // Search for duplicate columns.
                    while (positionedItems.Any(it => it.ActualColumnIndex == columnIndex && it.ActualRowIndex == rowIndex))
                        rowIndex++;
                }
                else
                {
                    // A fixed column keeps its value, and the row moves down until every occupied
                    // column in that row is left of it.
                    while (true)
                    {
                        var displayedColumnIndices = (from pi in positionedItems where pi.ActualRowIndex == rowIndex select pi.ActualColumnIndex).Distinct();
                        var maxDisplayedColumnIndex = displayedColumnIndices.Any() ? displayedColumnIndices.Max() + 1 : 0;
                        if (maxDisplayedColumnIndex <= item.ActualColumnIndex)
                            break;
                        rowIndex++;
                    }
                }
                item.ActualRowIndex = rowIndex;
            }
            else if (Double.IsNaN(item.DisplayedColumnIndex))
            {
                // A fixed row with no fixed column takes the column after the rightmost placed
                // item across all rows, not just its own row.
                var columnIndices = (from pi in positionedItems select pi.ActualColumnIndex).Distinct();
                item.ActualColumnIndex = columnIndices.Any() ? columnIndices.Max() + 1 : 0;
            }
            positionedItems.Add(item);
            // maxRowIndex tracks the lowest placed row, so items with no placed predecessor start
            // on a new row below it.
            if (maxRowIndex == null || item.ActualRowIndex > (double) maxRowIndex)
                maxRowIndex = item.ActualRowIndex;
        }
    }
}
