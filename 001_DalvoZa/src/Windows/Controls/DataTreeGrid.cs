using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Data grid that shows a list of DataTreeGridItem objects as a tree: the first column shows each item's content indented by its
    /// indentation, with an expand/collapse toggle on items having children, and the children of collapsed items are not shown.
    /// </summary>
    public class DataTreeGrid : DataGrid
    {
        static DataTreeGrid()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataTreeGrid), new FrameworkPropertyMetadata(typeof(DataTreeGrid)));
        }

        /// <summary>
        /// Initializes the grid with its first column, whose cell template comes from the theme (ContentCellTemplate resource of Generic.xaml).
        /// Further columns can be added to Columns; their cells have the DataTreeGridItem as data context (e.g. bind to Tag.SomeMember).
        /// </summary>
        public DataTreeGrid()
        {
            Columns.Add(new DataGridTemplateColumn
            {
                Header = "Content",
                CellTemplate = (DataTemplate)FindResource(new ComponentResourceKey(typeof(DataTreeGrid), "ContentCellTemplate"))
            });
        }

        /// <summary>
        /// Gets or sets the items shown as tree rows, such as the collection returned by NodeItemsConverter.
        /// The grid keeps their Index, HasChildren, IsVisible and DataTreeGrid values up to date and shows only the visible ones.
        /// </summary>
        public new ObservableCollection<DataTreeGridItem> Items { get { return (ObservableCollection<DataTreeGridItem>)GetValue(ItemsProperty); } set { SetValue(ItemsProperty, value); } }
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(ObservableCollection<DataTreeGridItem>), typeof(DataTreeGrid),
            new PropertyMetadata(null, OnItemsChanged));
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = d as DataTreeGrid;
            if (grid == null)
                return;
            var oldItems = e.OldValue as ObservableCollection<DataTreeGridItem>;
            if (oldItems != null)
                oldItems.CollectionChanged -= grid.Items_CollectionChanged;
            grid.UpdateManagedItems();
            var items = e.NewValue as ObservableCollection<DataTreeGridItem>;
            if (items == null)
            {
                grid.ItemsSource = null;
                return;
            }
            items.CollectionChanged += grid.Items_CollectionChanged;
            // The view shows only visible items, and live filtering adds and removes rows as IsVisible changes.
            var view = new ListCollectionView(items) { Filter = item => ((DataTreeGridItem)item).IsVisible, IsLiveFiltering = true };
            view.LiveFilteringProperties.Add("IsVisible");
            grid.ItemsSource = view;
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateManagedItems();
        }

        private readonly List<DataTreeGridItem> managedItems = new List<DataTreeGridItem>();
        /// <summary>
        /// Detaches the items taken on before and takes on the current ones, then updates the hierarchy values of all of them.
        /// </summary>
        private void UpdateManagedItems()
        {
            foreach (var item in managedItems)
            {
                item.HierarchyChanged -= Item_TreeChanged;
                item.ExpansionChanged -= Item_TreeChanged;
                item.PropertyChanged -= Item_PropertyChanged;
                if (item.DataTreeGrid == this)
                    item.DataTreeGrid = null;
            }
            managedItems.Clear();
            if (Items == null)
                return;
            foreach (var item in Items)
            {
                item.DataTreeGrid = this;
                item.HierarchyChanged += Item_TreeChanged;
                item.ExpansionChanged += Item_TreeChanged;
                item.PropertyChanged += Item_PropertyChanged;
                managedItems.Add(item);
            }
            UpdateHierarchy();
        }

        private void Item_TreeChanged(object sender, EventArgs e)
        {
            UpdateHierarchy();
        }
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsHidden")
                UpdateHierarchy();
        }

        /// <summary>
        /// Sets Index, HasChildren and IsVisible of every item from the order, indentation, expansion and IsHidden values of the items:
        /// an item's parent is the closest preceding item having a lower indentation, and an item is visible when it is not hidden and
        /// its parent, if any, is expanded and visible.
        /// </summary>
        private void UpdateHierarchy()
        {
            var items = Items;
            // Ancestors of the current item, the closest on top, with strictly growing indentation.
            var parents = new Stack<DataTreeGridItem>();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                item.Index = i;
                item.HasChildren = i + 1 < items.Count && items[i + 1].Indentation > item.Indentation;
                item.UpdateIsActuallyCollapsible();
                while (parents.Count > 0 && parents.Peek().Indentation >= item.Indentation)
                    parents.Pop();
                var parent = parents.Count > 0 ? parents.Peek() : null;
                item.IsVisible = (parent == null || parent.IsExpanded && parent.IsVisible) && !item.IsHidden;
                parents.Push(item);
            }
        }
    }
}
