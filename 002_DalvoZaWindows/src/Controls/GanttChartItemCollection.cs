using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents a collection of items that can be used to populate a gantt chart control. As
    /// ScheduleChartItemCollection does for schedule rows, it keeps each item's index, hierarchy
    /// flags, visibility, display row, WBS code and summary timing in step with the list, and
    /// answers the hierarchy and dependency queries.
    /// </summary>
    public class GanttChartItemCollection : ObservableCollection<GanttChartItem>
    {
        /// <summary>
        /// The items whose events this collection handles, kept in collection order. During a
        /// removal it still holds the removed items.
        /// </summary>
        private List<GanttChartItem> managedItems = new List<GanttChartItem>();

        /// <summary>
        /// Occurs after any item property changed.
        /// </summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;

        /// <summary>
        /// Raises the ItemPropertyChanged event.
        /// </summary>
        protected virtual void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ItemPropertyChanged != null)
                ItemPropertyChanged(sender, e);
        }

        /// <summary>
        /// Gets the index of a specified item, as stored by the item itself for faster access.
        /// </summary>
        /// <returns>The zero-based index of item if found in the collection; otherwise, -1.</returns>
        public new int IndexOf(GanttChartItem item)
        {
            // The cached index is checked against the list, so an item whose index is not (yet)
            // in step, as within a change notification, is looked up instead.
            int index = item.Index;
            return index >= 0 && index < Count && this[index] == item ? index : base.IndexOf(item);
        }

        /// <summary>
        /// Raises the CollectionChanged event, then brings the items' cached values up to date.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddManagedItems(e.NewStartingIndex, e.NewItems);
                    UpdateHierarchy(e.NewStartingIndex, e.NewItems.Count, true);
                    UpdateDisplayRowIndexes(e.NewStartingIndex);
                    UpdateComputedValues(e.NewStartingIndex, e.NewItems.Count);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveManagedItems(e.OldStartingIndex, e.OldItems);
                    UpdateHierarchy(e.OldStartingIndex, 0, true);
                    UpdateDisplayRowIndexes(e.OldStartingIndex);
                    UpdateComputedValues(e.OldStartingIndex, 0);
                    break;
                default:
                    // Replace, Move and Reset: every handler is detached and the whole collection
                    // is taken on again from index 0.
                    ClearManagedItems();
                    AddManagedItems(0, this);
                    UpdateHierarchy(0, Count, true);
                    UpdateDisplayRowIndexes(0);
                    UpdateComputedValues(0, Count);
                    break;
            }
        }

        private void AddManagedItems(int index, IList items)
        {
            int firstIndex = index;
            // Items should not be indented more than the previous item + 1, and the last inserted
            // item not less than the item following the insertion - 1:
            int indentationConstraint = index > 0 && index <= Count ? this[index - 1].Indentation + 1 : 0;
            int minIndentationConstraint = index >= 0 && index < Count - items.Count ? Math.Max(0, this[index + items.Count].Indentation - 1) : 0;
            int remainingCount = items.Count;
            foreach (GanttChartItem item in items)
            {
                bool isLastItem = --remainingCount == 0;
                if (item.GanttChartView != null && item.GanttChartView.AreHierarchyConstraintsEnabled)
                {
                    if (isLastItem && item.Indentation < minIndentationConstraint) item.Indentation = minIndentationConstraint;
                    else if (item.Indentation > indentationConstraint) item.Indentation = indentationConstraint;
                }
                indentationConstraint = item.Indentation + 1;

                managedItems.Insert(index++, item);
                item.Collection = this;
                item.HierarchyChanged += Item_HierarchyChanged;
                item.ExpansionChanged += Item_ExpansionChanged;
                item.PropertyChanged += Item_PropertyChanged;
            }

            // Update the index of the inserted items and of all of the items after them:
            for (int i = firstIndex; i < Count; i++)
            {
                var item = this[i];
                item.Index = i;
                item.UpdateIndexString();
            }
        }

        private void RemoveManagedItems(int index, IList items)
        {
            // The base removal has already run, so this is the item that slid into the removed slot.
            GanttChartItem nextItem = index < Count ? this[index] : null;
            if (nextItem != null && nextItem.GanttChartView != null && nextItem.GanttChartView.AreHierarchyConstraintsEnabled)
            {
                // Pull following items up so each is at most one level deeper than its predecessor.
                int indentationConstraint = index > 0 ? this[index - 1].Indentation + 1 : 0;
                for (int i = index; i < Count && this[i].Indentation > indentationConstraint; )
                    this[i++].Indentation = indentationConstraint++;
            }

            foreach (GanttChartItem item in items)
            {
                item.PropertyChanged -= Item_PropertyChanged;
                item.ExpansionChanged -= Item_ExpansionChanged;
                item.HierarchyChanged -= Item_HierarchyChanged;
                item.Collection = null;
                item.Index = -1;
                item.UpdateIndexString();
                managedItems.RemoveAt(index);
            }

            for (int i = index; i < Count; i++)
            {
                var item = this[i];
                item.Index = i;
                item.UpdateIndexString();
            }
        }

        private void ClearManagedItems()
        {
            foreach (var item in managedItems)
            {
                item.PropertyChanged -= Item_PropertyChanged;
                item.ExpansionChanged -= Item_ExpansionChanged;
                item.HierarchyChanged -= Item_HierarchyChanged;
                item.Collection = null;
                // -1 makes IndexOf report the item as not managed.
                item.Index = -1;
            }
            managedItems.Clear();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = sender as GanttChartItem;
            int index = item != null ? IndexOf(item) : -1;
            if (index >= 0)
            {
                if (e.PropertyName == "IsHidden")
                {
                    // The item's own visibility is settled first, then its descendants, then the
                    // rows that depend on both.
                    UpdateVisibility(index, 1);
                    UpdateVisibilityFromExpansion(index);
                    UpdateDisplayRowIndexes(index);
                }
                else if (e.PropertyName == "DisplayRowIndex")
                    UpdateDisplayRowIndexes(index);
            }

            OnItemPropertyChanged(sender, e);
        }

        private void Item_HierarchyChanged(object sender, EventArgs e)
        {
            var item = (GanttChartItem)sender;
            int index = IndexOf(item);
            if (index < 0)
                return;
            var ganttChartView = item.GetChartView();
            if (item.GanttChartView != null && item.GanttChartView.AreHierarchyConstraintsEnabled && (ganttChartView == null || !ganttChartView.isDuringUndoRedoOperation))
            {
                // Indentation is re-clamped between its neighbours, except while an undo or redo
                // is being replayed.
                int indentationConstraint = index > 0 ? this[index - 1].Indentation + 1 : 0;
                int minIndentationConstraint = index < Count - 1 ? this[index + 1].Indentation - 1 : 0;
                if (item.Indentation < minIndentationConstraint) item.Indentation = minIndentationConstraint;
                else if (item.Indentation > indentationConstraint) item.Indentation = indentationConstraint;
            }
            UpdateHierarchy(index, 1, true);
            UpdateDisplayRowIndexes(index);
            UpdateComputedValues(index, 1);
        }

        private void Item_ExpansionChanged(object sender, EventArgs e)
        {
            int index = IndexOf((GanttChartItem)sender);
            if (index < 0)
                return;
            UpdateVisibilityFromExpansion(index);
            UpdateDisplayRowIndexes(index + 1);
        }

        /// <summary>
        /// Numbers the display rows from index on: each visible item without an explicit
        /// DisplayRowIndex takes the next row, hidden items share the row of the next visible one,
        /// and an explicit DisplayRowIndex is used as it is without taking a row.
        /// </summary>
        internal void UpdateDisplayRowIndexes(int index)
        {
            if (index < 0 || index >= Count)
                return;
            int displayRowIndex = 0;
            for (int i = index; i-- > 0; )
            {
                var previousItem = this[i];
                if (previousItem.IsVisible && previousItem.DisplayRowIndex == null)
                {
                    displayRowIndex = previousItem.ActualDisplayRowIndex + 1;
                    break;
                }
            }
            for (int i = index; i < Count; i++)
            {
                var item = this[i];
                if (item.DisplayRowIndex != null)
                    item.ActualDisplayRowIndex = item.DisplayRowIndex.Value;
                else
                {
                    item.ActualDisplayRowIndex = displayRowIndex;
                    if (item.IsVisible)
                        displayRowIndex++;
                }
            }
        }

        /// <summary>
        /// Recomputes HasHierarchicalChildren for the item before index, its ancestors'
        /// collapsibility and count items from index; when the flag is set, the visibility of
        /// those items and of the deeper items following them is refreshed too.
        /// </summary>
        internal void UpdateHierarchy(int index, int count, bool isVisibilityUpdated)
        {
            if (index < 0 || index > Count)
                return;

            GanttChartItem lastItem = index < Count ? this[index] : null;
            int indentation = lastItem != null ? lastItem.Indentation : 0;

            // Go backwards
            if (index > 0)
            {
                var item = this[index - 1];
                bool hasChildren = item.Indentation < indentation;
                if (item.HasHierarchicalChildren != hasChildren)
                    item.HasHierarchicalChildren = hasChildren;
                do
                {
                    item.UpdateIsActuallyCollapsible();
                    item = item.Parent;
                } while (item != null);
            }

            // Go forwards
            for (int i = index; i < index + count; i++)
            {
                if (i < Count - 1)
                {
                    var nextItem = this[i + 1];
                    bool hasChildren = indentation < nextItem.Indentation;
                    if (lastItem.HasHierarchicalChildren != hasChildren)
                        lastItem.HasHierarchicalChildren = hasChildren;
                    lastItem.UpdateIsActuallyCollapsible();
                    lastItem = nextItem;
                    indentation = lastItem.Indentation;
                }
                else if (lastItem != null)
                {
                    if (lastItem.HasHierarchicalChildren)
                        lastItem.HasHierarchicalChildren = false;
                    lastItem.UpdateIsActuallyCollapsible();
                    break;
                }
            }

            if (isVisibilityUpdated)
            {
                // Widen the range over following items at least as deep as the last processed
                // one, stopping at a root.
                for (int i = index + count; i < Count; i++)
                {
                    var item = this[i];
                    if (item.Indentation <= 0 || item.Indentation < indentation) break;
                    count++;
                }
                UpdateVisibility(index, count);
            }
        }

        /// <summary>
        /// Ascending order matters: a parent within the range gets its IsVisible updated before
        /// its children read it.
        /// </summary>
        internal void UpdateVisibility(int index, int count)
        {
            if (index < 0 || index >= Count)
                return;

            for (int i = index; i < index + count && i < Count; i++)
            {
                var item = this[i];
                var parent = GetParent(i);
                bool isVisible = (parent == null || (parent.IsExpanded && parent.IsVisible)) && !item.IsHidden;
                if (isVisible != item.IsVisible)
                    item.IsVisible = isVisible;
            }
        }

        internal void UpdateVisibilityFromExpansion(int index)
        {
            if (index < 0 || index >= Count)
                return;

            var item = this[index];
            int indentation = item.Indentation;
            if (item.IsExpanded)
            {
                // desiredIndentation is the deepest level allowed to show; for a hidden item it
                // stays at its own level, so no descendant shows.
                int desiredIndentation = indentation;
                if (item.IsVisible) ++desiredIndentation;

                int hiddenIndentationSkip = int.MaxValue;

                while (++index < Count)
                {
                    item = this[index];
                    int itemIndentation = item.Indentation;
                    if (itemIndentation <= indentation) return;
                    if (item.IsHidden) hiddenIndentationSkip = itemIndentation;
                    else if (itemIndentation <= hiddenIndentationSkip) hiddenIndentationSkip = int.MaxValue;
                    bool isVisible = itemIndentation <= desiredIndentation && itemIndentation <= hiddenIndentationSkip;
                    bool newIsVisible = isVisible && !item.IsHidden;
                    if (newIsVisible != item.IsVisible)
                        item.IsVisible = newIsVisible;
                    if (isVisible)
                        desiredIndentation = itemIndentation + (item.IsExpanded ? 1 : 0);
                }
            }
            else
            {
                // Collapsing hides every descendant and stops at the first item that is not deeper.
                while (++index < Count)
                {
                    item = this[index];
                    if (item.Indentation <= indentation) return;
                    if (item.IsVisible)
                        item.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Refreshes the values computed from the list after count items at index changed: WBS
        /// codes from index on (a code depends only on earlier items), then the summary timing and
        /// cost of the changed items, of the item before them, and of their ancestors, children
        /// before parents.
        /// </summary>
        private void UpdateComputedValues(int index, int count)
        {
            for (int i = Math.Max(0, index); i < Count; i++)
                this[i].UpdateWbsIndexString();
            for (int i = Math.Min(index + count, Count) - 1; i >= Math.Max(0, index - 1); i--)
                this[i].UpdateSummary();
            foreach (var parent in GetAllParents(index - 1).Concat(GetAllParents(index)).ToArray())
                parent.UpdateSummary();
        }

        #region Hierarchy queries

        /// <summary>
        /// Gets the direct parent of the specified item: the closest item before it having a lower indentation.
        /// </summary>
        public GanttChartItem GetParent(GanttChartItem item)
        {
            return GetParent(IndexOf(item));
        }

        /// <summary>
        /// Gets the direct parent of the item at the specified index: the closest item before it having a lower indentation.
        /// </summary>
        public GanttChartItem GetParent(int index)
        {
            return LinearHierarchyStructure.GetParent(this, index);
        }

        /// <summary>
        /// Gets all the parents of the specified item, nearest first.
        /// </summary>
        public IEnumerable<GanttChartItem> GetAllParents(GanttChartItem item)
        {
            return GetAllParents(IndexOf(item));
        }

        /// <summary>
        /// Gets all the parents of the item at the specified index, nearest first.
        /// </summary>
        public IEnumerable<GanttChartItem> GetAllParents(int index)
        {
            return LinearHierarchyStructure.GetAllParents(this, index);
        }

        /// <summary>
        /// Gets the direct children of the specified item: the following items one level deeper, up to the first item that is not deeper.
        /// </summary>
        public IEnumerable<GanttChartItem> GetChildren(GanttChartItem item)
        {
            return GetChildren(IndexOf(item));
        }

        /// <summary>
        /// Gets the direct children of the item at the specified index.
        /// </summary>
        public IEnumerable<GanttChartItem> GetChildren(int index)
        {
            return LinearHierarchyStructure.GetChildren(this, index);
        }

        /// <summary>
        /// Gets all the children of the specified item: the following items up to the first item that is not deeper.
        /// </summary>
        public IEnumerable<GanttChartItem> GetAllChildren(GanttChartItem item)
        {
            return GetAllChildren(IndexOf(item));
        }

        /// <summary>
        /// Gets all the children of the item at the specified index.
        /// </summary>
        public IEnumerable<GanttChartItem> GetAllChildren(int index)
        {
            return LinearHierarchyStructure.GetAllChildren(this, index);
        }

        /// <summary>
        /// Gets the items at the top of the hierarchy (indentation 0).
        /// </summary>
        public IEnumerable<GanttChartItem> GetRoots()
        {
            return this.Where(i => i.Indentation == 0);
        }

        /// <summary>
        /// Gets the items having children, which can be expanded or collapsed.
        /// </summary>
        public IEnumerable<GanttChartItem> GetExpandables()
        {
            return this.Where(i => i.HasHierarchicalChildren);
        }

        /// <summary>
        /// Gets the items that are not summaries.
        /// </summary>
        public IEnumerable<GanttChartItem> GetLeaves()
        {
            return this.Where(i => !i.HasChildren);
        }

        #endregion

        #region Dependency queries

        /// <summary>
        /// Gets the items that the specified item depends on.
        /// </summary>
        public IEnumerable<GanttChartItem> GetPredecessors(GanttChartItem item)
        {
            return GetPredecessors(item, t => true);
        }

        /// <summary>
        /// Gets the items that the specified item depends on through a dependency of a type meeting the condition.
        /// </summary>
        public IEnumerable<GanttChartItem> GetPredecessors(GanttChartItem item, Predicate<DependencyType> dependencyTypeCondition)
        {
            if (item.Predecessors == null)
                return Enumerable.Empty<GanttChartItem>();
            return item.Predecessors.Where(p => p.Item != null && dependencyTypeCondition(p.DependencyType)).Select(p => p.Item);
        }

        /// <summary>
        /// Gets the items of this collection that depend on the specified item.
        /// </summary>
        public IEnumerable<GanttChartItem> GetSuccessors(GanttChartItem item)
        {
            return GetSuccessorPredecessorItems(item).Select(p => p.DependentItem).Distinct().ToArray();
        }

        /// <summary>
        /// Gets the dependencies on the specified item held by items of this collection. The result
        /// is a copy, so the dependencies may be changed while it is enumerated.
        /// </summary>
        public IEnumerable<PredecessorItem> GetSuccessorPredecessorItems(GanttChartItem item)
        {
            return item.SuccessorPredecessorItems.Where(p => p.DependentItem != null && p.DependentItem.Collection == this).ToArray();
        }

        #endregion
    }
}
