/*
 * Builds an observable collection of Gantt chart items from any enumerable of source objects. Each
 * task and each of its predecessor links is read through public properties named by the string
 * settings, so the source types need no shared interface. Convert fixes the settings, creates one
 * chart item per source object with that object kept in Tag, and then resolves links by finding
 * the chart item whose Tag is the linked source object. When UpdateSourceOnTargetChanges is set,
 * chart collection and property events are written back into the source lists and objects through
 * reflection. When UpdateTargetOnSourceChanges is set, notifying source lists and objects are
 * followed the other way, with dictionaries mapping each source object or list to its chart
 * counterpart, and two flags keep the echoed events of one direction out of the other.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Data;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Implements IValueConverter, but only Convert does any work: it returns a live collection
    /// that event handlers keep in step with the source, and all settings must be assigned before
    /// the first Convert call.
    /// </summary>
    public class TaskItemsConverter : IValueConverter
    {
        private const string conversionInitializedExceptionMessage = "Settings cannot be modified at this time because data conversion has already been initialized.";

        /// <summary>
        /// Set while a chart-side change is being copied into the source objects; the source
        /// handlers return at once while it is set, so the source events raised by that copying are
        /// not copied back into the chart.
        /// </summary>
        private bool isDuringInternalSourceUpdate;
        /// <summary>
        /// Set while a source-side change is being copied into the chart items; the chart handlers
        /// return at once while it is set, so inserting or updating chart items during that copy is
        /// not written back to the source.
        /// </summary>
        private bool isDuringInternalTargetUpdate;
        /// <summary>
        /// Turned on by the first Convert call and never turned off; from then on every setter
        /// below throws through ValidateConversionState, because handlers already attached read
        /// these settings on each event.
        /// </summary>
        private bool isConversionInitialized;

        #region Properties

        /// <summary>
        /// Each string setting names a public instance property on the source task objects, or on
        /// the source link objects for the Predecessor settings; a null or empty name means the
        /// chart value takes its default when read and is not written back.
        /// </summary>
        private string contentMember;
        public string ContentMember
        {
            get { return contentMember; }
            set
            {
                ValidateConversionState();
                contentMember = value;
            }
        }

        private string indentationMember;
        public string IndentationMember
        {
            get { return indentationMember; }
            set
            {
                ValidateConversionState();
                indentationMember = value;
            }
        }

        private string isExpandedMember;
        public string IsExpandedMember
        {
            get { return isExpandedMember; }
            set
            {
                ValidateConversionState();
                isExpandedMember = value;
            }
        }

        private string startMember;
        public string StartMember
        {
            get { return startMember; }
            set
            {
                ValidateConversionState();
                startMember = value;
            }
        }

        private string finishMember;
        public string FinishMember
        {
            get { return finishMember; }
            set
            {
                ValidateConversionState();
                finishMember = value;
            }
        }

        private string completedFinishMember;
        public string CompletedFinishMember
        {
            get { return completedFinishMember; }
            set
            {
                ValidateConversionState();
                completedFinishMember = value;
            }
        }

        private string isMilestoneMember;
        public string IsMilestoneMember
        {
            get { return isMilestoneMember; }
            set
            {
                ValidateConversionState();
                isMilestoneMember = value;
            }
        }

        /// <summary>
        /// Names the property on a source task that holds its links as an enumerable; when the
        /// chart adds links to a task whose property is null, a new list is created from the
        /// property's declared type with Activator, so that type needs a public parameterless
        /// constructor and must implement IList.
        /// </summary>
        private string predecessorsMember;
        public string PredecessorsMember
        {
            get { return predecessorsMember; }
            set
            {
                ValidateConversionState();
                predecessorsMember = value;
            }
        }

        /// <summary>
        /// Names the property on a source link that holds the source task it depends on; that value
        /// is matched to a chart item by reference against each chart item's Tag, not by any key.
        /// </summary>
        private string predecessorItemMember;
        public string PredecessorItemMember
        {
            get { return predecessorItemMember; }
            set
            {
                ValidateConversionState();
                predecessorItemMember = value;
            }
        }

        private string predecessorDependencyTypeMember;
        public string PredecessorDependencyTypeMember
        {
            get { return predecessorDependencyTypeMember; }
            set
            {
                ValidateConversionState();
                predecessorDependencyTypeMember = value;
            }
        }

        private string predecessorLagMember;
        public string PredecessorLagMember
        {
            get { return predecessorLagMember; }
            set
            {
                ValidateConversionState();
                predecessorLagMember = value;
            }
        }

        private string assignmentsContentMember;
        public string AssignmentsContentMember
        {
            get { return assignmentsContentMember; }
            set
            {
                ValidateConversionState();
                assignmentsContentMember = value;
            }
        }

        private string baselineStartMember;
        public string BaselineStartMember
        {
            get { return baselineStartMember; }
            set
            {
                ValidateConversionState();
                baselineStartMember = value;
            }
        }

        private string baselineFinishMember;
        public string BaselineFinishMember
        {
            get { return baselineFinishMember; }
            set
            {
                ValidateConversionState();
                baselineFinishMember = value;
            }
        }

        private string wbsIndexStringMember;
        public string WbsIndexStringMember
        {
            get { return wbsIndexStringMember; }
            set
            {
                ValidateConversionState();
                wbsIndexStringMember = value;
            }
        }

        /// <summary>
        /// On by default: chart items and their link collections get handlers that copy edits back
        /// into the source objects and lists.
        /// </summary>
        private bool updateSourceOnTargetChanges = true;
        public bool UpdateSourceOnTargetChanges
        {
            get { return updateSourceOnTargetChanges; }
            set
            {
                ValidateConversionState();
                updateSourceOnTargetChanges = value;
            }
        }

        /// <summary>
        /// Off by default: source lists and objects are followed only when this is set and they
        /// implement INotifyCollectionChanged or INotifyPropertyChanged.
        /// </summary>
        private bool updateTargetOnSourceChanges = false;
        public bool UpdateTargetOnSourceChanges
        {
            get { return updateTargetOnSourceChanges; }
            set
            {
                ValidateConversionState();
                updateTargetOnSourceChanges = value;
            }
        }

        /// <summary>
        /// Guard called by every setter; throws InvalidOperationException with the message above
        /// once any conversion has happened.
        /// </summary>
        private void ValidateConversionState()
        {
            if (isConversionInitialized)
                throw new InvalidOperationException(conversionInitializedExceptionMessage);
        }
        #endregion

        #region Conversion members

        #region Member values conversion

        #region Forward conversion (source to target)
        /// <summary>
        /// Returns null when value is not an IEnumerable, otherwise a new chart collection on each
        /// call. Earlier tracking of the same source is dropped first, so that
        /// InitializeSourceChangeHandling can add its dictionary entries again without
        /// Dictionary.Add throwing on a duplicate key.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!isConversionInitialized)
                isConversionInitialized = true; // Note: Conversion Members cannot be modified anymore since all conversion has been initialized.

            // A non-enumerable value becomes null here; both tracking calls then skip their work,
            // and GetTarget returns null.
            var sourceDataContext = value as IEnumerable;

            FinalizeSourceChangeHandling(sourceDataContext);
            var target = GetTarget(sourceDataContext);
            InitializeSourceChangeHandling(sourceDataContext, target);

            return target;
        }

        private ObservableCollection<GanttChartItem> GetTarget(IEnumerable dataContext)
        {
            if (dataContext == null)
                return null;

            return GetGanttChartItemCollection(dataContext);
        }

        /// <summary>
        /// Builds the chart collection in two passes: first one chart item per source object in
        /// enumeration order, then the links of every item. The collection handler is attached only
        /// after both passes, so the inserts done here are not copied back into the source.
        /// </summary>
        private ObservableCollection<GanttChartItem> GetGanttChartItemCollection(IEnumerable dataContext)
        {
            var result = new ObservableCollection<GanttChartItem>();
            int index = 0;
            foreach (var customGanttChartItem in dataContext)
                InsertGanttChartItem(result, index++, customGanttChartItem);
            // A link may name a task that comes later in the source, e.g. task 0 depending on task
            // 3; GetGanttChartItem can find task 3 only once it is already in result.
            foreach (var item in result) // After all items are inserted
                SetGanttChartItemPredecessors(item, result);

            if (UpdateSourceOnTargetChanges)
            {
                // The handler reads dataContext, the list this collection was built from, and
                // mirrors chart edits there by index, so chart and source must keep the same
                // order.
                result.CollectionChanged += (sender, e) =>
                {
                    // Chart inserts made by SourceCollection_CollectionChanged arrive here while
                    // this flag is set and stop, so those items are neither pushed back into the
                    // source nor subscribed a second time.
                    if (isDuringInternalTargetUpdate)
                        return;
                    isDuringInternalSourceUpdate = true;

                    // Removals are applied before insertions, so a Replace, which carries both old
                    // and new items, first deletes the old source objects at OldStartingIndex and
                    // then inserts the new ones at NewStartingIndex.
                    if (e.OldItems != null)
                    {
                        foreach (GanttChartItem item in e.OldItems)
                        {
                            item.PropertyChanged -= Item_PropertyChanged;
                            FinalizeSourceItemChangeHandling(item.Tag);
                        }
                        RemoveCustomItems(dataContext, e.OldStartingIndex, e.OldItems.Count);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Reset && dataContext is IList)
                    {
                        // A cleared chart collection carries no old items: the whole source list
                        // goes.
                        foreach (var customGanttChartItem in (IList)dataContext)
                            FinalizeSourceItemChangeHandling(customGanttChartItem);
                        RemoveCustomItems(dataContext, 0, ((IList)dataContext).Count);
                    }
                    if (e.NewItems != null)
                    {
                        // InsertCustomGanttChartItems sets each new chart item's Tag to its source
                        // object, which the subscription steps below rely on.
                        InsertCustomGanttChartItems(dataContext, e.NewStartingIndex, e.NewItems);
                        foreach (GanttChartItem item in e.NewItems)
                        {
                            // Items added from the chart side did not pass through
                            // InsertGanttChartItem, so they get the write-back handler here.
                            item.PropertyChanged += Item_PropertyChanged;
                            if (UpdateTargetOnSourceChanges)
                                InitializeSourceItemChangeHandling(item.Tag, item, result);
                        }
                    }

                    isDuringInternalSourceUpdate = false;
                };
            }
            return result;
        }

        /// <summary>
        /// Reads each field through GetValue, falling back to the defaults when no member is
        /// configured. For example, with StartMember and FinishMember both empty, every task runs
        /// from today to tomorrow, one day long, expanded at indentation 0. Links are left out here
        /// and set later by SetGanttChartItemPredecessors.
        /// </summary>
        private void InsertGanttChartItem(ObservableCollection<GanttChartItem> items, int index, object customGanttChartItem)
        {
            var item = new GanttChartItem()
            {
                Content = GetValue(customGanttChartItem, ContentMember, null as object),
                Indentation = GetValue(customGanttChartItem, IndentationMember, 0),
                IsExpanded = GetValue(customGanttChartItem, IsExpandedMember, true),
                Start = GetValue(customGanttChartItem, StartMember, DateTime.Today),
                Finish = GetValue(customGanttChartItem, FinishMember, DateTime.Today.AddDays(1)),
                CompletedFinish = GetValue(customGanttChartItem, CompletedFinishMember, DateTime.Today),
                IsMilestone = GetValue(customGanttChartItem, IsMilestoneMember, false),
                AssignmentsContent = GetValue(customGanttChartItem, AssignmentsContentMember, null as object),
                BaselineStart = GetValue(customGanttChartItem, BaselineStartMember, null as DateTime?),
                BaselineFinish = GetValue(customGanttChartItem, BaselineFinishMember, null as DateTime?),
                WbsIndexString = GetValue(customGanttChartItem, WbsIndexStringMember, null as string),
                Tag = customGanttChartItem // Keep reference to underlying Predecessors collection used to resolve their references
            };
            items.Insert(index, item);
            // Attached after the initial values are set, so those values raise nothing back to the
            // source.
            if (UpdateSourceOnTargetChanges)
                item.PropertyChanged += Item_PropertyChanged;
        }

        /// <summary>
        /// Reads the task's link list through PredecessorsMember, using the source object stored in
        /// Tag at insertion, and builds a new PredecessorItemCollection resolved against items;
        /// with no member or a null list the task gets an empty collection.
        /// </summary>
        private void SetGanttChartItemPredecessors(GanttChartItem item, ObservableCollection<GanttChartItem> items)
        {
            var customGanttChartItem = item.Tag;
            item.Predecessors = GetPredecessorItemCollection(customGanttChartItem, GetValue(customGanttChartItem, PredecessorsMember, null as IEnumerable), items);
        }

        /// <summary>
        /// Detaches the write-back handler before removing the item, so a removed chart item no
        /// longer writes into its source object.
        /// </summary>
        private void RemoveGanttChartItem(ObservableCollection<GanttChartItem> items, int index)
        {
            var item = items[index];
            if (UpdateSourceOnTargetChanges)
                item.PropertyChanged -= Item_PropertyChanged;
            items.RemoveAt(index);
        }

        /// <summary>
        /// Copies one changed chart property into the source object held in Tag through SetValue;
        /// properties not listed in the switch, such as Predecessors, are not written back here,
        /// link edits going through the link collection handler instead.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (isDuringInternalTargetUpdate)
                return;
            isDuringInternalSourceUpdate = true;

            var item = sender as GanttChartItem;
            var customGanttChartItem = item.Tag;
            switch (e.PropertyName)
            {
                case "Content":
                    SetValue(customGanttChartItem, ContentMember, item.Content);
                    break;
                case "Indentation":
                    SetValue(customGanttChartItem, IndentationMember, item.Indentation);
                    break;
                case "IsExpanded":
                    SetValue(customGanttChartItem, IsExpandedMember, item.IsExpanded);
                    break;
                case "Start":
                    SetValue(customGanttChartItem, StartMember, item.Start);
                    break;
                case "Finish":
                    SetValue(customGanttChartItem, FinishMember, item.Finish);
                    break;
                case "CompletedFinish":
                    SetValue(customGanttChartItem, CompletedFinishMember, item.CompletedFinish);
                    break;
                case "IsMilestone":
                    SetValue(customGanttChartItem, IsMilestoneMember, item.IsMilestone);
                    break;
                case "AssignmentsContent":
                    SetValue(customGanttChartItem, AssignmentsContentMember, item.AssignmentsContent);
                    break;
                case "BaselineStart":
                    SetValue(customGanttChartItem, BaselineStartMember, item.BaselineStart);
                    break;
                case "BaselineFinish":
                    SetValue(customGanttChartItem, BaselineFinishMember, item.BaselineFinish);
                    break;
                case "WbsIndexString":
                    // Only a custom WBS index string reaches the source; otherwise null is stored.
                    SetValue(customGanttChartItem, WbsIndexStringMember, item.IsCustomWbsIndexString ? item.WbsIndexString : null);
                    break;
            }

            isDuringInternalSourceUpdate = false;
        }

        /// <summary>
        /// Builds the chart links for one task: ganttChartItemDataContext is the source task,
        /// dataContext its link list (possibly null), and ganttChartItems the collection each
        /// link's target is resolved in.
        /// </summary>
        private PredecessorItemCollection GetPredecessorItemCollection(object ganttChartItemDataContext, IEnumerable dataContext, ObservableCollection<GanttChartItem> ganttChartItems)
        {
            var result = new PredecessorItemCollection();
            if (dataContext != null)
            {
                int index = 0;
                foreach (var customPredecessorItem in dataContext)
                    InsertPredecessorItem(ganttChartItems, result, index++, customPredecessorItem);
            }

            if (UpdateSourceOnTargetChanges)
            {
                result.CollectionChanged += (sender, e) =>
                {
                    if (isDuringInternalTargetUpdate)
                        return;
                    isDuringInternalSourceUpdate = true;

                    if (e.OldItems != null)
                    {
                        // A task with no source link list has nothing to remove, so the event is
                        // dropped.
                        if (dataContext == null)
                        {
                            isDuringInternalSourceUpdate = false;
                            return;
                        }
                        foreach (PredecessorItem item in e.OldItems)
                        {
                            item.PropertyChanged -= PredecessorItem_PropertyChanged;
                            FinalizeSourcePredecessorItemChangeHandling(item.Tag);
                        }
                        RemoveCustomItems(dataContext, e.OldStartingIndex, e.OldItems.Count);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Reset && dataContext is IList)
                    {
                        // Cleared links carry no old items: the whole source list goes.
                        foreach (var customPredecessorItem in (IList)dataContext)
                            FinalizeSourcePredecessorItemChangeHandling(customPredecessorItem);
                        RemoveCustomItems(dataContext, 0, ((IList)dataContext).Count);
                    }
                    if (e.NewItems != null)
                    {
                        // Adding links to a task with no source list first creates one from the
                        // declared type of PredecessorsMember and stores it on the task; when any
                        // step on the way fails, the added links stay only in the chart.
                        if (dataContext == null)
                        {
                            if (string.IsNullOrEmpty(PredecessorsMember))
                            {
                                isDuringInternalSourceUpdate = false;
                                return;
                            }
                            var customGanttChartItemType = ganttChartItemDataContext.GetType();
                            var predecessorsProperty = customGanttChartItemType.GetProperty(PredecessorsMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
                            if (predecessorsProperty == null)
                            {
                                isDuringInternalSourceUpdate = false;
                                return;
                            }
                            var predecessorsCollectionType = predecessorsProperty.PropertyType;
                            // Assigning to the dataContext parameter changes the variable this
                            // lambda captured, so later events on this collection use the newly
                            // created list.
                            dataContext = Activator.CreateInstance(predecessorsCollectionType) as IList;
                            if (dataContext == null)
                            {
                                isDuringInternalSourceUpdate = false;
                                return;
                            }
                            SetValue(ganttChartItemDataContext, PredecessorsMember, dataContext);
                        }
                        InsertCustomPredecessorItems(dataContext, e.NewStartingIndex, e.NewItems);
                        foreach (PredecessorItem item in e.NewItems)
                        {
                            item.PropertyChanged += PredecessorItem_PropertyChanged;
                            // Source links are tracked only when source changes are followed, as
                            // on the task level.
                            if (UpdateTargetOnSourceChanges)
                                InitializeSourcePredecessorItemChangeHandling(item.Tag, item, ganttChartItems);
                        }
                    }

                    isDuringInternalSourceUpdate = false;
                };
            }
            return result;
        }

        /// <summary>
        /// Converts one source link. The target task is looked up among the chart items by the
        /// source object held in PredecessorItemMember, and a target that is not found leaves Item
        /// null. The other fields fall back to FinishStart with zero lag when their members are
        /// empty.
        /// </summary>
        private void InsertPredecessorItem(ObservableCollection<GanttChartItem> ganttChartItems, PredecessorItemCollection items, int index, object customPredecessorItem)
        {
            var item = new PredecessorItem()
            {
                Item = GetGanttChartItem(GetValue(customPredecessorItem, PredecessorItemMember, null as object), ganttChartItems),
                DependencyType = GetValue(customPredecessorItem, PredecessorDependencyTypeMember, DependencyType.FinishStart),
                Lag = GetValue(customPredecessorItem, PredecessorLagMember, TimeSpan.Zero),
                Tag = customPredecessorItem
            };
            items.Insert(index, item);
            if (UpdateSourceOnTargetChanges)
                item.PropertyChanged += PredecessorItem_PropertyChanged;
        }

        private void RemovePredecessorItem(ObservableCollection<PredecessorItem> items, int index)
        {
            var item = items[index];
            if (UpdateSourceOnTargetChanges)
                item.PropertyChanged -= PredecessorItem_PropertyChanged;
            items.RemoveAt(index);
        }

        /// <summary>
        /// Writes one changed chart link property into the source link held in Tag.
        /// </summary>
        private void PredecessorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (isDuringInternalTargetUpdate)
                return;
            isDuringInternalSourceUpdate = true;

            var item = sender as PredecessorItem;
            var customPredecessorItem = item.Tag;
            switch (e.PropertyName)
            {
                case "Item":
                    // The chart link points at a chart item, but the source link stores the source
                    // task, so the chart item's Tag is written; a null target stores null.
                    SetValue(customPredecessorItem, PredecessorItemMember, item.Item != null ? item.Item.Tag : null);
                    break;
                case "DependencyType":
                    SetValue(customPredecessorItem, PredecessorDependencyTypeMember, item.DependencyType);
                    break;
                case "Lag":
                    SetValue(customPredecessorItem, PredecessorLagMember, item.Lag);
                    break;
            }

            isDuringInternalSourceUpdate = false;
        }

        /// <summary>
        /// Creates or reuses source objects for chart items added on the chart side and inserts
        /// them into the source list from index on. Nothing happens unless the source is an IList
        /// whose runtime type has exactly one generic argument, which is taken as the item type.
        /// </summary>
        private void InsertCustomGanttChartItems(IEnumerable dataContext, int index, IEnumerable items)
        {
            var dataContextList = dataContext as IList;
            if (dataContextList == null)
                return;
            var customGanttChartItemCollectionType = dataContextList.GetType();
            // A type such as List<T> gives the single argument T; a non-generic list or a type
            // with two arguments stops here.
            var itemTypes = customGanttChartItemCollectionType.GetGenericArguments(); // Item type: TItem with IList<TItem> collection type
            if (itemTypes.Length != 1)
                return;
            var customGanttChartItemType = itemTypes[0];

            foreach (GanttChartItem item in items)
            {
                // The Tag is reused only when its runtime type equals the item type exactly;
                // otherwise, such as for a new chart item with no Tag, a new object is made with
                // the type's public parameterless constructor.
                var customGanttChartItem = item.Tag != null && item.Tag.GetType() == customGanttChartItemType ? item.Tag : Activator.CreateInstance(customGanttChartItemType); // Use Forward reference if set
                SetValue(customGanttChartItem, ContentMember, item.Content);
                SetValue(customGanttChartItem, IndentationMember, item.Indentation);
                SetValue(customGanttChartItem, IsExpandedMember, item.IsExpanded);
                SetValue(customGanttChartItem, StartMember, item.Start);
                SetValue(customGanttChartItem, FinishMember, item.Finish);
                SetValue(customGanttChartItem, CompletedFinishMember, item.CompletedFinish);
                SetValue(customGanttChartItem, IsMilestoneMember, item.IsMilestone);
                // The chart item's links are copied into a new list of the property's type, and
                // each link gets its own source object.
                SetValue(customGanttChartItem, PredecessorsMember, GetCustomPredecessorItemCollection(customGanttChartItemType, PredecessorsMember, item.Predecessors));
                SetValue(customGanttChartItem, AssignmentsContentMember, item.AssignmentsContent);
                SetValue(customGanttChartItem, BaselineStartMember, item.BaselineStart);
                SetValue(customGanttChartItem, BaselineFinishMember, item.BaselineFinish);
                SetValue(customGanttChartItem, WbsIndexStringMember, item.IsCustomWbsIndexString ? item.WbsIndexString : null);
                item.Tag = customGanttChartItem; // Keep Forward reference
                // Consecutive new items go to consecutive positions: two items with
                // NewStartingIndex 2 land at 2 and 3.
                dataContextList.Insert(index++, customGanttChartItem);
            }
        }

        /// <summary>
        /// Does for links what InsertCustomGanttChartItems does for tasks: each link's target is
        /// stored as its chart item's Tag, and the chart link keeps the source link in Tag.
        /// </summary>
        private void InsertCustomPredecessorItems(IEnumerable dataContext, int index, IEnumerable items)
        {
            var dataContextList = dataContext as IList;
            if (dataContextList == null)
                return;
            var customPredecessorCollectionType = dataContextList.GetType();
            var itemTypes = customPredecessorCollectionType.GetGenericArguments(); // Item type: TItem with IList<TItem> collection type
            if (itemTypes.Length != 1)
                return;
            var customPredecessorItemType = itemTypes[0];

            foreach (PredecessorItem item in items)
            {
                var customPredecessorItem = item.Tag != null && item.Tag.GetType() == customPredecessorItemType ? item.Tag : Activator.CreateInstance(customPredecessorItemType); // Use Forward reference if set
                SetValue(customPredecessorItem, PredecessorItemMember, item.Item != null ? item.Item.Tag : null);
                SetValue(customPredecessorItem, PredecessorDependencyTypeMember, item.DependencyType);
                SetValue(customPredecessorItem, PredecessorLagMember, item.Lag);
                item.Tag = customPredecessorItem; // Keep Forward reference
                dataContextList.Insert(index++, customPredecessorItem);
            }
        }

        /// <summary>
        /// Removes count entries starting at index, from the last one backwards so earlier
        /// positions stay valid: index 2 and count 3 remove positions 4, 3 and 2. A source that is
        /// not an IList is left unchanged.
        /// </summary>
        private void RemoveCustomItems(IEnumerable dataContext, int index, int count)
        {
            var dataContextList = dataContext as IList;
            if (dataContextList == null)
                return;
            while (count-- > 0)
                dataContextList.RemoveAt(index + count);
        }

        /// <summary>
        /// Returns a new source list holding copies of the given chart links, created from the
        /// declared type of the named property; returns null when no member is configured or the
        /// type does not produce an IList.
        /// </summary>
        private IEnumerable GetCustomPredecessorItemCollection(Type customGanttChartItemType, string predecessorsMember, IEnumerable items)
        {
            if (string.IsNullOrEmpty(predecessorsMember))
                return null;
            var predecessorsProperty = customGanttChartItemType.GetProperty(predecessorsMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            var predecessorsCollectionType = predecessorsProperty.PropertyType;
            var result = Activator.CreateInstance(predecessorsCollectionType) as IList;
            if (result == null)
                return null;
            InsertCustomPredecessorItems(result, 0, items);
            return result;
        }

        /// <summary>
        /// Matches by reference through object ==, so a distinct source object that is only equal
        /// by value is not found, and the link target becomes null.
        /// </summary>
        private GanttChartItem GetGanttChartItem(object customGanttChartItem, ObservableCollection<GanttChartItem> items)
        {
            return items.FirstOrDefault(i => i.Tag == customGanttChartItem);
        }

        /// <summary>
        /// Reads a public instance property by name through reflection. An empty member name yields
        /// defaultValue; a configured member returns the property's own value cast to T, so the
        /// property must hold a T.
        /// </summary>
        private static T GetValue<T>(object source, string member, T defaultValue)
        {
            if (string.IsNullOrEmpty(member))
                return defaultValue;
            var sourceType = source.GetType();
            var pi = sourceType.GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            return (T)pi.GetValue(source, null);
        }

        /// <summary>
        /// Writes a public instance property by name; with an empty member name the call does
        /// nothing, which is how unset settings are skipped on write-back.
        /// </summary>
        private static void SetValue<T>(object target, string member, T value)
        {
            if (string.IsNullOrEmpty(member))
                return;
            var sourceType = target.GetType();
            var pi = sourceType.GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
            pi.SetValue(target, value, null);
        }
        #endregion

        #region Source changes (source to target)

        /// <summary>
        /// Undoes source tracking for one source collection and its items: each item's property and
        /// link subscriptions and cache entries go first, then the collection's own handler and
        /// cache entry. Does nothing unless UpdateTargetOnSourceChanges is set.
        /// </summary>
        private void FinalizeSourceChangeHandling(IEnumerable dataContext)
        {
            if (!UpdateTargetOnSourceChanges)
                return;

            if (dataContext != null)
                foreach (var item in dataContext)
                    FinalizeSourceItemChangeHandling(item);

            var sourceNotificationList = dataContext as INotifyCollectionChanged;
            if (sourceNotificationList == null)
                return;

            sourceNotificationList.CollectionChanged -= SourceCollection_CollectionChanged;
            cachedConversions.Remove(sourceNotificationList);
        }

        /// <summary>
        /// Sets up source tracking after a conversion: each source item is paired with the chart
        /// item at the same position, and a notifying source collection is recorded with its chart
        /// collection so SourceCollection_CollectionChanged can find it.
        /// </summary>
        private void InitializeSourceChangeHandling(IEnumerable dataContext, ObservableCollection<GanttChartItem> target)
        {
            if (!UpdateTargetOnSourceChanges)
                return;

            if (dataContext != null)
            {
                // Source and target enumerables are assumed to be aligned/synced
                var sourceEnumerator = dataContext.GetEnumerator();
                var targetEnumerator = target.GetEnumerator();
                // Pairing stops when either sequence ends.
                while (sourceEnumerator.MoveNext() && targetEnumerator.MoveNext())
                    InitializeSourceItemChangeHandling(sourceEnumerator.Current, targetEnumerator.Current, target);
            }

            var sourceNotificationList = dataContext as INotifyCollectionChanged;
            if (sourceNotificationList == null)
                return;

            // Dictionary.Add throws on a key already present; the Finalize call made first in
            // Convert removes any entry for this same source.
            cachedConversions.Add(sourceNotificationList, target);
            sourceNotificationList.CollectionChanged += SourceCollection_CollectionChanged;
        }

        /// <summary>
        /// Applies a source collection change to the chart collection recorded in
        /// cachedConversions. Add and Remove are applied at their indexes; any other action, such
        /// as Reset, Replace or Move, rebuilds the whole chart collection from the current source.
        /// </summary>
        private void SourceCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isDuringInternalSourceUpdate)
                return;
            isDuringInternalTargetUpdate = true;

            var sourceNotificationList = sender as INotifyCollectionChanged;
            var target = cachedConversions[sourceNotificationList];
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // New chart items are gathered first, so their links are set only after the
                    // whole batch is in place and links between items of the same batch can
                    // resolve.
                    var addedItems = new System.Collections.Generic.List<GanttChartItem>();
                    int addIndex = e.NewStartingIndex;
                    foreach (object customGanttChartItem in e.NewItems)
                    {
                        InsertGanttChartItem(target, addIndex, customGanttChartItem);
                        addedItems.Add(target[addIndex]);
                        addIndex++;
                    }
                    foreach (var item in addedItems) // After all items are inserted
                        SetGanttChartItemPredecessors(item, target);
                    // Each added item is then tracked for its own property and link changes.
                    foreach (var item in addedItems)
                    {
                        var addedItem = item.Tag;
                        InitializeSourceItemChangeHandling(addedItem, item, target);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removal runs from the last index down, e.g. OldStartingIndex 2 with 3 items
                    // removes chart positions 4, 3 and 2, and each item's source tracking ends
                    // before the item leaves.
                    int removeFromIndex = e.OldStartingIndex;
                    int removeToIndex = removeFromIndex + e.OldItems.Count;
                    while (removeToIndex-- > removeFromIndex)
                    {
                        var removedItem = target[removeToIndex].Tag;
                        FinalizeSourceItemChangeHandling(removedItem);
                        RemoveGanttChartItem(target, removeToIndex);
                    }
                    break;
                default:
                    // The chart collection is emptied from the end, then refilled from the sender
                    // in enumeration order, with links resolved and tracking restored as in the
                    // first conversion.
                    int removeItemIndex = target.Count;
                    while (removeItemIndex-- > 0)
                    {
                        var removedItem = target[removeItemIndex].Tag;
                        FinalizeSourceItemChangeHandling(removedItem);
                        RemoveGanttChartItem(target, removeItemIndex);
                    }
                    int insertItemIndex = 0;
                    foreach (object customGanttChartItem in sender as IEnumerable)
                    {
                        InsertGanttChartItem(target, insertItemIndex, customGanttChartItem);
                        insertItemIndex++;
                    }
                    foreach (var item in target) // After all items are inserted
                        SetGanttChartItemPredecessors(item, target);
                    foreach (var item in target)
                    {
                        var addedItem = item.Tag;
                        InitializeSourceItemChangeHandling(addedItem, item, target);
                    }
                    break;
            }

            isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Ends tracking of one source task: first its link list, which is keyed by the task, then
        /// its property handler and its two cache entries. Objects without INotifyPropertyChanged
        /// were never tracked and are skipped.
        /// </summary>
        private void FinalizeSourceItemChangeHandling(object dataContext)
        {
            var sourceNotification = dataContext as INotifyPropertyChanged;
            if (sourceNotification == null)
                return;

            FinalizePredecessorSourceChangeHandling(sourceNotification);
            sourceNotification.PropertyChanged -= SourceItem_PropertyChanged;
            cachedConvertedItemCollections.Remove(sourceNotification);
            cachedConvertedItems.Remove(sourceNotification);
        }

        /// <summary>
        /// Tracks one source task that raises INotifyPropertyChanged, mapping it to its chart item
        /// and to the chart collection its links are resolved in.
        /// </summary>
        private void InitializeSourceItemChangeHandling(object dataContext, GanttChartItem item, ObservableCollection<GanttChartItem> items)
        {
            var sourceNotification = dataContext as INotifyPropertyChanged;
            if (sourceNotification == null)
                return;

            // Existing entries are removed first, so registering the same object again replaces
            // them instead of making Dictionary.Add throw.
            cachedConvertedItemCollections.Remove(sourceNotification);
            cachedConvertedItems.Remove(sourceNotification);
            cachedConvertedItems.Add(sourceNotification, item);
            cachedConvertedItemCollections.Add(sourceNotification, items);
            sourceNotification.PropertyChanged += SourceItem_PropertyChanged;

            InitializePredecessorSourceChangeHandling(sourceNotification, item, items);
        }

        /// <summary>
        /// Copies a changed source property into the chart item: e.PropertyName is compared with
        /// every configured member name, and only the matching value is read again, with the same
        /// defaults as InsertGanttChartItem.
        /// </summary>
        private void SourceItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (isDuringInternalSourceUpdate)
                return;
            isDuringInternalTargetUpdate = true;

            var customGanttChartItem = sender;
            var item = cachedConvertedItems[customGanttChartItem];
            var items = cachedConvertedItemCollections[customGanttChartItem];
            if (!string.IsNullOrEmpty(ContentMember) && e.PropertyName == ContentMember)
                item.Content = GetValue(customGanttChartItem, ContentMember, null as object);
            if (!string.IsNullOrEmpty(IndentationMember) && e.PropertyName == IndentationMember)
                item.Indentation = GetValue(customGanttChartItem, IndentationMember, 0);
            if (!string.IsNullOrEmpty(IsExpandedMember) && e.PropertyName == IsExpandedMember)
                item.IsExpanded = GetValue(customGanttChartItem, IsExpandedMember, true);
            if (!string.IsNullOrEmpty(StartMember) && e.PropertyName == StartMember)
                item.Start = GetValue(customGanttChartItem, StartMember, DateTime.Today);
            if (!string.IsNullOrEmpty(FinishMember) && e.PropertyName == FinishMember)
                item.Finish = GetValue(customGanttChartItem, FinishMember, DateTime.Today.AddDays(1));
            if (!string.IsNullOrEmpty(CompletedFinishMember) && e.PropertyName == CompletedFinishMember)
                item.CompletedFinish = GetValue(customGanttChartItem, CompletedFinishMember, DateTime.Today);
            if (!string.IsNullOrEmpty(IsMilestoneMember) && e.PropertyName == IsMilestoneMember)
                item.IsMilestone = GetValue(customGanttChartItem, IsMilestoneMember, false);
            // A new link list on the source task replaces the chart links entirely: tracking of
            // the old list ends, a fresh collection is built, and tracking starts on the new list.
            if (!string.IsNullOrEmpty(PredecessorsMember) && e.PropertyName == PredecessorsMember)
            {
                FinalizePredecessorSourceChangeHandling(customGanttChartItem);
                item.Predecessors = GetPredecessorItemCollection(customGanttChartItem, GetValue(customGanttChartItem, PredecessorsMember, null as IEnumerable), cachedConvertedItemCollections[customGanttChartItem]);
                InitializePredecessorSourceChangeHandling(customGanttChartItem, item, items);
            }
            if (!string.IsNullOrEmpty(AssignmentsContentMember) && e.PropertyName == AssignmentsContentMember)
                item.AssignmentsContent = GetValue(customGanttChartItem, AssignmentsContentMember, null as object);
            if (!string.IsNullOrEmpty(BaselineStartMember) && e.PropertyName == BaselineStartMember)
                item.BaselineStart = GetValue(customGanttChartItem, BaselineStartMember, null as DateTime?);
            if (!string.IsNullOrEmpty(BaselineFinishMember) && e.PropertyName == BaselineFinishMember)
                item.BaselineFinish = GetValue(customGanttChartItem, BaselineFinishMember, null as DateTime?);
            if (!string.IsNullOrEmpty(WbsIndexStringMember) && e.PropertyName == WbsIndexStringMember)
                item.WbsIndexString = GetValue(customGanttChartItem, WbsIndexStringMember, null as string);

            isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Ends tracking of the link list recorded for one source task: every source link loses its
        /// handler, the list's collection handler is removed, and the three predecessor caches drop
        /// their entries. Tasks with no recorded list are skipped.
        /// </summary>
        private void FinalizePredecessorSourceChangeHandling(object ganttChartItemDataContext)
        {
            if (string.IsNullOrEmpty(PredecessorsMember))
                return;

            if (cachedReferencedPredecessorConversions.ContainsKey(ganttChartItemDataContext))
            {
                var propertySourceNotificationList = cachedReferencedPredecessorConversions[ganttChartItemDataContext];
                foreach (var customPredecessorItem in (IEnumerable)propertySourceNotificationList)
                    FinalizeSourcePredecessorItemChangeHandling(customPredecessorItem);
                propertySourceNotificationList.CollectionChanged -= SourcePredecessorCollection_CollectionChanged;
                cachedReferencedPredecessorConversions.Remove(ganttChartItemDataContext);
                cachedPredecessorsReferredItemCollections.Remove(propertySourceNotificationList);
                cachedPredecessorConversions.Remove(propertySourceNotificationList);
            }
        }

        /// <summary>
        /// Starts tracking a task's link list when it raises INotifyCollectionChanged, so
        /// SourcePredecessorCollection_CollectionChanged can find the chart links and the chart
        /// items to resolve targets in; a missing property or a list without change notification
        /// leaves the links untracked.
        /// </summary>
        private void InitializePredecessorSourceChangeHandling(object ganttChartItemDataContext, GanttChartItem item, ObservableCollection<GanttChartItem> items)
        {
            if (string.IsNullOrEmpty(PredecessorsMember))
                return;

            var customGanttChartItemType = ganttChartItemDataContext.GetType();
            var predecessorsProperty = customGanttChartItemType.GetProperty(PredecessorsMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            // Checked before GetValue, which expects the property to exist.
            if (predecessorsProperty == null)
                return;
            var propertyValue = GetValue<IEnumerable>(ganttChartItemDataContext, PredecessorsMember, null);
            var propertySourceNotificationList = propertyValue as INotifyCollectionChanged;
            if (propertySourceNotificationList == null)
                return;
            // Cleared first, so a second call for the same task or list replaces the entries
            // instead of adding duplicates.
            cachedReferencedPredecessorConversions.Remove(ganttChartItemDataContext);
            cachedPredecessorsReferredItemCollections.Remove(propertySourceNotificationList);
            cachedPredecessorConversions.Remove(propertySourceNotificationList);
            cachedPredecessorConversions.Add(propertySourceNotificationList, item.Predecessors);
            cachedPredecessorsReferredItemCollections.Add(propertySourceNotificationList, items);
            cachedReferencedPredecessorConversions.Add(ganttChartItemDataContext, propertySourceNotificationList);
            propertySourceNotificationList.CollectionChanged += SourcePredecessorCollection_CollectionChanged;
            // The links already in the list are subscribed too, paired with the chart links by
            // position, as the links added later are.
            var targetEnumerator = item.Predecessors.GetEnumerator();
            foreach (var customPredecessorItem in propertyValue)
                if (targetEnumerator.MoveNext())
                    InitializeSourcePredecessorItemChangeHandling(customPredecessorItem, targetEnumerator.Current, items);
        }

        /// <summary>
        /// Applies a source link list change to the matching chart links, as
        /// SourceCollection_CollectionChanged does for tasks: Add and Remove are applied at their
        /// indexes, and any other action rebuilds all links from the sender. Each new link is
        /// tracked as soon as it is inserted, because its target is a task rather than another
        /// link.
        /// </summary>
        private void SourcePredecessorCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isDuringInternalSourceUpdate)
                return;
            isDuringInternalTargetUpdate = true;

            var sourceNotificationList = sender as INotifyCollectionChanged;
            // Both lookups use the list as key, filled by
            // InitializePredecessorSourceChangeHandling.
            var target = cachedPredecessorConversions[sourceNotificationList];
            var targetGanttChartItemStore = cachedPredecessorsReferredItemCollections[sourceNotificationList];
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    int addIndex = e.NewStartingIndex;
                    foreach (object customPredecessorItem in e.NewItems)
                    {
                        InsertPredecessorItem(targetGanttChartItemStore, target, addIndex, customPredecessorItem);
                        InitializeSourcePredecessorItemChangeHandling(customPredecessorItem, target[addIndex], targetGanttChartItemStore);
                        addIndex++;
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    int removeFromIndex = e.OldStartingIndex;
                    int removeToIndex = removeFromIndex + e.OldItems.Count;
                    while (removeToIndex-- > removeFromIndex)
                    {
                        var removedItem = target[removeToIndex].Tag;
                        FinalizeSourcePredecessorItemChangeHandling(removedItem);
                        RemovePredecessorItem(target, removeToIndex);
                    }
                    break;
                default:
                    int removeItemIndex = target.Count;
                    while (removeItemIndex-- > 0)
                    {
                        var removedItem = target[removeItemIndex].Tag;
                        FinalizeSourcePredecessorItemChangeHandling(removedItem);
                        RemovePredecessorItem(target, removeItemIndex);
                    }
                    int insertItemIndex = 0;
                    foreach (object customPredecessorItem in sender as IEnumerable)
                    {
                        InsertPredecessorItem(targetGanttChartItemStore, target, insertItemIndex, customPredecessorItem);
                        InitializeSourcePredecessorItemChangeHandling(customPredecessorItem, target[insertItemIndex], targetGanttChartItemStore);
                        insertItemIndex++;
                    }
                    break;
            }

            isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Ends tracking of one source link; links without INotifyPropertyChanged are skipped.
        /// </summary>
        private void FinalizeSourcePredecessorItemChangeHandling(object dataContext)
        {
            var sourceNotification = dataContext as INotifyPropertyChanged;
            if (sourceNotification == null)
                return;

            sourceNotification.PropertyChanged -= SourcePredecessorItem_PropertyChanged;
            cachedPredecessorItemReferredItemCollections.Remove(sourceNotification);
            cachedConvertedPredecessorItems.Remove(sourceNotification);
        }

        /// <summary>
        /// Tracks one source link, mapping it to its chart link and to the chart items its target
        /// is looked up in.
        /// </summary>
        private void InitializeSourcePredecessorItemChangeHandling(object dataContext, PredecessorItem item, ObservableCollection<GanttChartItem> ganttChartItems)
        {
            var sourceNotification = dataContext as INotifyPropertyChanged;
            if (sourceNotification == null)
                return;

            sourceNotification.PropertyChanged += SourcePredecessorItem_PropertyChanged;
            cachedPredecessorItemReferredItemCollections.Remove(sourceNotification);
            cachedConvertedPredecessorItems.Remove(sourceNotification);
            cachedConvertedPredecessorItems.Add(sourceNotification, item);
            cachedPredecessorItemReferredItemCollections.Add(sourceNotification, ganttChartItems);
        }

        /// <summary>
        /// Copies a changed source link property into the chart link; a changed target is looked up
        /// again among the chart items and becomes null when no chart item has that source task as
        /// Tag.
        /// </summary>
        private void SourcePredecessorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (isDuringInternalSourceUpdate)
                return;
            isDuringInternalTargetUpdate = true;

            var customPredecessorItem = sender;
            var item = cachedConvertedPredecessorItems[customPredecessorItem];
            var ganttChartItems = cachedPredecessorItemReferredItemCollections[customPredecessorItem];
            if (!string.IsNullOrEmpty(PredecessorItemMember) && e.PropertyName == PredecessorItemMember)
                item.Item = GetGanttChartItem(GetValue(customPredecessorItem, PredecessorItemMember, null as object), ganttChartItems);
            if (!string.IsNullOrEmpty(PredecessorDependencyTypeMember) && e.PropertyName == PredecessorDependencyTypeMember)
                item.DependencyType = GetValue(customPredecessorItem, PredecessorDependencyTypeMember, DependencyType.FinishStart);
            if (!string.IsNullOrEmpty(PredecessorLagMember) && e.PropertyName == PredecessorLagMember)
                item.Lag = GetValue(customPredecessorItem, PredecessorLagMember, TimeSpan.Zero);

            isDuringInternalTargetUpdate = false;
        }
        #endregion
        #endregion // Member values conversion

        #region Backward conversion (target to source)
        /// <summary>
        /// Always throws NotSupportedException; edits reach the source through the chart handlers
        /// attached in Convert instead.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion // Backward conversion

        #region Cached conversion components (source and target)
        /// <summary>
        /// Maps each source task collection to the chart collection built from it; filled only for
        /// notifying sources while UpdateTargetOnSourceChanges is set.
        /// </summary>
        private System.Collections.Generic.Dictionary<INotifyCollectionChanged, ObservableCollection<GanttChartItem>> cachedConversions = new System.Collections.Generic.Dictionary<INotifyCollectionChanged, ObservableCollection<GanttChartItem>>();
        /// <summary>
        /// Maps each source task to its chart item, for SourceItem_PropertyChanged.
        /// </summary>
        private System.Collections.Generic.Dictionary<object, GanttChartItem> cachedConvertedItems = new System.Collections.Generic.Dictionary<object, GanttChartItem>();
        /// <summary>
        /// Maps each source task to the chart collection holding its chart item, used to resolve
        /// links when the task's link list is replaced.
        /// </summary>
        private System.Collections.Generic.Dictionary<object, ObservableCollection<GanttChartItem>> cachedConvertedItemCollections = new System.Collections.Generic.Dictionary<object, ObservableCollection<GanttChartItem>>();
        #region Predecessors references
        /// <summary>
        /// Maps each source task to the link list tracked for it, so that list can be released when
        /// the task is removed or its list replaced.
        /// </summary>
        private System.Collections.Generic.Dictionary<object, INotifyCollectionChanged> cachedReferencedPredecessorConversions = new System.Collections.Generic.Dictionary<object, INotifyCollectionChanged>();
        /// <summary>
        /// Maps each tracked source link list to the chart link collection built from it.
        /// </summary>
        private System.Collections.Generic.Dictionary<INotifyCollectionChanged, PredecessorItemCollection> cachedPredecessorConversions = new System.Collections.Generic.Dictionary<INotifyCollectionChanged, PredecessorItemCollection>();
        /// <summary>
        /// Maps each tracked source link list to the chart items its link targets are looked up in.
        /// </summary>
        private System.Collections.Generic.Dictionary<INotifyCollectionChanged, ObservableCollection<GanttChartItem>> cachedPredecessorsReferredItemCollections = new System.Collections.Generic.Dictionary<INotifyCollectionChanged, ObservableCollection<GanttChartItem>>();
        /// <summary>
        /// Maps each source link to its chart link.
        /// </summary>
        private System.Collections.Generic.Dictionary<object, PredecessorItem> cachedConvertedPredecessorItems = new System.Collections.Generic.Dictionary<object, PredecessorItem>();
        /// <summary>
        /// Maps each source link to the chart items its target is resolved against.
        /// </summary>
        private System.Collections.Generic.Dictionary<object, ObservableCollection<GanttChartItem>> cachedPredecessorItemReferredItemCollections = new System.Collections.Generic.Dictionary<object, ObservableCollection<GanttChartItem>>();
        #endregion
        #endregion // Cached conversion components (source and target)

        #endregion // Conversion members
    }
}
