/*
 * Turns a collection of arbitrary resource objects into an ObservableCollection of
 * ScheduleChartItem, reading and writing the objects' public properties by reflection through the
 * configured member names. Each schedule item keeps its source object in Tag. Its GanttChartItems
 * are bound to the resource's assigned-tasks member through a TaskItemsConverter built from the
 * task settings. Target collection and Content edits are written back to the source when
 * UpdateSourceOnTargetChanges is set, and source collection and content changes are replayed onto
 * the target when UpdateTargetOnSourceChanges is set. Two flags stop each direction from echoing
 * the other, and all settings are frozen by the first Convert call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Collections.Specialized;
using System.Reflection;

namespace DalvoZa.Windows.Controls
{
    /// <summary>Represents the convert method for resource items.</summary>    
    public class ResourceItemsConverter : IValueConverter
    {
        private const string conversionInitializedExceptionMessage = "Settings cannot be modified at this time because data conversion has already been initialized.";

        /// <summary>
        /// Names of public instance properties looked up by reflection; a null or empty name makes
        /// reads return the default value and writes do nothing.
        /// </summary>
        private string contentMember;
        private string assignedTasksMember;
        private string taskContentMember;
        private string taskStartMember;
        private string taskFinishMember;
        private string taskCompletedFinishMember;
        private string taskAssignmentsContentMember;
        /// <summary>
        /// Starts false, unlike updateSourceOnTargetChanges, which starts true.
        /// </summary>
        private bool updateTargetOnSourceChanges;
        /// <summary>
        /// True while a target change is being written to the source; the source handlers then
        /// return early so the write is not copied back into the target.
        /// </summary>
        private bool isDuringInternalSourceUpdate;
        /// <summary>
        /// True while a source change is being applied to the target; the target handlers then
        /// return early.
        /// </summary>
        private bool isDuringInternalTargetUpdate;
        /// <summary>
        /// Set by the first Convert call; from then on every setter throws through
        /// ValidateConversionState.
        /// </summary>
        private bool isConversionInitialized;
        /// <summary>
        /// Created once, on the first Convert, from the settings as they are then; because settings
        /// are frozen afterwards, it stays consistent with later conversions.
        /// </summary>
        private TaskItemsConverter taskItemsConverter;

        /// <summary>Gets or sets the name of the member that provides the content of resource items.</summary>
        public string ContentMember
        {
            get { return this.contentMember; }
            set
            {
                this.ValidateConversionState();
                this.contentMember = value;
            }
        }

        /// <summary>Gets or sets the name of the member that provides the assigned tasks of resource items.</summary>
        public string AssignedTasksMember
        {
            get { return this.assignedTasksMember; }
            set
            {
                this.ValidateConversionState();
                this.assignedTasksMember = value;
            }
        }

        /// <summary>Gets or sets the name of the member that provides the content of task items.</summary>
        public string TaskContentMember
        {
            get { return this.taskContentMember; }
            set
            {
                this.ValidateConversionState();
                this.taskContentMember = value;
            }
        }

        /// <summary>Gets or sets the name of the member that provides the start of task items.</summary>
        public string TaskStartMember
        {
            get { return this.taskStartMember; }
            set
            {
                this.ValidateConversionState();
                this.taskStartMember = value;
            }
        }

        /// <summary>Gets or sets the name of the member that provides the finish of task items.</summary>
        public string TaskFinishMember
        {
            get { return this.taskFinishMember; }
            set
            {
                this.ValidateConversionState();
                this.taskFinishMember = value;
            }
        }

        /// <summary>Gets or sets the name of the member that provides the completed finish of task items.</summary>
        public string TaskCompletedFinishMember
        {
            get { return this.taskCompletedFinishMember; }
            set
            {
                this.ValidateConversionState();
                this.taskCompletedFinishMember = value;
            }
        }

        /// <summary>Gets or sets the name of the member that provides the assignments content of task items.</summary>
        public string TaskAssignmentsContentMember
        {
            get { return this.taskAssignmentsContentMember; }
            set
            {
                this.ValidateConversionState();
                this.taskAssignmentsContentMember = value;
            }
        }

        /// <summary>Gets or sets a value indicating whether the source is updated when the target changes.</summary>
        public bool UpdateSourceOnTargetChanges
        {
            get { return this.updateSourceOnTargetChanges; }
            set
            {
                this.ValidateConversionState();
                this.updateSourceOnTargetChanges = value;
            }
        }

        /// <summary>Gets or sets a value indicating whether the target is updated when the source changes.</summary>
        public bool UpdateTargetOnSourceChanges
        {
            get { return this.updateTargetOnSourceChanges; }
            set
            {
                this.ValidateConversionState();
                this.updateTargetOnSourceChanges = value;
            }
        }

        /// <summary>
        /// Every setter calls this before assigning, so settings can change only before the first
        /// conversion.
        /// </summary>
        private void ValidateConversionState()
        {
            if (this.isConversionInitialized)
                throw new InvalidOperationException(conversionInitializedExceptionMessage);
        }

        /// <summary>Converts data to the specified target type.</summary>
        /// <param name="value">The value to be converted.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">The parameter for the conversion.</param>
        /// <param name="culture">The culture for the conversion.</param>
        /// <returns>The converted data.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!this.isConversionInitialized)
                this.isConversionInitialized = true;

            if (this.taskItemsConverter == null)
                this.taskItemsConverter = new TaskItemsConverter { UpdateSourceOnTargetChanges = this.updateSourceOnTargetChanges, UpdateTargetOnSourceChanges = this.updateTargetOnSourceChanges, ContentMember = this.taskContentMember, StartMember = this.taskStartMember, FinishMember = this.taskFinishMember, CompletedFinishMember = this.taskCompletedFinishMember, AssignmentsContentMember = this.taskAssignmentsContentMember };
            // A value that is not IEnumerable becomes null and converts to null.
            var dataContext = value as IEnumerable; // want to be able to update it when changes occur
            // Detaching any earlier tracking of this collection removes its cachedConversions
            // entry first, so the Add in InitializeSourceChangeHandling does not meet a duplicate
            // key when the same collection is converted again.
            this.FinalizeSourceChangeHandling(dataContext);
            var target = this.GetTarget(dataContext);
            // Tracking comes after the target exists because source items are paired with target
            // items by position.
            this.InitializeSourceChangeHandling(dataContext, target);
            return target;
        }

        private bool updateSourceOnTargetChanges = true;

        private ObservableCollection<ScheduleChartItem> GetTarget(IEnumerable dataContext)
        {
            if (dataContext == null)
                return null;
            return this.GetScheduleChartItemCollection(dataContext);
        }

        /// <summary>
        /// Items are inserted in enumeration order, so target index i holds source item i, which
        /// the index-based sync relies on. Bindings are set only once every item is in place.
        /// </summary>
        private ObservableCollection<ScheduleChartItem> GetScheduleChartItemCollection(IEnumerable dataContext)
        {
            var scheduleChartItems = new ObservableCollection<ScheduleChartItem>();

            int index = 0;
            foreach (var customScheduleChartItem in dataContext)
                this.InsertScheduleChartItem(scheduleChartItems, index++, customScheduleChartItem);

            foreach (var scheduleChartItem in scheduleChartItems)
                this.SetGanttChartItems(scheduleChartItem);

            // The handler captures dataContext, so target edits always go to the collection
            // converted here.
            if (this.UpdateSourceOnTargetChanges)
                scheduleChartItems.CollectionChanged += delegate(object sender, NotifyCollectionChangedEventArgs e)
                {
                    if (this.isDuringInternalTargetUpdate)
                        return;
                    // Set before touching the source so SourceCollection_CollectionChanged and
                    // SourceItem_PropertyChanged ignore the changes this handler makes.
                    this.isDuringInternalSourceUpdate = true;
                    try
                    {
                        // Remove, Replace and Move carry OldItems: their handlers are detached and
                        // the same range is removed from the source; Replace and Move then insert
                        // their NewItems below.
                        if (e.OldItems != null)
                        {
                            foreach (ScheduleChartItem scheduleChartItem in e.OldItems)
                            {
                                scheduleChartItem.PropertyChanged -= Item_PropertyChanged;
                                this.FinalizeSourceItemChangeHandling(scheduleChartItem.Tag);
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
                            // Inserting first matters: InsertCustomScheduleChartItems points each
                            // Tag at the source object it creates or reuses, and the handlers
                            // attached next work through that Tag.
                            this.InsertCustomScheduleChartItems(dataContext, e.NewStartingIndex, e.NewItems);
                            foreach (ScheduleChartItem scheduleChartItem in e.NewItems)
                            {
                                scheduleChartItem.PropertyChanged += Item_PropertyChanged;
                                if (this.UpdateTargetOnSourceChanges)
                                    this.InitializeSourceItemChangeHandling(scheduleChartItem.Tag, scheduleChartItem);
                            }
                        }
                    }
                    finally
                    {
                        // Cleared in finally, so a failing reflection call does not leave the
                        // source handlers muted.
                        this.isDuringInternalSourceUpdate = false;
                    }
                };

            return scheduleChartItems;
        }

        /// <summary>
        /// Tag is the only link from a schedule item back to its source object, and every sync path
        /// reads it.
        /// </summary>
        private void InsertScheduleChartItem(ObservableCollection<ScheduleChartItem> items, int index, object customScheduleChartItem)
        {
            var scheduleChartItem = new ScheduleChartItem { Content = GetValue<object>(customScheduleChartItem, this.ContentMember, null), Tag = customScheduleChartItem };
            items.Insert(index, scheduleChartItem);
            if (this.UpdateSourceOnTargetChanges)
                scheduleChartItem.PropertyChanged += Item_PropertyChanged;
        }

        private void SetGanttChartItems(ScheduleChartItem item)
        {
            var source = item.Tag;
            // With UpdateTargetOnSourceChanges off, the binding is OneTime, so later changes to
            // the assigned-tasks member are not picked up.
            BindingOperations.SetBinding(item, ScheduleChartItem.GanttChartItemsProperty, new Binding(this.AssignedTasksMember) { Source = source, Converter = this.taskItemsConverter, Mode = this.UpdateTargetOnSourceChanges ? BindingMode.OneWay : BindingMode.OneTime });
        }

        private void RemoveScheduleChartItem(ObservableCollection<ScheduleChartItem> items, int index)
        {
            // The handler is detached under the same condition under which InsertScheduleChartItem
            // attached it.
            var item = items[index];
            if (this.UpdateSourceOnTargetChanges)
                item.PropertyChanged -= Item_PropertyChanged;
            items.RemoveAt(index);
        }

        /// <summary>
        /// Only Content is written back, into ContentMember; changes to other properties of a
        /// schedule item are not copied to the source.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Skips changes that the source handlers themselves are applying.
            if (this.isDuringInternalTargetUpdate)
                return;
            this.isDuringInternalSourceUpdate = true;
            var item = sender as ScheduleChartItem;
            var source = item.Tag;
            switch (e.PropertyName)
            {
                case "Content":
                    SetValue<object>(source, this.ContentMember, item.Content);
                    break;
            }
            this.isDuringInternalSourceUpdate = false;
        }

        /// <summary>
        /// Acts only when the source is an IList whose type has exactly one generic argument, such
        /// as List&lt;T&gt;; otherwise it returns and the source is left unchanged.
        /// </summary>
        private void InsertCustomScheduleChartItems(IEnumerable dataContext, int index, IEnumerable items)
        {
            // Assumes having a collection
            var list = dataContext as IList;
            if (list == null)
                return;
            Type collectionType = list.GetType();
            Type[] arguments = collectionType.GetGenericArguments();
            if (arguments.Length != 1)
                return; // Method supports only typed collections - assumes having one generic parameter Type
            Type itemType = arguments[0];
            foreach (ScheduleChartItem scheduleChartItem in items)
            {
                // The existing Tag is reused only when its runtime type equals the element type
                // exactly; otherwise a new element is made with its parameterless constructor.
                var item = scheduleChartItem.Tag != null && scheduleChartItem.Tag.GetType() == itemType ? scheduleChartItem.Tag : Activator.CreateInstance(itemType);
                SetValue<object>(item, this.ContentMember, scheduleChartItem.Content);
                // The assigned-tasks collection is rebuilt from the schedule item's current
                // GanttChartItems.
                SetValue<IEnumerable>(item, this.AssignedTasksMember, GetCustomTaskItemCollection(itemType, this.AssignedTasksMember, scheduleChartItem.GanttChartItems));
                scheduleChartItem.Tag = item;
                // index++ keeps several new items in target order: starting at 2, they land at 2,
                // 3 and 4.
                list.Insert(index++, item);
            }
        }

        /// <summary>
        /// Same pattern for tasks: content, start, finish, completed finish and assignments content
        /// are copied into each element, and the task's Tag is pointed at it.
        /// </summary>
        private void InsertCustomTaskItems(IEnumerable dataContext, int index, IEnumerable items)
        {
            // Assumes having a collection
            var list = dataContext as IList;
            if (list == null)
                return;
            Type collectionType = list.GetType();
            Type[] arguments = collectionType.GetGenericArguments();
            if (arguments.Length != 1)
                return; // Method supports only typed collections - assumes having one generic parameter Type
            Type itemType = arguments[0];
            foreach (GanttChartItem task in items)
            {
                var item = task.Tag != null && task.Tag.GetType() == itemType ? task.Tag : Activator.CreateInstance(itemType);
                SetValue<object>(item, this.TaskContentMember, task.Content);
                SetValue<DateTime>(item, this.TaskStartMember, task.Start);
                SetValue<DateTime>(item, this.TaskFinishMember, task.Finish);
                SetValue<DateTime>(item, this.TaskCompletedFinishMember, task.CompletedFinish);
                SetValue<object>(item, this.TaskAssignmentsContentMember, task.AssignmentsContent);
                task.Tag = item;
                list.Insert(index++, item);
            }
        }

        private void RemoveCustomItems(IEnumerable dataContext, int index, int count)
        {
            // Assumes having a collection
            var list = dataContext as IList;
            if (list == null)
                return;
            // Removes from the top of the range down so lower indices stay valid: index 3 with
            // count 2 removes index 4, then 3.
            while (count-- > 0)
                list.RemoveAt(index + count);
        }

        /// <summary>
        /// Instantiates the member's declared property type, which must exist on the item type and
        /// have a parameterless constructor, then fills it with the tasks. A type that does not
        /// implement IList, or an empty member name, gives null.
        /// </summary>
        private IEnumerable GetCustomTaskItemCollection(Type customScheduleChartItemType, string tasksMember, IEnumerable items)
        {
            if (String.IsNullOrEmpty(tasksMember))
                return null;
            PropertyInfo pi = customScheduleChartItemType.GetProperty(tasksMember, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
            Type collectionType = pi.PropertyType;
            var list = Activator.CreateInstance(collectionType) as IList;
            if (list == null)
                return null;
            this.InsertCustomTaskItems(list, 0, items);
            return list;
        }

        /// <summary>
        /// The property must exist as a public instance property, and its value must cast to T.
        /// </summary>
        private static T GetValue<T>(object source, string member, T defaultValue)
        {
            if (String.IsNullOrEmpty(member))
                return defaultValue;
            Type type = source.GetType();
            PropertyInfo pi = type.GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
            return (T)pi.GetValue(source, null);
        }

        /// <summary>
        /// An empty member name makes this a no-op, so optional members can stay unset.
        /// </summary>
        private static void SetValue<T>(object target, string member, T value)
        {
            if (String.IsNullOrEmpty(member))
                return;
            Type type = target.GetType();
            PropertyInfo pi = type.GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty);
            pi.SetValue(target, value, null);
        }

        /// <summary>
        /// Maps each observed source collection to the target built from it, so the shared
        /// collection handler can find which target to update.
        /// </summary>
        private Dictionary<INotifyCollectionChanged, ObservableCollection<ScheduleChartItem>> cachedConversions = new Dictionary<INotifyCollectionChanged, ObservableCollection<ScheduleChartItem>>();

        private void FinalizeSourceChangeHandling(IEnumerable dataContext)
        {
            // Matches InitializeSourceChangeHandling, which attaches under the same flag, so
            // nothing is attached while the flag is off.
            if (!this.UpdateTargetOnSourceChanges)
                return;
            if (dataContext != null)
            {
                var sourceEnumerator = dataContext.GetEnumerator();
                while (sourceEnumerator.MoveNext())
                    this.FinalizeSourceItemChangeHandling(sourceEnumerator.Current);
            }
            var collection = dataContext as INotifyCollectionChanged;
            if (collection == null)
                return;
            collection.CollectionChanged -= this.SourceCollection_CollectionChanged;
            this.cachedConversions.Remove(collection);
        }

        private void InitializeSourceChangeHandling(IEnumerable dataContext, ObservableCollection<ScheduleChartItem> target)
        {
            if (!this.UpdateTargetOnSourceChanges)
                return;
            if (dataContext != null)
            {
                var sourceEnumerator = dataContext.GetEnumerator();
                var targetEnumerator = target.GetEnumerator();
                // Pairs items by position and stops at the end of the shorter sequence.
                while (sourceEnumerator.MoveNext() && targetEnumerator.MoveNext())
                    this.InitializeSourceItemChangeHandling(sourceEnumerator.Current, targetEnumerator.Current);
            }
            var collection = dataContext as INotifyCollectionChanged;
            if (collection != null)
            {
                // Dictionary.Add throws on a key already present; Convert removes the key first
                // through FinalizeSourceChangeHandling.
                this.cachedConversions.Add(collection, target);
                collection.CollectionChanged += this.SourceCollection_CollectionChanged;
            }
        }

        private void SourceCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.isDuringInternalSourceUpdate)
                return;
            // While this flag is set, the target CollectionChanged handler returns at once, so the
            // inserts and removals below are not written back to the source.
            this.isDuringInternalTargetUpdate = true;
            var collection = sender as INotifyCollectionChanged;
            var target = this.cachedConversions[collection];
            switch (e.Action)
            {
                // Items are inserted at consecutive indices from NewStartingIndex; bindings and
                // source tracking are added only after all are in place.
                case NotifyCollectionChangedAction.Add:
                    var newScheduleChartItems = new List<ScheduleChartItem>();
                    int newIndex = e.NewStartingIndex;
                    foreach (var newItem in e.NewItems)
                    {
                        this.InsertScheduleChartItem(target, newIndex, newItem);
                        newScheduleChartItems.Add(target[newIndex]);
                        newIndex++;
                    }
                    foreach (var newScheduleChartItem in newScheduleChartItems)
                        this.SetGanttChartItems(newScheduleChartItem);
                    foreach (var newScheduleChartItem in newScheduleChartItems)
                    {
                        var itemSource = newScheduleChartItem.Tag;
                        this.InitializeSourceItemChangeHandling(itemSource, newScheduleChartItem);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    int oldIndex = e.OldStartingIndex;
                    int oldEndIndex = oldIndex + e.OldItems.Count;
                    // Walks the removed range from the end: OldStartingIndex 2 with 3 items visits
                    // 4, 3 and 2, detaching each source object before removing its schedule item.
                    while (oldEndIndex-- > oldIndex)
                    {
                        var oldTag = target[oldEndIndex].Tag;
                        this.FinalizeSourceItemChangeHandling(oldTag);
                        this.RemoveScheduleChartItem(target, oldEndIndex);
                    }
                    break;
                // Replace, Move and Reset are not applied piece by piece: the whole target is
                // emptied from the end and rebuilt from the sender's current contents, as in the
                // first conversion.
                default:
                    int removeItemIndex = target.Count;
                    while (removeItemIndex-- > 0)
                    {
                        var oldTag = target[removeItemIndex].Tag;
                        this.FinalizeSourceItemChangeHandling(oldTag);
                        this.RemoveScheduleChartItem(target, removeItemIndex);
                    }

                    var dataContext = sender as IEnumerable;
                    int index = 0;
                    foreach (var customScheduleChartItem in dataContext)
                        this.InsertScheduleChartItem(target, index++, customScheduleChartItem);
                    foreach (var scheduleChartItem in target)
                        this.SetGanttChartItems(scheduleChartItem);
                    foreach (var newScheduleChartItem in target)
                    {
                        var itemSource = newScheduleChartItem.Tag;
                        this.InitializeSourceItemChangeHandling(itemSource, newScheduleChartItem);
                    }
                    break;
            }
            this.isDuringInternalTargetUpdate = false;
        }

        private void FinalizeSourceItemChangeHandling(object dataContext)
        {
            var itemContext = dataContext as INotifyPropertyChanged;
            if (itemContext != null)
            {
                itemContext.PropertyChanged -= this.SourceItem_PropertyChanged;
                // Also drops its mapping, so cachedConvertedItems no longer holds the schedule
                // item.
                this.cachedConvertedItems.Remove(itemContext);
            }
        }

        /// <summary>
        /// Maps each tracked source object to its schedule item, for lookup in
        /// SourceItem_PropertyChanged.
        /// </summary>
        private Dictionary<object, ScheduleChartItem> cachedConvertedItems = new Dictionary<object, ScheduleChartItem>();

        private void InitializeSourceItemChangeHandling(object dataContext, ScheduleChartItem item)
        {
            var itemContext = dataContext as INotifyPropertyChanged;
            if (itemContext != null)
            {
                // Removing first lets a source object be paired with a new schedule item without a
                // duplicate-key exception.
                this.cachedConvertedItems.Remove(itemContext);
                this.cachedConvertedItems.Add(itemContext, item);
                itemContext.PropertyChanged += this.SourceItem_PropertyChanged;
            }
        }

        private void SourceItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.isDuringInternalSourceUpdate)
                return;
            this.isDuringInternalTargetUpdate = true;
            var source = sender;
            // The sender must have been registered by InitializeSourceItemChangeHandling; only a
            // change to ContentMember is copied, into Content.
            var item = this.cachedConvertedItems[source];
            if (!String.IsNullOrEmpty(this.ContentMember) && e.PropertyName == this.ContentMember)
                item.Content = GetValue<object>(source, this.ContentMember, null);
            this.isDuringInternalTargetUpdate = false;
        }

        /// <summary>Converts back data a value to a source.</summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">The target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Returns the data to be converted back.</returns>
        /// <exception cref="System.NotSupportedException">Always thrown, as converting back is not supported.</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
