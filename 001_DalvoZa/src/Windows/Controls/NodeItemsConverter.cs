/*
 * Turns an arbitrary enumerable of objects into an ObservableCollection of DataTreeGridItem,
 * reading content, indentation and expanded state from the properties named by ContentMember,
 * IndentationMember and IsExpandedMember. After conversion it keeps both sides in step. Edits to
 * the produced items or their collection are written back to the source list and its objects. When
 * UpdateTargetOnSourceChanges is on, source collection and item notifications update the produced
 * items. Two flags break the loop that would form when one side's update raises events on the
 * other. All settings must be made before the first Convert call, after which their setters throw.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Data;
using System.Globalization;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Provides a converter for DataTreeGrid items.
    /// </summary>
    public class NodeItemsConverter : IValueConverter
    {
        /// <summary>
        /// These are property names on the source objects. A null or empty name means that value is
        /// never read or written, and a default is used.
        /// </summary>
        private string contentMember;
        private string indentationMember;
        private string isExpandedMember;

        /// <summary>
        /// Gets or sets a value that specifies the underlying source object path for the DataTreeGrid item content.
        /// </summary>
        public string ContentMember
        {
            get
            {
                return this.contentMember;
            }
            set
            {
                this.ValidateConversionState();
                this.contentMember = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies the underlying source object path for the DataTreeGrid item indentation.
        /// </summary>
        public string IndentationMember
        {
            get
            {
                return this.indentationMember;
            }
            set
            {
                this.ValidateConversionState();
                this.indentationMember = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies the underlying source object path for the DataTreeGrid item state (IsExpanded value).
        /// </summary>
        public string IsExpandedMember
        {
            get
            {
                return this.isExpandedMember;
            }
            set
            {
                this.ValidateConversionState();
                this.isExpandedMember = value;
            }
        }

        /// <summary>
        /// Defaults to true, so target edits are written back to the source unless this is turned
        /// off.
        /// </summary>
        private bool updateSourceOnTargetChanges = true;
        /// <summary>
        /// Gets or sets a value indicating whether the source should be modified when changes are produced in the target (DataTreeGrid control).
        /// This property is also used as basis for source-target relationship serialization.
        /// </summary>
        public bool UpdateSourceOnTargetChanges
        {
            get
            {
                return this.updateSourceOnTargetChanges;
            }
            set
            {
                this.ValidateConversionState();
                this.updateSourceOnTargetChanges = value;
            }
        }

        /// <summary>
        /// Defaults to false, so source notifications are ignored unless this is enabled.
        /// </summary>
        private bool updateTargetOnSourceChanges;
        /// <summary>
        /// Gets or sets a value indicating whether the target (DataTreeGrid control) should be modified when the source changes.
        /// This property is also used as basis for source-target relationship serialization.
        /// </summary>
        public bool UpdateTargetOnSourceChanges
        {
            get
            {
                return this.updateTargetOnSourceChanges;
            }
            set
            {
                this.ValidateConversionState();
                this.updateTargetOnSourceChanges = value;
            }
        }

        /// <summary>
        /// Maps each source item that raises PropertyChanged to the produced item it feeds, so
        /// SourceItem_PropertyChanged can find its target; keys use the source objects' own
        /// equality.
        /// </summary>
        private Dictionary<object, DataTreeGridItem> cachedConvertedItems = new Dictionary<object, DataTreeGridItem>();
        /// <summary>
        /// Maps each observed source collection to its produced collection so
        /// SourceCollection_CollectionChanged can find the target.
        /// </summary>
        private Dictionary<INotifyCollectionChanged, ObservableCollection<DataTreeGridItem>> cachedConversions = new Dictionary<INotifyCollectionChanged,ObservableCollection<DataTreeGridItem>>();
        // While making changes that involve cascaded updates, for preventing a stack overflow these flags are used for skipping change poll in one end when done from the other.
        private bool isDuringInternalSourceUpdate;
        private bool isDuringInternalTargetUpdate;
        /// <summary>
        /// Set on the first Convert and never cleared, which freezes all settings for the
        /// converter's lifetime.
        /// </summary>
        private bool isConversionInitialized;
        private const string conversionInitializedExceptionMessage = "Settings cannot be modified at this time because data conversion has already been initialized.";
        /// <summary>
        /// Every setter calls this, so member names and update directions cannot change after items
        /// have been built with them.
        /// </summary>
        private void ValidateConversionState()
        {
            if (this.isConversionInitialized)
                throw new InvalidOperationException(conversionInitializedExceptionMessage);
        }
        /// <summary>
        /// Converts a collection of custom DataTreeGrid items provided in an arbitrary object structure to a collection of DataTreeGridItem objects that can be used in the Items property of DataTreeGrid controls.
        /// </summary>
        /// <param name="value">The content collection to convert.</param>
        /// <param name="targetType">Null.</param>
        /// <param name="parameter">Null.</param>
        /// <param name="culture">Null.</param>
        /// <returns>Returns an ObservableCollection of DataTreeGridItem objects, or null if the input is not an IEnumerable object.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!this.isConversionInitialized)
                this.isConversionInitialized = true;

            // A value that is not IEnumerable becomes null here, and GetTarget then returns null.
            var dataContext = value as IEnumerable;
            // Detaching first means a second conversion of the same source collection does not
            // subscribe twice or hit a duplicate key when it is registered again below.
            this.FinalizeSourceChangeHandling(dataContext);
            var target = this.GetTarget(dataContext);
            // Item handlers are attached only after the target exists, because each source item is
            // paired with the produced item at the same position.
            this.InitializeSourceChangeHandling(dataContext, target);
            return target;
        }

        private ObservableCollection<DataTreeGridItem> GetTarget(IEnumerable dataContext)
        {
            if (dataContext == null)
                return null;
            return this.GetDataTreeGridItemCollection(dataContext);
        }

        /// <summary>
        /// Builds one produced item per source element in order, so indexes match between source
        /// and target.
        /// </summary>
        private ObservableCollection<DataTreeGridItem> GetDataTreeGridItemCollection(IEnumerable dataContext)
        {
            var items = new ObservableCollection<DataTreeGridItem>();
            var i = 0;
            foreach (var item in dataContext)
                this.InsertDataTreeGridItem(items, i++, item);
            // The handler captures dataContext, so target edits always go to the source this
            // collection was built from.
            if (this.UpdateSourceOnTargetChanges)
                items.CollectionChanged += (object sender, NotifyCollectionChangedEventArgs e) => {
                    if (this.isDuringInternalTargetUpdate)
                        return;
                    // While this flag is set, source-side notifications caused by the write-back
                    // are ignored.
                    this.isDuringInternalSourceUpdate = true;

                    // Removal runs before insertion, so a Replace with old and new items at the
                    // same index becomes remove then insert at that index.
                    if (e.OldItems != null)
                    {
                        foreach (DataTreeGridItem item in e.OldItems)
                        {
                            item.PropertyChanged -= this.Item_PropertyChanged;
                            this.FinalizeSourceItemChangeHandling(item.Tag);
                        }
                        this.RemoveCustomItems(dataContext, e.OldStartingIndex, e.OldItems.Count);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Reset && dataContext is IList)
                    {
                        // A cleared target carries no old items: the whole source list goes.
                        foreach (var item in (IList)dataContext)
                            this.FinalizeSourceItemChangeHandling(item);
                        this.RemoveCustomItems(dataContext, 0, ((IList)dataContext).Count);
                    }
                    if (e.NewItems != null)
                    {
                        // New source objects are created and inserted first, so item.Tag already
                        // points at them when the source handlers are attached below.
                        this.InsertCustomDataTreeGridItems(dataContext, e.NewStartingIndex, e.NewItems);
                        foreach (DataTreeGridItem item in e.NewItems)
                        {
                            item.PropertyChanged += this.Item_PropertyChanged;
                            if (this.UpdateTargetOnSourceChanges)
                                this.InitializeSourceItemChangeHandling(item.Tag, item);
                        }
                    }

                    this.isDuringInternalSourceUpdate = false;
                };
            return items;
        }

        /// <summary>
        /// Missing member names give defaults: null content, indentation 0, and expanded true.
        /// </summary>
        private void InsertDataTreeGridItem(ObservableCollection<DataTreeGridItem> items, int index, object customDataTreeGridItem)
        {
            var item = new DataTreeGridItem()
            {
                Content = GetValue<object>(customDataTreeGridItem, ContentMember, null),
                Indentation = GetValue<int>(customDataTreeGridItem, IndentationMember, 0),
                IsExpanded = GetValue<bool>(customDataTreeGridItem, IsExpandedMember, true),
                Tag = customDataTreeGridItem
            };
            items.Insert(index, item);
            if (this.UpdateSourceOnTargetChanges)
                item.PropertyChanged += Item_PropertyChanged;
        }
        /// <summary>
        /// Detaching before removal stops a removed item from writing to its source object later.
        /// </summary>
        private void RemoveDataTreeGridItem(ObservableCollection<DataTreeGridItem> items, int index)
        {
            var item = items[index];
            if (this.UpdateSourceOnTargetChanges)
                item.PropertyChanged -= Item_PropertyChanged;
            items.RemoveAt(index);
        }

        /// <summary>
        /// Writes one changed property of a produced item back to the source object held in its
        /// Tag; other property names are ignored.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.isDuringInternalTargetUpdate)
                return;
            this.isDuringInternalSourceUpdate = true;

            var item = sender as DataTreeGridItem;
            var dataContext = item.Tag;
            switch (e.PropertyName)
            {
                case "Content":
                    SetValue(dataContext, this.ContentMember, item.Content); break;
                case "Indentation":
                    SetValue(dataContext, this.IndentationMember, item.Indentation); break;
                case "IsExpanded":
                    SetValue(dataContext, this.IsExpandedMember, item.IsExpanded); break;
            }

            this.isDuringInternalSourceUpdate = false;
        }

        /// <summary>
        /// Works only when the source is an IList whose runtime type has exactly one generic
        /// argument, such as a List of some element type. That type needs a public parameterless
        /// constructor, or Activator throws. Each produced item gets a fresh source object filled
        /// from its values, stored in its Tag and inserted at consecutive indexes.
        /// </summary>
        private void InsertCustomDataTreeGridItems(IEnumerable dataContext, int index, IEnumerable items)
        {
            var list = dataContext as IList;
            if (list == null)
                return;
            var listType = list.GetType();
            var types = listType.GetGenericArguments();
            if (types.Length != 1)
                return;
            var type = types[0];

            foreach (DataTreeGridItem item in items)
            {
                var customDataTreeGridItem = Activator.CreateInstance(type);
                SetValue(customDataTreeGridItem, this.ContentMember, item.Content);
                SetValue(customDataTreeGridItem, this.IndentationMember, item.Indentation);
                SetValue(customDataTreeGridItem, this.IsExpandedMember, item.IsExpanded);
                item.Tag = customDataTreeGridItem;
                list.Insert(index++, customDataTreeGridItem);
            }
        }
        /// <summary>
        /// Removes from the last index down so earlier indexes do not shift; for example, index 2
        /// and count 3 remove positions 4, 3 and 2.
        /// </summary>
        private void RemoveCustomItems(IEnumerable dataContext, int index, int count)
        {
            var list = dataContext as IList;
            if (list == null)
                return;

            while (count-- > 0)
                list.RemoveAt(index + count);
        }

        /// <summary>
        /// Reads a public instance property by name through reflection. The result is cast to T, so
        /// the boxed value must be exactly that type; an indentation stored as long, for example,
        /// throws InvalidCastException. An unknown name gives a null PropertyInfo, and the next
        /// line throws.
        /// </summary>
        private static T GetValue<T>(object source, string member, T defaultValue)
        {
            if (string.IsNullOrEmpty(member))
                return defaultValue;
            var sourceType = source.GetType();
            var memberProperty = sourceType.GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            return (T)memberProperty.GetValue(source, null);
        }
        /// <summary>
        /// Writes a property the same way; a null or empty member name makes the write a no-op.
        /// </summary>
        private static void SetValue<T>(object target, string member, T value)
        {
            if (string.IsNullOrEmpty(member))
                return;
            var targetType = target.GetType();
            var memberProperty = targetType.GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
            memberProperty.SetValue(target, value, null);
        }

        /// <summary>
        /// Does nothing unless UpdateTargetOnSourceChanges is on. Otherwise it removes the item
        /// handlers and the collection handler and forgets the collection's target.
        /// </summary>
        private void FinalizeSourceChangeHandling(IEnumerable dataContext)
        {
            if (!this.UpdateTargetOnSourceChanges)
                return;

            if (dataContext != null)
                foreach (object item in dataContext)
                    this.FinalizeSourceItemChangeHandling(item);

            var sourceCollection = dataContext as INotifyCollectionChanged;
            if (sourceCollection != null)
            {
                sourceCollection.CollectionChanged -= SourceCollection_CollectionChanged;
                this.cachedConversions.Remove(sourceCollection);
            }
        }

        /// <summary>
        /// Pairs source and produced items position by position, stopping at the shorter sequence,
        /// then starts observing the source collection.
        /// </summary>
        private void InitializeSourceChangeHandling(IEnumerable dataContext, ObservableCollection<DataTreeGridItem> target)
        {
            if (!this.UpdateTargetOnSourceChanges)
                return;

            if (dataContext != null)
            {
                var enumerator = dataContext.GetEnumerator();
                var targetEnumerator = target.GetEnumerator();
                while (enumerator.MoveNext() && targetEnumerator.MoveNext()) 
                    InitializeSourceItemChangeHandling(enumerator.Current, targetEnumerator.Current);
            }

            var sourceCollection = dataContext as INotifyCollectionChanged;
            if (sourceCollection != null)
            {
                // Dictionary.Add throws if the collection is still registered; the finalize call
                // in Convert prevents that.
                this.cachedConversions.Add(sourceCollection, target);
                sourceCollection.CollectionChanged += SourceCollection_CollectionChanged;
            }
        }

        /// <summary>
        /// Mirrors a source collection change onto the produced collection found in
        /// cachedConversions.
        /// </summary>
        private void SourceCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.isDuringInternalSourceUpdate) // To prevent a possible stack overflow, this skips actions already done from the other end.
                return;
            this.isDuringInternalTargetUpdate = true;

            var source = sender as INotifyCollectionChanged;
            var target = this.cachedConversions[source];
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        var items = new List<DataTreeGridItem>();
                        var index = e.NewStartingIndex;
                        foreach (var newItem in e.NewItems)
                        {
                            // Items go in at increasing indexes from NewStartingIndex, matching
                            // their source positions. Their source handlers are attached only
                            // after all of them are in place.
                            this.InsertDataTreeGridItem(target, index, newItem);
                            items.Add(target[index]);
                            index++;
                        }
                        foreach (var targetItem in items)
                        {
                            var dataContextItem = targetItem.Tag;
                            this.InitializeSourceItemChangeHandling(dataContextItem, targetItem);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    {
                        var index = e.OldStartingIndex;
                        var toIndex = index + e.OldItems.Count;
                        // Walks down from the last removed index so each removal leaves the rest
                        // in place. Each source item is detached before its produced item goes.
                        while (toIndex-- > index)
                        {
                            var dataContextItem = target[toIndex].Tag;
                            this.FinalizeSourceItemChangeHandling(dataContextItem);
                            RemoveDataTreeGridItem(target, toIndex);
                        }
                    }
                    break;
                default: // Reset, replace or move
                    {
                        // Reset, Replace and Move are all handled by rebuilding: the target is
                        // emptied from the end, refilled from the whole source, and every item is
                        // observed again.
                        var index = target.Count;
                        while (index-- > 0)
                        {
                            var dataContextItem = target[index].Tag;
                            this.FinalizeSourceItemChangeHandling(dataContextItem);
                            this.RemoveDataTreeGridItem(target, index);
                        }
                        var collection = sender as IEnumerable;
                        var i = 0;
                        foreach (var item in collection)
                            this.InsertDataTreeGridItem(target, i++, item);
                        foreach (var targetItem in target)
                        {
                            var dataContextItem = targetItem.Tag;
                            this.InitializeSourceItemChangeHandling(dataContextItem, targetItem);
                        }
                    }
                    break;
            }

            this.isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Stops listening to one source item and drops its mapping; objects without
        /// INotifyPropertyChanged are ignored.
        /// </summary>
        private void FinalizeSourceItemChangeHandling(object dataContext)
        {
            var item = dataContext as INotifyPropertyChanged;
            if (item != null)
            {
                item.PropertyChanged -= SourceItem_PropertyChanged;
                this.cachedConvertedItems.Remove(item);
            }
        }
        private void InitializeSourceItemChangeHandling(object dataContext, DataTreeGridItem item)
        {
            var itemObject = dataContext as INotifyPropertyChanged;
            if (itemObject != null)
            {
                // Removing first lets the mapping be replaced instead of throwing on a duplicate
                // key. If the same source object appears twice, only the last produced item is
                // updated from it.
                this.cachedConvertedItems.Remove(itemObject);
                this.cachedConvertedItems.Add(itemObject, item);
                itemObject.PropertyChanged += SourceItem_PropertyChanged;
            }
        }
        /// <summary>
        /// Copies a changed source property to the mapped produced item by matching the event's
        /// property name against each configured member. Setting the item raises its own
        /// PropertyChanged, which Item_PropertyChanged skips because the target-update flag is set.
        /// </summary>
        private void SourceItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.isDuringInternalSourceUpdate) // To prevent a possible stack overflow, this skips actions that are already being done from the other end.
                return;
            this.isDuringInternalTargetUpdate = true;

            var dataContext = sender;
            var item = this.cachedConvertedItems[dataContext];
            if (!string.IsNullOrEmpty(this.ContentMember) && e.PropertyName == this.ContentMember)
                item.Content = GetValue<object>(dataContext, this.ContentMember, null);
            if (!string.IsNullOrEmpty(this.IndentationMember) && e.PropertyName == this.IndentationMember)
                item.Indentation = GetValue<int>(dataContext, this.IndentationMember, 0);
            if (!string.IsNullOrEmpty(this.IsExpandedMember) && e.PropertyName == this.IsExpandedMember)
                item.IsExpanded = GetValue<bool>(dataContext, this.IsExpandedMember, true);

            this.isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Converting back is not supported.
        /// </summary>
        /// <param name="value">The target DataTreeGrid items collection to convert.</param>
        /// <param name="targetType">Null.</param>
        /// <param name="parameter">Null.</param>
        /// <param name="culture">Null.</param>
        /// <returns>Always throws a NotSupportedException.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way; write-back happens through the change handlers instead.
            throw new NotSupportedException();
        }
    }
}
