using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Implements linear and hierarchical utility methods for the parent schedule chart items collection behavior.
    /// </summary>
    public partial class ScheduleChartItemCollection
    {
        /// <summary>
        /// Gets the direct parent of the specified item based on its cached indentation.
        /// This means the closest item before it in the collection having inferior indentation value.
        /// </summary>
        /// <param name="item">The item whose direct parent should be obtained.</param>
        /// <returns>The direct parent item if exists; otherwise null value is returned.</returns>
        public ScheduleChartItem GetParent(ScheduleChartItem item)
        {
            return GetParent(IndexOf(item));
        }

        /// <summary>
        /// Gets the direct parent of the item at the specified position in collection based on the cached indentation of the located item.
        /// This means the closest item before the one from provided index having inferior indentation value.
        /// </summary>
        /// <param name="index">The zero-based index of the item whose direct parent should be obtained.</param>
        /// <returns>The direct parent item if exists; otherwise null value is returned.</returns>
        public ScheduleChartItem GetParent(int index)
        {
            return LinearHierarchyStructure.GetParent(this, index);
        }

        /// <summary>
        /// Gets all the parents of the specified item based on its cached indentation and yield returns them.
        /// This means all consecutive items before it in the collection having indentation value ranging from (incl.) its indentation - 1 to 0 (highest).
        /// </summary>
        /// <param name="item">The item whose all parents should be obtained.</param>
        /// <returns>All the parent items</returns>
        public IEnumerable<ScheduleChartItem> GetAllParents(ScheduleChartItem item)
        {
            return GetAllParents(IndexOf(item));
        }

        /// <summary>
        /// Gets all the parents of the item at the specified position in collection based on the cached indentation of the located item and yield returns them.
        /// This means all the consecutive items from the collection before the one from provided index having indentation value ranging from its indentation - 1 to 0 (highest).
        /// </summary>
        /// <param name="index">The zero-based index of the item whose all parents should be obtained.</param>
        /// <returns>All the parent items</returns>
        public IEnumerable<ScheduleChartItem> GetAllParents(int index)
        {
            return LinearHierarchyStructure.GetAllParents(this, index);
        }

        /// <summary>
        /// Gets the direct children of the specified item based on its cached indentation and yield returns them.
        /// This means the consecutive items after the specified one in the collection having higher indentation value.
        /// </summary>
        /// <param name="item">The item whose direct children should be obtained.</param>
        /// <returns>The direct children items.</returns>
        public IEnumerable<ScheduleChartItem> GetChildren(ScheduleChartItem item)
        {
            return GetChildren(IndexOf(item));
        }

        /// <summary>
        /// Gets the direct children of the item at the specified position in collection based on the cached indentation of the located item and yield returns them.
        /// This means the consecutive items after the one from provided index in the collection having higher indentation value.
        /// </summary>
        /// <param name="index">The zero-based index of the item whose direct children should be obtained.</param>
        /// <returns>The direct children items</returns>
        public IEnumerable<ScheduleChartItem> GetChildren(int index)
        {
            return LinearHierarchyStructure.GetChildren(this, index);
        }

        /// <summary>
        /// Gets all the children of the specified item based on its cached indentation and yield returns them.
        /// This means all consecutive items after it in the collection having indentation value bigger than its one.
        /// </summary>
        /// <param name="item">The item whose all children should be obtained.</param>
        /// <returns>All the children items</returns>
        public IEnumerable<ScheduleChartItem> GetAllChildren(ScheduleChartItem item)
        {
            return GetAllChildren(IndexOf(item));
        }

        /// <summary>
        /// Gets all the children of the item at the specified position in collection based on the cached indentation of the located item and yield returns them.
        /// This means all consecutive items after the one from provided index in the collection having indentation value bigger than its one.
        /// </summary>
        /// <param name="index">The zero-based index of the item whose all children should be obtained.</param>
        /// <returns>All the children items</returns>
        public IEnumerable<ScheduleChartItem> GetAllChildren(int index)
        {
            return LinearHierarchyStructure.GetAllChildren(this, index);
        }

        /// <summary>
        /// Gets all the hierarchy roots from the collection based on the cached indentation of the items and yield returns them.
        /// This means all items of collection having zero the highest indentation value possible.
        /// </summary>
        /// <returns>All the root items</returns>
        public IEnumerable<ScheduleChartItem> GetRoots()
        {
            for (int index = 0; index < Count; index++)
            {
                var item = this[index];
                // Only exactly 0 counts as a root here, whereas GetParent treats any indentation
                // of 0 or less as having no parent.
                if (item.Indentation == 0)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Gets all the items having children (thus could be expanded), such items are useful for many "Expand / Collapse all" actions.
        /// </summary>
        /// <returns>All the items that could be expanded</returns>
        public IEnumerable<ScheduleChartItem> GetExpandables()
        {
            for (int index = 0; index < Count; index++)
            {
                var item = this[index];
                // Uses the cached HasChildren set by UpdateHierarchy; nothing is recomputed here.
                if (item.HasChildren)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Gets all the leaves, the items without children.
        /// </summary>
        /// <returns>All the leaf items</returns>
        public IEnumerable<ScheduleChartItem> GetLeaves()
        {
            for (int index = 0; index < Count; index++)
            {
                var item = this[index];
                // Also uses the cached HasChildren, so an item counts as a leaf until
                // UpdateHierarchy marks it otherwise.
                if (!item.HasChildren)
                {
                    yield return item;
                }
            }
        }
    }

    /// <summary>
    /// Implements the hierarchy queries over a list of items ordered as a tree by their indentation, for the schedule chart and Gantt chart item collections.
    /// </summary>
    internal static class LinearHierarchyStructure
    {
        internal static T GetParent<T>(IList<T> items, int index) where T : DataTreeGridItem
        {
            // An invalid index, including -1 for an unmanaged item, gives null; items at
            // indentation 0 or less have no parent.
            if (index < 0 || index >= items.Count) return null;
            var item = items[index];
            int desiredIndentation = item.Indentation;
            if (desiredIndentation <= 0) return null;
            for (; index-- > 0; )
            {
                item = items[index];
                if (item.Indentation < desiredIndentation) return item;
                if (item.Indentation <= 0) break;
            }
            return null;
        }

        internal static IEnumerable<T> GetAllParents<T>(IList<T> items, int index) where T : DataTreeGridItem
        {
            if (index >= 0 && index < items.Count)
            {
                var item = items[index];
                int indentation = item.Indentation;
                if (indentation > 0)
                {
                    // Each parent found lowers the level sought, so parents come nearest first:
                    // from an item at 3 after items at 0, 1 and 2, it yields 2, 1, then 0.
                    for (; index-- > 0; )
                    {
                        item = items[index];
                        if (item.Indentation < indentation)
                        {
                            yield return item;
                            indentation = item.Indentation;
                        }
                        if (item.Indentation <= 0) break;
                    }
                }
            }
        }

        internal static IEnumerable<T> GetChildren<T>(IList<T> items, int index) where T : DataTreeGridItem
        {
            if (index >= 0 && index < items.Count)
            {
                var item = items[index];
                int indentation = item.Indentation;
                if (indentation >= 0)
                {
                    // The scan ends at the first item that is not deeper, so only the contiguous
                    // block is considered.
                    for (; ++index < items.Count; )
                    {
                        item = items[index];
                        if (item.Indentation <= indentation) break;
                        // Only items exactly one level deeper count; an item at 2 directly under
                        // one at 0 is not returned.
                        if (item.Indentation == indentation + 1) yield return item;
                    }
                }
            }
        }

        internal static IEnumerable<T> GetAllChildren<T>(IList<T> items, int index) where T : DataTreeGridItem
        {
            if (index >= 0 && index < items.Count)
            {
                var item = items[index];
                int indentation = item.Indentation;
                if (indentation >= 0)
                {
                    for (; ++index < items.Count; )
                    {
                        item = items[index];
                        if (item.Indentation <= indentation) break;
                        yield return item;
                    }
                }
            }
        }
    }
}
