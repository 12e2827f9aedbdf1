/*
 * Keeps each item's cached Index, HasChildren flag, visibility and ActualDisplayRowIndex in step
 * with the list as it changes, treating the list as a tree in which an item's parent is the
 * nearest earlier item with smaller indentation. OnCollectionChanged hands adds, removes and all
 * other changes to AddManagedItems, RemoveManagedItems or ClearManagedItems, which mirror the list
 * in managedItems, attach or detach the item event handlers and renumber indexes and rows.
 * UpdateHierarchy and UpdateVisibility then refresh the parent flags and visibility. Item events
 * re-enter the same update methods at the item's cached Index. An explicit DisplayRowIndex always
 * overrides the computed row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Specialized;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents a collection of items that can be used to populate a schedule chart control, providing all necessary properties and cached relationships.
    /// </summary>
    public partial class ScheduleChartItemCollection : ObservableCollection<ScheduleChartItem>, IDisposable
    {
        /// <summary>
        /// Gets the index of a specified item, as stored by the item itself for faster access.
        /// </summary>
        /// <param name="item">The item to locate in the collection.</param>
        /// <returns>The zero-based index of item if found in the collection; otherwise, -1.</returns>
        public new int IndexOf(ScheduleChartItem item)
        {
            // The cached Index is only right after AddManagedItems or RemoveManagedItems has
            // renumbered the items; items detached by ClearManagedItems report -1, and a null item
            // throws here.
            return item.Index;
        }

        /// <summary>
        /// Raises the ObservableCollection.CollectionChanged event with the provided arguments.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e); // required to update the items source

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Indexes and managed state go first, then HasChildren is recomputed from the
                    // insertion point over the new items, and only then is their visibility
                    // computed.
                    AddManagedItems(e.NewStartingIndex, e.NewItems);
                    UpdateHierarchy(e.NewStartingIndex, e.NewItems.Count, false);
                    UpdateVisibility(e.NewStartingIndex, e.NewItems.Count);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveManagedItems(e.OldStartingIndex, e.OldItems);
                    // With count 0 only the item before the removal point, and its Parent chain,
                    // get their flags refreshed, by comparing them with the item that now sits at
                    // the removal point.
                    UpdateHierarchy(e.OldStartingIndex, 0, false);
                    break;
                case NotifyCollectionChangedAction.Move:
                default:
                    // Move, Reset and Replace land here: every handler is detached and the whole
                    // collection is taken on again from index 0.
                    ClearManagedItems();
                    // managedItems is empty at this point, so every item is inserted again in list
                    // order and its Index set to its position.
                    AddManagedItems(0, this);
                    UpdateHierarchy(0, Count, false);
                    break;
            }
        }
        /// <summary>
        /// The starting row follows the last visible item before the insertion point; for example,
        /// if that item has ActualDisplayRowIndex 4, the first inserted visible item without an
        /// explicit row gets 5. managedItems does not hold the new items yet, so positions before
        /// index still match.
        /// </summary>
        private void AddManagedItems(int index, IList items)
        {
            // Get the display row index following the last visible item before the inserted index:
            int firstProperDisplayRowIndex = 0;
            for (int i = index; i-- > 0; )
            {
                ScheduleChartItem item = this.managedItems[i];
                if (item.IsVisible)
                {
                    firstProperDisplayRowIndex = item.ActualDisplayRowIndex + 1;
                    break;
                }
            }
            // Items should not be indented more than the previous item + 1:
            int indentationConstraint = index > 0 && index <= this.Count ? this.ElementAt<ScheduleChartItem>(index - 1).Indentation + 1 : 0;
            // Items should not be indented less than the next item - 1:
            int minIndentationConstraint = index >= 0 && index < this.Count - 1 ? Math.Max(0, this.ElementAt<ScheduleChartItem>(index + 1).Indentation - 1) : 0;
            // Both limits are taken once for the whole batch, and this already holds the new
            // items, so index + 1 is the item after the first inserted one. For example, a
            // previous item at indentation 2 and a next item at 4 clamp each new item to 3.
            foreach (ScheduleChartItem item in items)
            {
                // Apply indentation constraints only when hierarchy constraints are enabled:
                if (item.ScheduleChartView != null && item.ScheduleChartView.AreHierarchyConstraintsEnabled)
                {
                    if (item.Indentation < minIndentationConstraint) item.Indentation = minIndentationConstraint;
                    else if (item.Indentation > indentationConstraint) item.Indentation = indentationConstraint;
                }

                // If the item is already added don't reset its index:
                if (!managedItems.Contains(item))
                {
                    // An item already in managedItems keeps its Index and does not advance index,
                    // so the renumbering loop below starts right after the newly inserted items.
                    item.Index = index;
                    managedItems.Insert(index, item);
                    index++;
                }

                item.HierarchyChanged += Item_HierarchyChanged;
                item.ExpansionChanged += Item_ExpansionChanged;

                if (item.IsVisible)
                {
                    // Hidden items get no row and do not use up the counter, so the visible rows
                    // stay consecutive.
                    int displayRowIndex = item.DisplayRowIndex != null ? item.DisplayRowIndex.Value : firstProperDisplayRowIndex++;
                    if (displayRowIndex != item.ActualDisplayRowIndex) item.ActualDisplayRowIndex = displayRowIndex;
                }

                item.DisplayRowIndexChanged += Item_DisplayRowIndexChanged;
                item.PropertyChanged += Item_PropertyChanged;
            }

            // Update the index of all of the items after the inserted ones:
            for (int i = index; i < this.Count; i++)
            {
                // Every later item is given its new position as Index. Only visible ones get a new
                // row and index string, numbered on from where the inserted items stopped.
                var item = this[i];
                item.Index = i;

                if (item.IsVisible)
                {
                    if (item.DisplayRowIndex != null) item.ActualDisplayRowIndex = item.DisplayRowIndex.Value;
                    else item.ActualDisplayRowIndex = firstProperDisplayRowIndex++;

                    item.UpdateIndexString();
                }
            }
        }

        /// <summary>
        /// This runs after the base removal, so index is where the first following item now sits.
        /// With constraints on, following items are pulled up so that each is at most one level
        /// deeper than the item before it. For example, with a previous indentation of 1 and
        /// followers at 4, 5, 3, these become 2, 3, 3, and the loop stops at the third.
        /// </summary>
        private void RemoveManagedItems(int index, IList items)
        {
            ScheduleChartItem nextItem = index < this.Count ? this[index] : null;
            if (nextItem != null && nextItem.ScheduleChartView != null && nextItem.ScheduleChartView.AreHierarchyConstraintsEnabled)
            {
                int indentationConstraint = index > 0 ? this[index - 1].Indentation + 1 : 0;
                for (int i = index; i < this.Count && this[i].Indentation > indentationConstraint; )
                    this[i++].Indentation = indentationConstraint++;
            }

            // The removed items are still in managedItems here, but the positions before index are
            // unchanged, so this finds the last visible row before the gap.
            int firstProperDisplayRowIndex = 0;
            for (int i = index; i-- > 0; )
            {
                ScheduleChartItem item = this.managedItems[i];
                if (item.IsVisible)
                {
                    firstProperDisplayRowIndex = item.ActualDisplayRowIndex + 1;
                    break;
                }
            }

            foreach (ScheduleChartItem item in items)
            {
                item.PropertyChanged -= Item_PropertyChanged;
                item.DisplayRowIndexChanged -= Item_DisplayRowIndexChanged;
                item.ExpansionChanged -= Item_ExpansionChanged;
                item.HierarchyChanged -= Item_HierarchyChanged;
                // Items are removed from managedItems by equality, one occurrence each.
                managedItems.Remove(item);
            }

            int count = items.Count;
            // Update the index of all of the items after the removed ones:
            for (int i = index; i < this.Count; i++)
            {
                var item = this[i];
                // Items from index on were count places later before the removal, so subtracting
                // count gives their new position; for example, old Index 7 becomes 5 after two
                // removals.
                item.Index -= count;

                if (item.IsVisible)
                {
                    if (item.DisplayRowIndex != null) item.ActualDisplayRowIndex = item.DisplayRowIndex.Value;
                    else item.ActualDisplayRowIndex = firstProperDisplayRowIndex++;

                    item.UpdateIndexString();
                }
            }
        }
        /// <summary>
        /// Detaches all four handlers and sets Index to -1 on every managed item, so IndexOf
        /// reports them as absent. Dispose also ends up here.
        /// </summary>
        private void ClearManagedItems()
        {
            foreach (var item in managedItems)
            {
                item.PropertyChanged -= Item_PropertyChanged;
                item.DisplayRowIndexChanged -= Item_DisplayRowIndexChanged;
                item.ExpansionChanged -= Item_ExpansionChanged;
                item.HierarchyChanged -= Item_HierarchyChanged;
                item.Index = -1;
            }
            managedItems.Clear();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsHidden triggers recalculation: the item's own visibility first, then its
            // descendants through the expansion rules, then the rows after it. Every property
            // change is still forwarded through OnItemPropertyChanged.
            if (e.PropertyName == "IsHidden")
            {
                var item = sender as ScheduleChartItem;
                if (item != null)
                {
                    int index = this.IndexOf(item);
                    if (index >= 0)
                    {
                        UpdateVisibility(index, 1);
                        UpdateVisibilityFromExpansion(index);
                        UpdateDisplayRowIndexesFromHierarchy(index);
                    }
                }
            }

            OnItemPropertyChanged(sender, e);
        }

        private void Item_HierarchyChanged(object sender, EventArgs e)
        {
            var item = (ScheduleChartItem)sender;
            int index = this.IndexOf(item);
            if (item.ScheduleChartView != null && item.ScheduleChartView.AreHierarchyConstraintsEnabled)
            {
                var scheduleChartView = item.ScheduleChartView as ScheduleChartView;
                // The new indentation is clamped between the next item's indentation minus one and
                // the previous item's plus one; for example, neighbours at 1 and 3 force 2. The
                // clamp is skipped while a ScheduleChartView is in an undo or redo operation.
                if (scheduleChartView == null || !scheduleChartView.isDuringUndoRedoOperation)
                {
                    int indentationConstraint = index > 0 ? this[index - 1].Indentation + 1 : 0;
                    int minIndentationConstraint = index >= 0 && index < this.Count - 1 ? this[index + 1].Indentation - 1 : 0;
                    if (item.Indentation < minIndentationConstraint) item.Indentation = minIndentationConstraint;
                    else if (item.Indentation > indentationConstraint) item.Indentation = indentationConstraint;
                }
            }
            // Passing true makes UpdateHierarchy also recompute the visibility of the moved item's
            // subtree.
            UpdateHierarchy(index, 1, true);
            UpdateDisplayRowIndexesFromHierarchy(index);
        }

        /// <summary>
        /// Renumbers every row after the nearest visible item at or before index, or from 0 if
        /// there is none. A hidden item without an explicit row still receives the current counter
        /// but does not advance it, so it shares the number of the next visible item.
        /// </summary>
        internal void UpdateDisplayRowIndexesFromHierarchy(int index)
        {
            if (index < 0 || index >= this.Count) return;

            var item = this[index];
            while (item != null && !item.IsVisible) item = --index >= 0 ? this[index] : null; // Get the first index of the visible item
            int displayRowIndex = item != null ? item.ActualDisplayRowIndex + 1 : 0;

            while (++index < this.Count)
            {
                item = this[index];
                if (item.DisplayRowIndex != null) item.ActualDisplayRowIndex = item.DisplayRowIndex.Value;
                else
                {
                    item.ActualDisplayRowIndex = displayRowIndex;
                    if (item.IsVisible) displayRowIndex++;
                }
            }
        }

        /// <summary>
        /// The backward step sets HasChildren on the item before index by comparing it with the
        /// item at index, then refreshes IsActuallyCollapsible up its Parent chain. When index
        /// equals Count, the indentation is taken as 0, so that item loses HasChildren. The forward
        /// loop compares each item in the range with its successor, and the final item of the list
        /// always loses HasChildren.
        /// </summary>
        internal void UpdateHierarchy(int index, int count, bool areHierarchyConstraintsEnabled)
        {
            // Validate the index
            if (index < 0 || index > this.Count) return;

            ScheduleChartItem lastItem = index < this.Count ? this[index] : null;
            int indentation = lastItem != null ? lastItem.Indentation : 0;

            // Go backwards
            if (index > 0)
            {
                var item = this[index - 1];
                bool hasChildren = item.Indentation < indentation;
                if (item.HasChildren != hasChildren)
                {
                    item.HasChildren = hasChildren;
                }
                do
                {
                    item.UpdateIsActuallyCollapsible();
                    item = item.Parent;
                } while (item != null);
            }

            // Go forwards
            for (int i = index; i < index + count; i++)
            {
                if (i < this.Count - 1)
                {
                    var nextItem = this[i + 1];
                    bool hasChildren = indentation < nextItem.Indentation;
                    if (lastItem.HasChildren != hasChildren)
                        lastItem.HasChildren = hasChildren;
                    lastItem.UpdateIsActuallyCollapsible();
                    lastItem = nextItem;
                    indentation = lastItem.Indentation;
                }
                else if (lastItem != null)
                {
                    if (lastItem.HasChildren)
                        lastItem.HasChildren = false;
                    lastItem.UpdateIsActuallyCollapsible();
                    break;
                }
            }

            if (areHierarchyConstraintsEnabled)
            {
                // Extends the range over the following deeper items, stopping at a root or at an
                // item shallower than the last one visited, so the moved subtree's visibility is
                // recomputed.
                for (int i = index + count; i < this.Count; i++)
                {
                    var item = this[i];
                    if (item.Indentation <= 0 || item.Indentation < indentation) break;
                    count++;
                }
                UpdateVisibility(index, count);
            }
        }

        internal void UpdateVisibility(int index, int count)
        {
            if (index < 0 || index >= this.Count) return;

            // Items are visited front to back, so a parent inside the range is settled before its
            // children are checked. Each item scans backwards to its parent and is visible only if
            // it has no parent, or its parent is expanded and visible, and it is not hidden
            // itself.
            for (int i = index; i < index + count; i++)
            {
                var item = this[i];
                int indentation = item.Indentation;

                int j = i - 1;
                for (; j >= 0; j--)
                {
                    var precedingItem = this[j];
                    if (precedingItem.Indentation < indentation) break;
                }

                var parent = j >= 0 ? this[j] : null;
                bool isVisible = (parent == null || (parent.IsExpanded && parent.IsVisible)) && !item.IsHidden;

                if (isVisible != item.IsVisible) item.IsVisible = isVisible;
            }
        }

        private void Item_ExpansionChanged(object sender, EventArgs e)
        {
            var item = (ScheduleChartItem)sender;
            var dataTreeGrid = item.DataTreeGrid;

            // Updates are batched inside BeginInit and EndInit on the grid only when the item has
            // more children than half the grid's items; for example, 60 children in a grid of 100
            // items. An InvalidOperationException from either call is ignored.
            bool beginInit = dataTreeGrid != null && item.HasChildren && item.Children.Count() > dataTreeGrid.Items.Count / 2;
            if (beginInit)
            {
                try { dataTreeGrid.BeginInit(); }
                catch (InvalidOperationException) { }
            }

            int index = this.IndexOf(item);
            UpdateVisibilityFromExpansion(index);

            if (beginInit)
            {
                try { dataTreeGrid.EndInit(); }
                catch (InvalidOperationException) { }
            }

            UpdateDisplayRowIndexesFromExpansion(index);
        }

        /// <summary>
        /// Does nothing unless the item is visible. Only visible items after it are renumbered, so
        /// hidden items keep their old ActualDisplayRowIndex.
        /// </summary>
        internal void UpdateDisplayRowIndexesFromExpansion(int index)
        {
            if (index < 0 || index >= this.Count) return;

            var item = this[index];
            if (item.IsVisible)
            {
                int displayRowIndex = item.ActualDisplayRowIndex + 1;
                while (++index < this.Count)
                {
                    item = this[index];
                    if (item.IsVisible)
                    {
                        if (item.DisplayRowIndex != null) item.ActualDisplayRowIndex = item.DisplayRowIndex.Value;
                        else item.ActualDisplayRowIndex = displayRowIndex++;
                    }
                }
            }
        }

        internal void UpdateVisibilityFromExpansion(int index)
        {
            if (index < 0 || index >= this.Count) return;

            var item = this[index];
            int indentation = item.Indentation;
            // desiredIndentation is the deepest level that may be shown. It starts one below the
            // item only if the item is visible; otherwise no descendant passes. A hidden
            // descendant sets hiddenIndentationSkip so that everything deeper stays hidden until
            // an item at or above that level appears. For example, under an expanded visible root
            // at 0, a collapsed child at 1 resets the limit to 1, which hides its children at 2
            // until the next sibling at 1.
            if (item.IsExpanded) // Just mark items proper visible as visible
            {
                int desiredIndentation = indentation;
                if (item.IsVisible) ++desiredIndentation;

                int hiddenIndentationSkip = int.MaxValue;

                while (++index < this.Count)
                {
                    item = this[index];
                    int itemIndentation = item.Indentation;
                    if (itemIndentation <= indentation) return;
                    if (item.IsHidden) hiddenIndentationSkip = itemIndentation;
                    else if (itemIndentation <= hiddenIndentationSkip) hiddenIndentationSkip = int.MaxValue;
                    bool isVisible = itemIndentation <= desiredIndentation && itemIndentation <= hiddenIndentationSkip;
                    bool newIsVisible = isVisible && !item.IsHidden;

                    if (newIsVisible != item.IsVisible)
                    {
                        item.IsVisible = newIsVisible;
                    }
                    if (isVisible)
                    {
                        desiredIndentation = itemIndentation + (item.IsExpanded ? 1 : 0);
                    }
                }
            }
            else
            {
                // A collapsed item hides every deeper item that follows it, stopping at the first
                // item not deeper than itself.
                while (++index < this.Count)
                {
                    item = this[index];
                    if (item.Indentation <= indentation) return;
                    if (item.IsVisible)
                    {
                        item.IsVisible = false;
                    }
                }
            }
        }

        private void Item_DisplayRowIndexChanged(object sender, EventArgs e)
        {
            var item = sender as ScheduleChartItem;
            if (item == null) return;

            // An explicit value wins. Clearing it recomputes only this item's row, not the rows of
            // the items after it.
            if (item.DisplayRowIndex != null)
                item.ActualDisplayRowIndex = item.DisplayRowIndex.Value;
            else item.ActualDisplayRowIndex = GetDisplayedRowIndex(item);
        }
        /// <summary>
        /// Scans managedItems back from the cached Index to the nearest visible item; for example,
        /// if that item is on row 6 the result is 7, and if there is none the result is 0.
        /// </summary>
        private int GetDisplayedRowIndex(ScheduleChartItem item)
        {
            int index = IndexOf(item);
            int displayedRowIndex = 0;
            for (int i = index; i-- > 0; )
            {
                ScheduleChartItem previousItem = this.managedItems[i];
                if (previousItem.IsVisible)
                {
                    displayedRowIndex = previousItem.ActualDisplayRowIndex + 1;
                    break;
                }
            }
            return displayedRowIndex;
        }
    }
}
