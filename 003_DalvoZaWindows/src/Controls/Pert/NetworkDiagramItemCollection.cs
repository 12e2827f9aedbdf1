/*
 * Keeps an observable list of network diagram items in step with a reverse index from each
 * predecessor to the items linking to it, and assigns each item a grid row and column. Collection
 * changes go through OnCollectionChanged into add, remove or rebuild paths that hook item events,
 * update the index, place items and refresh dependency lines. Placement is incremental against
 * items already placed, so it depends on list order, and removals or dependency changes reset and
 * re-place every item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace DalvoZa.Windows.Controls.Pert
{
	public class NetworkDiagramItemCollection : ObservableCollection<NetworkDiagramItem>
	{
		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnCollectionChanged(e);
			// Add and Remove are handled per item, while Replace, Reset and Move rebuild all
			// tracking from the current contents, so placement follows the new order.
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					AddManagedItems(e.NewStartingIndex, e.NewItems);
					break;
				case NotifyCollectionChangedAction.Remove:
					RemoveManagedItems(e.OldStartingIndex, e.OldItems);
					break;
				case NotifyCollectionChangedAction.Replace:
				case NotifyCollectionChangedAction.Reset:
				case NotifyCollectionChangedAction.Move:
					ClearManagedItems();
					AddManagedItems(0, this);
					break;
			}
		}

		private List<NetworkDiagramItem> managedItems = new List<NetworkDiagramItem>();
		/// <summary>
		/// Maps a predecessor to the items whose Predecessors link to it; an item is listed once
		/// per such link, and a key need not be in this collection.
		/// </summary>
		Dictionary<NetworkDiagramItem, List<NetworkDiagramItem>> managedSuccessorItems = new Dictionary<NetworkDiagramItem, List<NetworkDiagramItem>>();

		private void AddManagedItems(int index, System.Collections.IList items)
		{
			foreach (NetworkDiagramItem item in items)
			{
				if (!managedItems.Contains(item))
					managedItems.Insert(index++, item);
				item.DependenciesChanged += Item_DependenciesChanged;
				item.PropertyChanged += Item_PropertyChanged;
				AddManagedSuccessorItems(item);
				// Placed only against items positioned so far; a predecessor added later does not
				// move this item until the next reset.
				UpdateActualPosition(item);
				item.UpdateDependencyLines();
				// Items that already list this one as a predecessor also refresh their dependency
				// lines.
				if (managedSuccessorItems.ContainsKey(item))
					foreach (NetworkDiagramItem successorItem in managedSuccessorItems[item])
						successorItem.UpdateDependencyLines();
			}
		}

		private void RemoveManagedItems(int index, System.Collections.IList items)
		{
			foreach (NetworkDiagramItem item in items)
			{
				if (managedSuccessorItems.ContainsKey(item))
					foreach (NetworkDiagramItem successorItem in managedSuccessorItems[item].ToList())
					{
						if (successorItem.Predecessors != null)
						{
							// Links are gathered first because removing from Predecessors while
							// enumerating it would break the enumeration.
							var itemsToRemove = new List<NetworkPredecessorItem>();
							foreach (NetworkPredecessorItem successorItemLink in successorItem.Predecessors)
								if (successorItemLink.Item == item)
									itemsToRemove.Add(successorItemLink);
							foreach (NetworkPredecessorItem successorItemLink in itemsToRemove)
								successorItem.Predecessors.Remove(successorItemLink);
						}
						successorItem.UpdateDependencyLines();
					}
				RemoveManagedSuccessorItems(item);
				managedSuccessorItems.Remove(item);
				item.PropertyChanged -= Item_PropertyChanged;
				item.DependenciesChanged -= Item_DependenciesChanged;
				managedItems.Remove(item);
			}
			// All remaining items are re-placed, since earlier placements may have depended on the
			// removed ones.
			ResetPositionedItems();
		}

		private void ClearManagedItems()
		{
			ClearManagedSuccessorItems();
			foreach (NetworkDiagramItem item in managedItems)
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

		private void Item_DependenciesChanged(object sender, System.EventArgs e)
		{
			var item = sender as NetworkDiagramItem;
			if (item == null)
				return;
			// The item is removed from every successor list, then added again from its current
			// links.
			UpdateManagedSuccessorItems(item);
			ResetPositionedItems();
		}

		private void AddManagedSuccessorItems(NetworkDiagramItem item)
		{
			if (item.Predecessors == null)
				return;
			foreach (NetworkPredecessorItem predecessorItem in item.Predecessors)
			{
				NetworkDiagramItem predecessor = predecessorItem.Item;
				if (predecessor != null)
				{
					if (!managedSuccessorItems.ContainsKey(predecessor))
						managedSuccessorItems.Add(predecessor, new List<NetworkDiagramItem>());
					managedSuccessorItems[predecessor].Add(item);
				}
			}
		}

		private void RemoveManagedSuccessorItems(NetworkDiagramItem item)
		{
			// Every list is searched, since the links the item was listed by may already be gone
			// from its Predecessors.
			foreach (List<NetworkDiagramItem> successorItems in managedSuccessorItems.Values)
				successorItems.RemoveAll(successorItem => successorItem == item);
		}

		private void UpdateManagedSuccessorItems(NetworkDiagramItem item)
		{
			RemoveManagedSuccessorItems(item);
			AddManagedSuccessorItems(item);
		}

		private void ClearManagedSuccessorItems()
		{
			managedSuccessorItems.Clear();
		}

		protected virtual void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e) { if (ItemPropertyChanged != null) ItemPropertyChanged(sender, e); }
		public event PropertyChangedEventHandler ItemPropertyChanged;

		/// <summary>
		/// Yields the Item of each link, null ones included, and nothing when Predecessors is null.
		/// </summary>
		public IEnumerable<NetworkDiagramItem> GetPredecessors(NetworkDiagramItem item)
		{
			if (item.Predecessors != null)
				foreach (NetworkPredecessorItem predecessorItem in item.Predecessors)
					yield return predecessorItem.Item;
		}

		public IEnumerable<NetworkDiagramItem> GetSuccessors(NetworkDiagramItem item)
		{
			if (managedSuccessorItems.ContainsKey(item))
				foreach (var successorItem in managedSuccessorItems[item])
					yield return successorItem;
		}

		/// <summary>
		/// Yields the link objects on successors that point back at this item, one per link.
		/// </summary>
		public IEnumerable<NetworkPredecessorItem> GetSuccessorPredecessorItems(NetworkDiagramItem item)
		{
			if (managedSuccessorItems.ContainsKey(item))
				foreach (var successorItem in managedSuccessorItems[item])
					if (successorItem.Predecessors != null)
						foreach (var successorItemLink in successorItem.Predecessors)
							if (successorItemLink.Item == item)
								yield return successorItemLink;
		}

		List<NetworkDiagramItem> positionedItems = new List<NetworkDiagramItem>();
		/// <summary>
		/// Largest ActualRowIndex placed since the last reset, or null when nothing is placed.
		/// </summary>
		double? maxRowIndex = null;

		internal void ResetPositionedItems()
		{
			maxRowIndex = null;
			positionedItems.Clear();
			foreach (NetworkDiagramItem item in managedItems)
				UpdateActualPosition(item);
		}

		internal void UpdateActualPosition(NetworkDiagramItem item)
		{
			// When no row is displayed, the row is the highest among already placed predecessors,
			// else one past maxRowIndex, else 0.
			if (double.IsNaN(item.DisplayedRowIndex))
			{
				var predecessorItems = item.Predecessors != null ? positionedItems.Where(it => item.Predecessors.Any(p => p.Item == it)) : null;
				double rowIndex = predecessorItems != null && predecessorItems.Select(pi => pi.ActualRowIndex).Distinct().Any() ? predecessorItems.Select(pi => pi.ActualRowIndex).Distinct().Max() :
					maxRowIndex.HasValue ? maxRowIndex.Value + 1 : 0;

				// The column goes after the last one used in that row unless that leaves the
				// predecessors' row. Example: A at row 0, column 0; B after A gets column 1 and
				// nextIndex 1, so it stays on row 0; C after A finds column 2 but nextIndex 1, so
				// it moves to row 1, column 1.
				if (double.IsNaN(item.DisplayedColumnIndex))
				{
					double columnIndex = this.positionedItems.Where(pi => pi.ActualRowIndex == rowIndex).Select(pi => pi.ActualColumnIndex).Distinct().Any() ? this.positionedItems.Where(pi => pi.ActualRowIndex == rowIndex).Select(pi => pi.ActualColumnIndex).Distinct().Max() + 1 : 0;
					var nextIndices = predecessorItems != null ? predecessorItems.Where(it => it.ActualRowIndex == rowIndex).Select(it => it.ActualColumnIndex).Distinct() : null;
					var nextIndex = nextIndices != null && nextIndices.Any() ? nextIndices.Min() + 1 : (double?)null;
					if (nextIndex.HasValue)
					{
						if (nextIndex.Value != columnIndex)
						{
							rowIndex++;
							columnIndex = predecessorItems != null && predecessorItems.Select(pi => pi.ActualColumnIndex).Distinct().Any() ? predecessorItems.Select(pi => pi.ActualColumnIndex).Distinct().Max() + 1 : 0;
						}
					}
					item.ActualColumnIndex = columnIndex;
					// Moves down past any cell already taken at the chosen column.
					while (positionedItems.Any(it => it.ActualColumnIndex == columnIndex && it.ActualRowIndex == rowIndex))
						rowIndex++;
				}
				else
				{
					// Rows are tried downward until the row's next free column (largest used plus
					// one, or 0) is not past ActualColumnIndex; row 0 holding columns 0 to 2 gives
					// 3, so an item at column 1 goes to row 1.
					while (true) // Insert in row at index, if not available
					{
						double count = this.positionedItems.Where(it => it.ActualRowIndex == rowIndex).Select(it => it.ActualColumnIndex).Distinct().Any() ? this.positionedItems.Where(it => it.ActualRowIndex == rowIndex).Select(it => it.ActualColumnIndex).Distinct().Max() + 1 : 0;
						if (count <= item.ActualColumnIndex)
							break;
						rowIndex++;
					}
				}

				item.ActualRowIndex = rowIndex;
			}
			else
			{
				// With a displayed row, only the column may be derived, as one past the largest
				// column used anywhere so far; the row index is not set here.
				if (double.IsNaN(item.DisplayedColumnIndex))
					item.ActualColumnIndex = this.positionedItems.Select(pi => pi.ActualColumnIndex).Distinct().Any() ? this.positionedItems.Select(pi => pi.ActualColumnIndex).Distinct().Max() + 1 : 0;
			}
			// Later items treat this one as placed, and maxRowIndex keeps the highest row index
			// reached.
			positionedItems.Add(item);

			// Update maxRowIndex.
			if (!maxRowIndex.HasValue || item.ActualRowIndex > maxRowIndex.Value)
				maxRowIndex = item.ActualRowIndex;
		}
	}
}
