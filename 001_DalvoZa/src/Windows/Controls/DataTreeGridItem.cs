using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents a row of a DataTreeGrid: its content, its indentation level and its expansion state.
    /// HasChildren, IsVisible and Index are set by the owner of the list that holds the item.
    /// </summary>
    public class DataTreeGridItem : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the content displayed in the first column.
        /// </summary>
        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(DataTreeGridItem),
            new PropertyMetadata(null, OnManagedPropertyChanged));

        /// <summary>
        /// Gets or sets the hierarchy level of the item (0 for a root); an item is the child of the closest preceding item having a lower indentation.
        /// </summary>
        public int Indentation { get { return (int)GetValue(IndentationProperty); } set { SetValue(IndentationProperty, value); } }
        public static readonly DependencyProperty IndentationProperty = DependencyProperty.Register("Indentation", typeof(int), typeof(DataTreeGridItem),
            new PropertyMetadata(0, OnManagedPropertyChanged));

        /// <summary>
        /// Gets or sets a value indicating whether the children of the item are shown.
        /// </summary>
        public bool IsExpanded { get { return (bool)GetValue(IsExpandedProperty); } set { SetValue(IsExpandedProperty, value); } }
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(DataTreeGridItem),
            new PropertyMetadata(true, OnManagedPropertyChanged));

        private static void OnManagedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as DataTreeGridItem;
            if (item == null)
                return;
            item.OnPropertyChanged(e.Property.Name);
            item.OnManagedDependencyPropertyChanged(e);
        }

        /// <summary>
        /// Called after each change of a user data dependency property; raises HierarchyChanged for Indentation and ExpansionChanged for IsExpanded.
        /// </summary>
        public virtual void OnManagedDependencyPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == IndentationProperty && HierarchyChanged != null)
                HierarchyChanged(this, EventArgs.Empty);
            if (e.Property == IsExpandedProperty && ExpansionChanged != null)
                ExpansionChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when the indentation of the item changes.
        /// </summary>
        public event EventHandler HierarchyChanged;
        /// <summary>
        /// Occurs when the item is expanded or collapsed.
        /// </summary>
        public event EventHandler ExpansionChanged;

        private bool isVisible = true;
        /// <summary>
        /// Gets or sets a value indicating whether the item is shown, i.e. all its parents are expanded and visible and the item is not hidden.
        /// </summary>
        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (value == isVisible)
                    return;
                isVisible = value;
                OnVisibilityChanged();
            }
        }
        /// <summary>
        /// Called when IsVisible changes; raises PropertyChanged for IsVisible.
        /// </summary>
        protected virtual void OnVisibilityChanged()
        {
            OnPropertyChanged("IsVisible");
        }

        private bool hasChildren;
        /// <summary>
        /// Gets or sets a value indicating whether the next item of the list is indented more than this one.
        /// </summary>
        public bool HasChildren
        {
            get { return hasChildren; }
            set
            {
                if (value == hasChildren)
                    return;
                hasChildren = value;
                OnPropertyChanged("HasChildren");
            }
        }

        private bool isActuallyCollapsible;
        /// <summary>
        /// Gets a value indicating whether the expand/collapse toggle of the item is shown, as last computed by UpdateIsActuallyCollapsible.
        /// </summary>
        public bool IsActuallyCollapsible { get { return isActuallyCollapsible; } }
        /// <summary>
        /// Recomputes IsActuallyCollapsible from HasChildren; called by the owner of the list after it sets HasChildren.
        /// </summary>
        public void UpdateIsActuallyCollapsible()
        {
            if (isActuallyCollapsible == HasChildren)
                return;
            isActuallyCollapsible = HasChildren;
            OnPropertyChanged("IsActuallyCollapsible");
        }

        private bool isHidden;
        /// <summary>
        /// Gets or sets a value indicating whether the item and its children are kept out of view regardless of expansion.
        /// </summary>
        public bool IsHidden
        {
            get { return isHidden; }
            set
            {
                if (value == isHidden)
                    return;
                isHidden = value;
                OnPropertyChanged("IsHidden");
            }
        }

        /// <summary>
        /// Gets or sets the position of the item in the list of its owner.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets an arbitrary object, such as the source object that the item was converted from.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Gets the DataTreeGrid that shows the item, if any.
        /// </summary>
        public DataTreeGrid DataTreeGrid { get; internal set; }

        /// <summary>
        /// Gets all the parents of the item in the items of its DataTreeGrid, the closest first.
        /// </summary>
        public virtual IEnumerable<DataTreeGridItem> AllParents
        {
            get
            {
                var items = DataTreeGrid == null ? null : DataTreeGrid.Items;
                if (items == null)
                    yield break;
                int indentation = Indentation;
                for (int i = Index; i-- > 0 && indentation > 0; )
                {
                    var item = items[i];
                    if (item.Indentation < indentation)
                    {
                        yield return item;
                        indentation = item.Indentation;
                    }
                }
            }
        }

        /// <summary>
        /// Gets all the children of the item in the items of its DataTreeGrid: the consecutive following items that are indented more.
        /// </summary>
        public virtual IEnumerable<DataTreeGridItem> AllChildren
        {
            get
            {
                var items = DataTreeGrid == null ? null : DataTreeGrid.Items;
                if (items == null)
                    yield break;
                for (int i = Index + 1; i < items.Count && items[i].Indentation > Indentation; i++)
                    yield return items[i];
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
