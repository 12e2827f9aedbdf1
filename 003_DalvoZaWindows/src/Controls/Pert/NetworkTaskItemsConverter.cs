/*
 * Converts a bound sequence of arbitrary task objects into an ObservableCollection of
 * NetworkDiagramItem, reading and writing configured public properties by reflection, and turns
 * each task's predecessor list into a NetworkPredecessorItemCollection whose Item points at the
 * diagram item of the referenced task. Every converted item keeps its source object in Tag, and
 * that link is how predecessor references are resolved and how changes are written back. When
 * UpdateSourceOnTargetChanges is on, edits to diagram items and collections are copied into the
 * source objects and lists. When UpdateTargetOnSourceChanges is on, handlers on observable sources
 * refresh the diagram, and dictionaries map source objects and collections back to their converted
 * counterparts. Two flags mark which direction is being written, so the echoed notification from
 * the other side is ignored. All settings must be assigned before the first Convert, and
 * ConvertBack always throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Provides bindings capabilities for projects data with NetworkDiagramItem to Network properties, instantiating both as observable collections of project item sources.
    /// </summary>
    public class NetworkTaskItemsConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Message of the InvalidOperationException that every setter raises once Convert has run.
        /// </summary>
        private const string conversionInitializedExceptionMessage = "Settings cannot be modified at this time because data conversion has already been initialized.";

        /// <summary>
        /// Names of public instance properties on the source task objects; a null or empty name
        /// makes GetValue return the caller's default and SetValue do nothing, so that field is
        /// neither read nor written.
        /// </summary>
        private string contentMember;
        private string displayedTextMember;
        private string earlyStartMember;
        private string earlyFinishMember;
        private string lateStartMember;
        private string lateFinishMember;
        private string effortMember;
        private string isMilestoneMember;
        private string slackMember;
        private string displayedRowIndexMember;
        private string displayedColumnIndexMember;
        private string predecessorsMember;
        /// <summary>
        /// Property on each source predecessor object that holds a reference to the source task it
        /// depends on.
        /// </summary>
        private string predecessorItemMember;
        private string assignmentsContentMember;

        /// <summary>
        /// The first flag is set while diagram changes are copied into the source, and the second
        /// while source changes are copied into the diagram; each handler checks the opposite flag
        /// so a write does not bounce back.
        /// </summary>
        private bool isDuringInternalSourceUpdate;
        private bool isDuringInternalTargetUpdate;
        /// <summary>
        /// Set by Convert and never cleared here, so the configuration is frozen for the
        /// converter's lifetime after the first conversion.
        /// </summary>
        private bool isConversionInitialized;

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the Content NetworkDiagramItem's dependency property.
        /// </summary>
        public string ContentMember
        {
            get { return this.contentMember; }
            // Like every setter below, this throws once a conversion has happened, because
            // handlers already attached were chosen using the old settings.
            set { ValidateConversionState(); this.contentMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the DisplayedText NetworkDiagramItem's dependency property.
        /// </summary>
        public string DisplayedTextMember
        {
            get { return this.displayedTextMember; }
            set { ValidateConversionState(); this.displayedTextMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the EarlyStart NetworkDiagramItem's dependency property.
        /// </summary>
        public string EarlyStartMember
        {
            get { return this.earlyStartMember; }
            set { ValidateConversionState(); this.earlyStartMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the EarlyFinish NetworkDiagramItem's dependency property.
        /// </summary>
        public string EarlyFinishMember
        {
            get { return this.earlyFinishMember; }
            set { ValidateConversionState(); this.earlyFinishMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the LateStart NetworkDiagramItem's dependency property.
        /// </summary>
        public string LateStartMember
        {
            get { return this.lateStartMember; }
            set { ValidateConversionState(); this.lateStartMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the LateFinish NetworkDiagramItem's dependency property.
        /// </summary>
        public string LateFinishMember
        {
            get { return this.lateFinishMember; }
            set { ValidateConversionState(); this.lateFinishMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the Effort NetworkDiagramItem's dependency property.
        /// </summary>
        public string EffortMember
        {
            get { return this.effortMember; }
            set { ValidateConversionState(); this.effortMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the IsMilestone NetworkDiagramItem's dependency property.
        /// </summary>
        public string IsMilestoneMember
        {
            get { return this.isMilestoneMember; }
            set { ValidateConversionState(); this.isMilestoneMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the Slack NetworkDiagramItem's dependency property.
        /// </summary>
        public string SlackMember
        {
            get { return this.slackMember; }
            set { ValidateConversionState(); this.slackMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the AssignmentsContent NetworkDiagramItem's dependency property.
        /// </summary>
        public string AssignmentsContentMember
		{
            get { return this.assignmentsContentMember; }
            set { ValidateConversionState(); this.assignmentsContentMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the DisplayedRowIndex NetworkDiagramItem's dependency property.
        /// </summary>
        public string DisplayedRowIndexMember
        {
            get { return this.displayedRowIndexMember; }
            set { ValidateConversionState(); this.displayedRowIndexMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the DisplayedColumnIndex NetworkDiagramItem's dependency property.
        /// </summary>
        public string DisplayedColumnIndexMember
        {
            get { return this.displayedColumnIndexMember; }
            set { ValidateConversionState(); this.displayedColumnIndexMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source data context that should be converted to the Predecessors NetworkDiagramItem's dependency property.
        /// </summary>
        public string PredecessorsMember
        {
            get { return this.predecessorsMember; }
            set { ValidateConversionState(); this.predecessorsMember = value; }
        }

        /// <summary>
        /// Specifies the member name of the source predecessor data context that should be converted to the Item NetworkPredecessorItem's dependency property.
        /// </summary>
        public string PredecessorItemMember
        {
            get { return this.predecessorItemMember; }
            set { ValidateConversionState(); this.predecessorItemMember = value; }
        }

        /// <summary>
        /// On by default: edits made to diagram items are copied back into their source objects.
        /// </summary>
        private bool updateSourceOnTargetChanges = true;
        /// <summary>
        /// Gets or sets a value indicating whether source item data should be update when the targeted converted item changes.
        /// </summary>
        public bool UpdateSourceOnTargetChanges
        {
            get { return this.updateSourceOnTargetChanges; }
            set { ValidateConversionState(); this.updateSourceOnTargetChanges = value; }
        }

        /// <summary>
        /// Off by default: source changes reach the diagram only if this is switched on before the
        /// first conversion.
        /// </summary>
        private bool updateTargetOnSourceChanges = false;
        /// <summary>
        /// Gets or sets a value indicating whether targeted converted items should be updated when source items data changes.
        /// </summary>
        public bool UpdateTargetOnSourceChanges
        {
            get { return this.updateTargetOnSourceChanges; }
            set { ValidateConversionState(); this.updateTargetOnSourceChanges = value; }
        }

        /// <summary>
        /// Guard called by every setter; it throws instead of letting settings change under
        /// existing conversions.
        /// </summary>
        private void ValidateConversionState()
        {
            if (this.isConversionInitialized)
                throw new InvalidOperationException(conversionInitializedExceptionMessage);
        }

        /// <summary>
        /// Source task collection to the diagram collection built from it, so
        /// SourceCollection_CollectionChanged can find its target from the sender.
        /// </summary>
        private Dictionary<INotifyCollectionChanged, ObservableCollection<NetworkDiagramItem>> cachedConversions = new Dictionary<INotifyCollectionChanged, ObservableCollection<NetworkDiagramItem>>();
        /// <summary>
        /// Source task object to its diagram item, looked up when the task raises PropertyChanged.
        /// </summary>
        private Dictionary<object, NetworkDiagramItem> cachedConvertedItems = new Dictionary<object, NetworkDiagramItem>();
        /// <summary>
        /// Source task object to the observed predecessor list it held when tracking started, so
        /// that list's handlers can be detached when the task is dropped or its predecessors
        /// property is replaced.
        /// </summary>
        private Dictionary<object, INotifyCollectionChanged> cachedReferencedPredecessorConversions = new Dictionary<object, INotifyCollectionChanged>();
        /// <summary>
        /// Source task object to the diagram collection holding its item, which is searched when
        /// its predecessor list has to be rebuilt.
        /// </summary>
        private Dictionary<object, ObservableCollection<NetworkDiagramItem>> cachedConvertedItemCollections = new Dictionary<object, ObservableCollection<NetworkDiagramItem>>();
        /// <summary>
        /// Source predecessor list to the diagram predecessor collection built from it.
        /// </summary>
        private Dictionary<INotifyCollectionChanged, NetworkPredecessorItemCollection> cachedPredecessorConversions = new Dictionary<INotifyCollectionChanged, NetworkPredecessorItemCollection>();
        /// <summary>
        /// Source predecessor list to the diagram item collection that its entries' references are
        /// resolved against.
        /// </summary>
        private Dictionary<INotifyCollectionChanged, ObservableCollection<NetworkDiagramItem>> cachedPredecessorsReferredItemCollections = new Dictionary<INotifyCollectionChanged, ObservableCollection<NetworkDiagramItem>>();
        /// <summary>
        /// Source predecessor object to the NetworkPredecessorItem created for it.
        /// </summary>
        private Dictionary<object, NetworkPredecessorItem> cachedConvertedPredecessorItems = new Dictionary<object, NetworkPredecessorItem>();
        /// <summary>
        /// Source predecessor object to the diagram item collection used to re-resolve its
        /// reference when it changes.
        /// </summary>
        private Dictionary<object, ObservableCollection<NetworkDiagramItem>> cachedPredecessorItemReferredItemCollections = new Dictionary<object, ObservableCollection<NetworkDiagramItem>>();

        /// <summary>
        /// Converter infrastructure level method. Do not use.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Freezes the settings before any handler is attached.
            this.isConversionInitialized = true;

            // Anything that is not enumerable becomes null, and the binding then receives null.
            IEnumerable sourceDataContext = value as IEnumerable;

            // Detaches handlers from the incoming sequence first, so converting the same
            // observable collection again does not subscribe twice and the later
            // cachedConversions.Add does not throw on a duplicate key.
            FinalizeSourceChangeHandling(sourceDataContext);
            ObservableCollection<NetworkDiagramItem> target = GetTarget(sourceDataContext);
            // Runs after the target is built because it pairs source and diagram items by
            // position.
            InitializeSourceChangeHandling(sourceDataContext, target);

            return target;
        }

        private ObservableCollection<NetworkDiagramItem> GetTarget(IEnumerable dataContext)
        {
            if (dataContext == null)
                return null;

            return GetNetworkDiagramItemCollection(dataContext);
        }

        /// <summary>
        /// Builds the diagram collection in two passes and, when write-back is on, hooks a handler
        /// that mirrors diagram collection edits into the source list.
        /// </summary>
        private ObservableCollection<NetworkDiagramItem> GetNetworkDiagramItemCollection(IEnumerable dataContext)
        {
            var ganttChartItems = new ObservableCollection<NetworkDiagramItem>();
            int index = 0;
            // First pass creates every diagram item; predecessors are not resolved yet.
            foreach (var customGanttChartItem in dataContext)
                InsertNetworkDiagramItem(ganttChartItems, index++, customGanttChartItem);
            // Second pass resolves predecessors only after all items exist, because references are
            // found by searching this collection for a matching Tag. For tasks A and B where A
            // depends on B, resolving A in the first pass would find no item for B and leave the
            // reference null.
            foreach (var item in ganttChartItems)
                SetNetworkDiagramItemPredecessors(item, ganttChartItems);
            if (UpdateSourceOnTargetChanges)
                ganttChartItems.CollectionChanged += (sender, e) =>
                {
                    // The change came from the source side, which already holds it.
                    if (this.isDuringInternalTargetUpdate)
                        return;
                    this.isDuringInternalSourceUpdate = true;
                    // Removal relies on source and diagram lists having the same order, so the
                    // same index range is removed from the source. For Replace and Move both
                    // OldItems and NewItems are set, so the source gets a removal followed by
                    // newly created objects at the new index.
                    if (e.OldItems != null)
                    {
                        foreach (NetworkDiagramItem item in e.OldItems)
                        {
                            item.PropertyChanged -= Item_PropertyChanged;
                            // Stops following the removed source object so it no longer updates a
                            // diagram item that is gone.
                            FinalizeSourceItemChangeHandling(item.Tag);
                        }
                        RemoveCustomItems(dataContext, e.OldStartingIndex, e.OldItems.Count);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Reset && dataContext is IList)
                    {
                        // A cleared diagram collection carries no old items: the whole source list
                        // goes.
                        foreach (var customNetworkDiagramItem in (IList)dataContext)
                            FinalizeSourceItemChangeHandling(customNetworkDiagramItem);
                        // Counts the list after the loop above, which only detaches handlers and
                        // leaves the list's length unchanged.
                        RemoveCustomItems(dataContext, 0, ((IList)dataContext).Count);
                    }
                    if (e.NewItems != null)
                    {
                        // Item_PropertyChanged is attached only after the source object exists,
                        // because InsertCustomNetworkDiagramItems sets item.Tag and the handler
                        // writes through Tag. The new source object is followed as the others are.
                        InsertCustomNetworkDiagramItems(dataContext, e.NewStartingIndex, e.NewItems);
                        foreach (NetworkDiagramItem item in e.NewItems)
                        {
                            item.PropertyChanged += Item_PropertyChanged;
                            if (UpdateTargetOnSourceChanges)
                                InitializeSourceItemChangeHandling(item.Tag, item, ganttChartItems);
                        }
                    }
                    this.isDuringInternalSourceUpdate = false;
                };
            // The handler captures dataContext, so later diagram edits always go to the list this
            // collection was built from.
            return ganttChartItems;
        }

        /// <summary>
        /// Creates one diagram item from a source object and inserts it at the given position, so
        /// diagram and source lists stay index-aligned.
        /// </summary>
        private void InsertNetworkDiagramItem(ObservableCollection<NetworkDiagramItem> items, int index, object customNetworkDiagramItem)
        {
            // Fields without a configured member get defaults: both starts are today at midnight,
            // both finishes a day later, effort and slack zero, and row and column indexes NaN.
            // With no EarlyFinishMember, a task converted on any day ends at the next midnight.
            var item = new NetworkDiagramItem()
            {
                Content = GetValue<object>(customNetworkDiagramItem, ContentMember, null),
                DisplayedText = GetValue<string>(customNetworkDiagramItem, DisplayedTextMember, null),
                EarlyStart = GetValue<DateTime>(customNetworkDiagramItem, EarlyStartMember, DateTime.Today),
                EarlyFinish = GetValue<DateTime>(customNetworkDiagramItem, EarlyFinishMember, DateTime.Today.AddDays(1)),
                LateStart = GetValue<DateTime>(customNetworkDiagramItem, LateStartMember, DateTime.Today),
                LateFinish = GetValue<DateTime>(customNetworkDiagramItem, LateFinishMember, DateTime.Today.AddDays(1)),
				Effort = GetValue<TimeSpan>(customNetworkDiagramItem, EffortMember, TimeSpan.Zero),
				IsMilestone = GetValue<bool>(customNetworkDiagramItem, IsMilestoneMember, false),
				Slack = GetValue<TimeSpan>(customNetworkDiagramItem, SlackMember, TimeSpan.Zero),
                AssignmentsContent = GetValue<object>(customNetworkDiagramItem, AssignmentsContentMember, null),
                DisplayedRowIndex = GetValue<double>(customNetworkDiagramItem, DisplayedRowIndexMember, double.NaN),
                DisplayedColumnIndex = GetValue<double>(customNetworkDiagramItem, DisplayedColumnIndexMember, double.NaN),
                Tag = customNetworkDiagramItem,
            };
            items.Insert(index, item);
            // Write-back is hooked only after insertion, so the insert itself raises nothing
            // through this handler.
            if (UpdateSourceOnTargetChanges)
                item.PropertyChanged += Item_PropertyChanged;
        }

        /// <summary>
        /// Replaces the item's Predecessors with a collection built from the source task's
        /// predecessor list; without a PredecessorsMember the value read is null and the item gets
        /// an empty collection.
        /// </summary>
        private void SetNetworkDiagramItemPredecessors(NetworkDiagramItem item, ObservableCollection<NetworkDiagramItem> items)
        {
            object customDescriptor = item.Tag;
            item.Predecessors = GetPredecessorItemCollection(customDescriptor, GetValue<IEnumerable>(customDescriptor, PredecessorsMember, null), items);
        }

        /// <summary>
        /// Detaches the write-back handler before removal so the dropped item can no longer touch
        /// its source object.
        /// </summary>
        private void RemoveNetworkDiagramItem(ObservableCollection<NetworkDiagramItem> items, int index)
        {
            NetworkDiagramItem item = items[index];
            if (UpdateSourceOnTargetChanges)
                item.PropertyChanged -= Item_PropertyChanged;
            items.RemoveAt(index);
        }

        /// <summary>
        /// Copies one changed diagram property into the configured member of the source object in
        /// Tag. Property names without a case here, such as Predecessors, are not written back.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores notifications raised while the diagram is being refreshed from the source.
            if (this.isDuringInternalTargetUpdate)
                return;
            this.isDuringInternalSourceUpdate = true;
            var item = sender as NetworkDiagramItem;
            var customNetworkDiagramItem = item.Tag;
            switch (e.PropertyName)
            {
                case "Content":
                    SetValue<object>(customNetworkDiagramItem, ContentMember, item.Content);
                    break;
                case "DisplayedText":
                    SetValue<string>(customNetworkDiagramItem, DisplayedTextMember, item.DisplayedText);
                    break;
                case "EarlyStart":
                    SetValue<DateTime>(customNetworkDiagramItem, EarlyStartMember, item.EarlyStart);
                    break;
                case "EarlyFinish":
                    SetValue<DateTime>(customNetworkDiagramItem, EarlyFinishMember, item.EarlyFinish);
                    break;
                case "LateStart":
                    SetValue<DateTime>(customNetworkDiagramItem, LateStartMember, item.LateStart);
                    break;
                case "LateFinish":
                    SetValue<DateTime>(customNetworkDiagramItem, LateFinishMember, item.LateFinish);
                    break;
				case "Effort":
					SetValue<TimeSpan>(customNetworkDiagramItem, EffortMember, item.Effort);
					break;
				case "IsMilestone":
					SetValue<bool>(customNetworkDiagramItem, IsMilestoneMember, item.IsMilestone);
					break;
				case "Slack":
					SetValue<TimeSpan>(customNetworkDiagramItem, SlackMember, item.Slack);
					break;
                case "AssignmentsContent":
                    SetValue<object>(customNetworkDiagramItem, AssignmentsContentMember, item.AssignmentsContent);
                    break;
				case "DisplayedRowIndex":
                    SetValue<double>(customNetworkDiagramItem, DisplayedRowIndexMember, item.DisplayedRowIndex);
                    break;
                case "DisplayedColumnIndex":
                    SetValue<double>(customNetworkDiagramItem, DisplayedColumnIndexMember, item.DisplayedColumnIndex);
                    break;
            }
            // Cleared at the end so later edits made directly on the diagram are written back
            // again.
            this.isDuringInternalSourceUpdate = false;
        }

        /// <summary>
        /// Builds the diagram predecessors for one task. The first parameter is the owning source
        /// task, the second its predecessor list, which may be null, and the third is the diagram
        /// collection that references are resolved against.
        /// </summary>
        private NetworkPredecessorItemCollection GetPredecessorItemCollection(object ganttChartItemDataContext, IEnumerable dataContext, ObservableCollection<NetworkDiagramItem> ganttChartItems)
        {
            var itemPredecessors = new NetworkPredecessorItemCollection();
            if (dataContext != null)
            {
                int index = 0;
                // Entries keep the source list's order so indexes in later collection events match
                // on both sides.
                foreach (var customPredecessorItem in dataContext)
                    InsertPredecessorItem(ganttChartItems, itemPredecessors, index++, customPredecessorItem);
            }

            // The handler is attached even for an empty collection, so predecessors added in the
            // diagram can still reach the source.
            if (UpdateSourceOnTargetChanges)
                itemPredecessors.CollectionChanged += (sender, e) =>
                {
                    if (this.isDuringInternalTargetUpdate)
                        return;
                    this.isDuringInternalSourceUpdate = true;
                    if (e.OldItems != null)
                    {
                        // Without a source list there is nothing to remove from.
                        if (dataContext == null)
                        {
                            this.isDuringInternalSourceUpdate = false;
                            return; // Predecessors list is null so no items are expected to be here.
                        }
                        foreach (NetworkPredecessorItem predecessorItem in e.OldItems)
                        {
                            predecessorItem.PropertyChanged -= PredecessorItem_PropertyChanged;
                            FinalizeSourcePredecessorItemChangeHandling(predecessorItem.Tag);
                        }
                        RemoveCustomItems(dataContext, e.OldStartingIndex, e.OldItems.Count);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Reset && dataContext is IList)
                    {
                        // Cleared predecessors carry no old items: the whole source list goes.
                        foreach (var customPredecessorItem in (IList)dataContext)
                            FinalizeSourcePredecessorItemChangeHandling(customPredecessorItem);
                        RemoveCustomItems(dataContext, 0, ((IList)dataContext).Count);
                    }
                    if (e.NewItems != null)
                    {
                        // The task had no predecessor list, so one is created from the property's
                        // declared type and assigned to the task before anything is inserted.
                        if (dataContext == null)
                        {
                            if (string.IsNullOrEmpty(this.predecessorsMember))
                            {
                                this.isDuringInternalSourceUpdate = false;
                                return;
                            }
                            Type customGanttChartItemType = ganttChartItemDataContext.GetType();
                            var predecessorsProperty = customGanttChartItemType.GetProperty(this.predecessorsMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
                            if (predecessorsProperty == null)
                            {
                                this.isDuringInternalSourceUpdate = false;
                                return;
                            }
                            Type predecessorCollectionType = predecessorsProperty.PropertyType;
                            // The created list replaces the captured variable, so later events for
                            // this collection write into it instead of creating another.
                            dataContext = Activator.CreateInstance(predecessorCollectionType) as IList;
                            // A declared type that does not produce an IList leaves the source
                            // untouched.
                            if (dataContext == null)
                            {
                                this.isDuringInternalSourceUpdate = false;
                                return;
                            }
                            SetValue<IEnumerable>(ganttChartItemDataContext, this.predecessorsMember, dataContext);
                        }
                        // Creates the source predecessor objects and stores each one in the Tag of
                        // its diagram predecessor.
                        InsertCustomPredecessorItems(dataContext, e.NewStartingIndex, e.NewItems);
                        foreach (NetworkPredecessorItem predecessorItem in e.NewItems)
                        {
                            predecessorItem.PropertyChanged += PredecessorItem_PropertyChanged;
                            if (UpdateTargetOnSourceChanges)
                                InitializeSourcePredecessorItemChangeHandling(predecessorItem.Tag, predecessorItem, ganttChartItems);
                        }
                    }
                    this.isDuringInternalSourceUpdate = false;
                };

            // The collection is returned whether or not a source list existed.
            return itemPredecessors;
        }

        /// <summary>
        /// Creates one diagram predecessor whose Item is found by searching the diagram items for
        /// the referenced source object.
        /// </summary>
        private void InsertPredecessorItem(ObservableCollection<NetworkDiagramItem> ganttChartItems, NetworkPredecessorItemCollection items, int index, object customPredecessorItem)
        {
            var itemPredecessorItem = new NetworkPredecessorItem()
            {
                Item = GetNetworkDiagramItem(GetValue<object>(customPredecessorItem, PredecessorItemMember, null), ganttChartItems),
                Tag = customPredecessorItem,
            };
            items.Insert(index, itemPredecessorItem);
            // The write-back handler is attached after insertion, as for diagram items.
            if (UpdateSourceOnTargetChanges)
                itemPredecessorItem.PropertyChanged += PredecessorItem_PropertyChanged;
        }

        /// <summary>
        /// Detaches write-back before removal, matching RemoveNetworkDiagramItem.
        /// </summary>
        private void RemovePredecessorItem(ObservableCollection<NetworkPredecessorItem> items, int index)
        {
            NetworkPredecessorItem itemPredecessorItem = items[index];
            if (UpdateSourceOnTargetChanges)
                itemPredecessorItem.PropertyChanged -= PredecessorItem_PropertyChanged;
            items.RemoveAt(index);
        }

        /// <summary>
        /// Only a change of Item is written back: the source predecessor's member receives the
        /// source task behind the referenced diagram item, or null when Item is cleared.
        /// </summary>
        private void PredecessorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.isDuringInternalTargetUpdate)
                return;
            this.isDuringInternalSourceUpdate = true;
            var itemPredecessorItem = sender as NetworkPredecessorItem;
            var customGanttChartPredecessorItem = itemPredecessorItem.Tag;
            switch (e.PropertyName)
            {
                case "Item":
                    SetValue<object>(customGanttChartPredecessorItem, PredecessorItemMember, itemPredecessorItem.Item == null ? null : itemPredecessorItem.Item.Tag);
                    break;
            }
            this.isDuringInternalSourceUpdate = false;
        }

        /// <summary>
        /// Creates source objects for diagram items added in the UI. The list's element type is
        /// taken from its single generic argument and created through a parameterless constructor;
        /// a list that is not an IList or has a different number of generic arguments gets nothing
        /// inserted.
        /// </summary>
        private void InsertCustomNetworkDiagramItems(IEnumerable dataContext, int index, IEnumerable items)
        {
            IList customGanttDiagramItems = dataContext as IList;
            if (customGanttDiagramItems == null)
                return;

            Type customGanttDiagramItemsType = customGanttDiagramItems.GetType();
            Type[] genericArguments = customGanttDiagramItemsType.GetGenericArguments();
            if (genericArguments.Length != 1)
                return;
            Type customGanttChartItemType = genericArguments[0];

            foreach (NetworkDiagramItem item in items)
            {
                object customGanttChartItem = Activator.CreateInstance(customGanttChartItemType);
                SetValue<object>(customGanttChartItem, ContentMember, item.Content);
                SetValue<string>(customGanttChartItem, DisplayedTextMember, item.DisplayedText);
                SetValue<DateTime>(customGanttChartItem, EarlyStartMember, item.EarlyStart);
                SetValue<DateTime>(customGanttChartItem, EarlyFinishMember, item.EarlyFinish);
                SetValue<DateTime>(customGanttChartItem, LateStartMember, item.LateStart);
                SetValue<DateTime>(customGanttChartItem, LateFinishMember, item.LateFinish);
				SetValue<TimeSpan>(customGanttChartItem, EffortMember, item.Effort);
				SetValue<bool>(customGanttChartItem, IsMilestoneMember, item.IsMilestone);
				SetValue<TimeSpan>(customGanttChartItem, SlackMember, item.Slack);
                SetValue<object>(customGanttChartItem, AssignmentsContentMember, item.AssignmentsContent);
                SetValue<double>(customGanttChartItem, DisplayedRowIndexMember, item.DisplayedRowIndex);
                SetValue<double>(customGanttChartItem, DisplayedColumnIndexMember, item.DisplayedColumnIndex);
                // Predecessors are copied into a new list of the property's declared type rather
                // than shared with the diagram item.
                SetValue<IEnumerable>(customGanttChartItem, PredecessorsMember, GetCustomPredecessorItemCollection(customGanttChartItemType, PredecessorsMember, item.Predecessors));
                // The Tag is set before insertion so later references to this item can be resolved
                // to the new source object.
                item.Tag = customGanttChartItem;
                // Consecutive indexes keep the inserted block in the same order as in the diagram.
                customGanttDiagramItems.Insert(index++, customGanttChartItem);
            }
        }

        /// <summary>
        /// Creates source predecessor objects for diagram predecessors added in the UI, taking the
        /// element type from the list's single generic argument as InsertCustomNetworkDiagramItems
        /// does.
        /// </summary>
        private void InsertCustomPredecessorItems(IEnumerable dataContext, int index, IEnumerable items)
        {
            IList customPredecessorItems = dataContext as IList;
            if (customPredecessorItems == null)
                return;

            Type customPredecessorItemsType = customPredecessorItems.GetType();
            Type[] genericArguments = customPredecessorItemsType.GetGenericArguments();
            if (genericArguments.Length != 1)
                return;
            Type customPredecessorItemType = genericArguments[0];

            foreach (NetworkPredecessorItem item in items)
            {
                object customPredecessorItem = Activator.CreateInstance(customPredecessorItemType);
                // The source predecessor stores the source task behind the referenced diagram
                // item, so both lists refer to the same source objects.
                SetValue<object>(customPredecessorItem, PredecessorItemMember, item.Item == null ? null : item.Item.Tag);
                item.Tag = customPredecessorItem;
                customPredecessorItems.Insert(index++, customPredecessorItem);
            }
        }

        /// <summary>
        /// Removes from the highest index down so earlier positions stay valid while removing. With
        /// index 2 and count 3 it removes positions 4, 3 and then 2; a source that is not an IList
        /// is left as it is.
        /// </summary>
        private void RemoveCustomItems(IEnumerable dataContext, int index, int count)
        {
            IList customDescriptorItems = dataContext as IList;
            if (customDescriptorItems != null)
                while (count-- > 0)
                    customDescriptorItems.RemoveAt(index + count);
        }

        /// <summary>
        /// Builds a new source predecessor list of the property's declared type and fills it from
        /// diagram predecessors; an empty member name or a type that is not an IList yields null.
        /// </summary>
        private IEnumerable GetCustomPredecessorItemCollection(Type customGanttChartItemType, string predecessorsMember, IEnumerable items)
        {
            if (string.IsNullOrEmpty(predecessorsMember))
                return null;
            // The property must exist on the task type, since its type is read directly.
            var predecessorsProperty = customGanttChartItemType.GetProperty(predecessorsMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            Type predecessorCollectionType = predecessorsProperty.PropertyType;
            IList predecessorItems = Activator.CreateInstance(predecessorCollectionType) as IList;
            if (predecessorItems == null)
                return null;
            InsertCustomPredecessorItems(predecessorItems, 0, items);
            return predecessorItems;
        }

        /// <summary>
        /// Object equality through == compares references, so only the exact source object matches;
        /// the first match is returned, and a null reference matches the first item whose Tag is
        /// null.
        /// </summary>
        private NetworkDiagramItem GetNetworkDiagramItem(object customNetworkDiagramItem, ObservableCollection<NetworkDiagramItem> items)
        {
            return items.FirstOrDefault(i => i.Tag == customNetworkDiagramItem);
        }

        /// <summary>
        /// Reads a member by reflection and casts it to T. The property must exist and its value
        /// must unbox to exactly T: a row index property declared as int fails when read as double,
        /// and a null value fails when T is a value type.
        /// </summary>
        private static T GetValue<T>(object source, string member, T defaultValue)
        {
            if (string.IsNullOrEmpty(member))
                return defaultValue;
            Type sourceType = source.GetType();
            var property = sourceType.GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            return (T)property.GetValue(source, null);
        }

        /// <summary>
        /// Writes a member by reflection; an empty member name makes this a no-op, and the value
        /// must fit the property's declared type.
        /// </summary>
        private static void SetValue<T>(object target, string member, T value)
        {
            if (string.IsNullOrEmpty(member))
                return;
            Type targetType = target.GetType();
            var property = targetType.GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
            property.SetValue(target, value, null);
        }

        /// <summary>
        /// Stops following the given sequence and its tasks; it only acts when source-to-diagram
        /// updates are on, since only then was anything attached.
        /// </summary>
        private void FinalizeSourceChangeHandling(IEnumerable dataContext)
        {
            if (!UpdateTargetOnSourceChanges)
                return;

            if (dataContext != null)
                foreach (object item in dataContext)
                    FinalizeSourceItemChangeHandling(item);

            // Only observable collections were registered, so other sequences have no handler or
            // cache entry to drop.
            INotifyCollectionChanged collection = dataContext as INotifyCollectionChanged;
            if (collection == null)
                return;
            collection.CollectionChanged -= SourceCollection_CollectionChanged;
            cachedConversions.Remove(collection);
        }

        /// <summary>
        /// Starts following source items and, when the sequence is observable, the sequence itself;
        /// items are paired with diagram items by position, and pairing stops at the shorter
        /// sequence.
        /// </summary>
        private void InitializeSourceChangeHandling(IEnumerable dataContext, ObservableCollection<NetworkDiagramItem> target)
        {
            if (!UpdateTargetOnSourceChanges)
                return;

            if (dataContext != null)
            {
                var sourceEnumerator = dataContext.GetEnumerator();
                var targetEnumerator = target.GetEnumerator();
                while (sourceEnumerator.MoveNext() && targetEnumerator.MoveNext())
                    InitializeSourceItemChangeHandling(sourceEnumerator.Current, targetEnumerator.Current, target);
            }

            INotifyCollectionChanged collection = dataContext as INotifyCollectionChanged;
            if (collection == null)
                return;
            // Throws if this collection is already registered, which is why Convert finalizes
            // before calling this.
            cachedConversions.Add(collection, target);
            collection.CollectionChanged += SourceCollection_CollectionChanged;
        }

        /// <summary>
        /// Mirrors source collection changes into the diagram collection registered for the sender.
        /// </summary>
        private void SourceCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Ignores changes this converter is itself copying from the diagram into the source.
            if (this.isDuringInternalSourceUpdate)
                return;
            this.isDuringInternalTargetUpdate = true;
            INotifyCollectionChanged collection = sender as INotifyCollectionChanged;
            ObservableCollection<NetworkDiagramItem> target = cachedConversions[collection];
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Must first reserve the space for the predecessors, so use yet another collection to store these temporarily:
                    List<NetworkDiagramItem> targetItems = new List<NetworkDiagramItem>();
                    int index = e.NewStartingIndex;
                    // Items are inserted at consecutive positions from NewStartingIndex so the
                    // block keeps its source order.
                    foreach (var customDescriptor in e.NewItems)
                    {
                        InsertNetworkDiagramItem(target, index, customDescriptor);
                        targetItems.Add(target[index]);
                        index++;
                    }
                    // Now that all of the items are inserted, predecessors too can be built using their references:
                    foreach (var targetItem in targetItems)
                        SetNetworkDiagramItemPredecessors(targetItem, target);
                    // Tracking starts only after predecessors are set, because predecessor
                    // tracking reads item.Predecessors.
                    foreach (var targetItem in targetItems)
                    {
                        var customDataContext = targetItem.Tag;
                        InitializeSourceItemChangeHandling(customDataContext, targetItem, target);
                    }
                    break;
                // Removes from the end of the range backwards so indexes below stay valid; the
                // source objects are taken from the diagram items' Tag rather than from OldItems.
                case NotifyCollectionChangedAction.Remove:
                    int startIndex = e.OldStartingIndex;
                    int i = startIndex + e.OldItems.Count;
                    while (i-- > startIndex)
                    {
                        var customDescriptor = target[i].Tag;
                        FinalizeSourceItemChangeHandling(customDescriptor);
                        RemoveNetworkDiagramItem(target, i);
                    }
                    break;
                // Reset, Replace and Move all rebuild the whole diagram collection from the
                // current contents of the sender.
                default:
                    i = target.Count;
                    while (i-- > 0)
                    {
                        var customDescriptor = target[i].Tag;
                        FinalizeSourceItemChangeHandling(customDescriptor);
                        RemoveNetworkDiagramItem(target, i);
                    }
                    var sourceItems = sender as IEnumerable;
                    int sourceIndex = 0;
                    foreach (var customDescriptor in sourceItems)
                    {
                        InsertNetworkDiagramItem(target, sourceIndex, customDescriptor);
                        sourceIndex++;
                    }
                    // Predecessors are resolved only after all items are back, for the same reason
                    // as in the initial conversion.
                    foreach (var targetItem in target)
                        SetNetworkDiagramItemPredecessors(targetItem, target);
                    foreach (var targetItem in target)
                    {
                        var customDataContext = targetItem.Tag;
                        InitializeSourceItemChangeHandling(customDataContext, targetItem, target);
                    }
                    break;
            }
            this.isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Drops predecessor tracking first, then the task's own handler and cache entries; sources
        /// that do not raise PropertyChanged were never tracked.
        /// </summary>
        private void FinalizeSourceItemChangeHandling(object dataContext)
        {
            INotifyPropertyChanged dataConextItem = dataContext as INotifyPropertyChanged;
            if (dataConextItem == null)
                return;
            FinalizePredecessorSourceChangeHandling(dataConextItem);
            dataConextItem.PropertyChanged -= SourceItem_PropertyChanged;
            cachedConvertedItemCollections.Remove(dataConextItem);
            cachedConvertedItems.Remove(dataConextItem);
        }

        /// <summary>
        /// Removing before adding lets the same source object be registered again without a
        /// duplicate-key exception.
        /// </summary>
        private void InitializeSourceItemChangeHandling(object dataContext, NetworkDiagramItem item, ObservableCollection<NetworkDiagramItem> items)
        {
            INotifyPropertyChanged dataConextItem = dataContext as INotifyPropertyChanged;
            if (dataConextItem == null)
                return;
            cachedConvertedItemCollections.Remove(dataConextItem);
            cachedConvertedItems.Remove(dataConextItem);
            cachedConvertedItems.Add(dataConextItem, item);
            cachedConvertedItemCollections.Add(dataConextItem, items);
            dataConextItem.PropertyChanged += SourceItem_PropertyChanged;
            // Must run after item.Predecessors has been assigned, because the predecessor
            // collection is cached and paired from it.
            InitializePredecessorSourceChangeHandling(dataConextItem, item, items);
        }

        /// <summary>
        /// Refreshes the diagram item of a changed source task. Each member is checked separately,
        /// so if ContentMember and DisplayedTextMember both name the same property, one
        /// notification updates both Content and DisplayedText.
        /// </summary>
        private void SourceItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores notifications raised while this converter writes diagram changes into the
            // source.
            if (this.isDuringInternalSourceUpdate)
                return;
            this.isDuringInternalTargetUpdate = true;
            var customDescriptor = sender;
            var convertedItem = cachedConvertedItems[customDescriptor];
            var convertedItemCollection = cachedConvertedItemCollections[customDescriptor];
            // Defaults match those used when the item was first created.
            if (!string.IsNullOrEmpty(ContentMember) && e.PropertyName == ContentMember)
                convertedItem.Content = GetValue<object>(customDescriptor, ContentMember, null);
            if (!string.IsNullOrEmpty(DisplayedTextMember) && e.PropertyName == DisplayedTextMember)
                convertedItem.DisplayedText = GetValue<string>(customDescriptor, DisplayedTextMember, null);
            if (!string.IsNullOrEmpty(EarlyStartMember) && e.PropertyName == EarlyStartMember)
                convertedItem.EarlyStart = GetValue<DateTime>(customDescriptor, EarlyStartMember, DateTime.Today);
            if (!string.IsNullOrEmpty(EarlyFinishMember) && e.PropertyName == EarlyFinishMember)
                convertedItem.EarlyFinish = GetValue<DateTime>(customDescriptor, EarlyFinishMember, DateTime.Today.AddDays(1));
            if (!string.IsNullOrEmpty(LateStartMember) && e.PropertyName == LateStartMember)
                convertedItem.LateStart = GetValue<DateTime>(customDescriptor, LateStartMember, DateTime.Today);
            if (!string.IsNullOrEmpty(LateFinishMember) && e.PropertyName == LateFinishMember)
                convertedItem.LateFinish = GetValue<DateTime>(customDescriptor, LateFinishMember, DateTime.Today.AddDays(1));
			if (!string.IsNullOrEmpty(EffortMember) && e.PropertyName == EffortMember)
				convertedItem.Effort = GetValue<TimeSpan>(customDescriptor, EffortMember, TimeSpan.Zero);
			if (!string.IsNullOrEmpty(IsMilestoneMember) && e.PropertyName == IsMilestoneMember)
				convertedItem.IsMilestone = GetValue<bool>(customDescriptor, IsMilestoneMember, false);
			if (!string.IsNullOrEmpty(SlackMember) && e.PropertyName == SlackMember)
				convertedItem.Slack = GetValue<TimeSpan>(customDescriptor, SlackMember, TimeSpan.Zero);
            if (!string.IsNullOrEmpty(AssignmentsContentMember) && e.PropertyName == AssignmentsContentMember)
                convertedItem.AssignmentsContent = GetValue<object>(customDescriptor, AssignmentsContentMember, null);
            if (!string.IsNullOrEmpty(DisplayedRowIndexMember) && e.PropertyName == DisplayedRowIndexMember)
				convertedItem.DisplayedRowIndex = GetValue<double>(customDescriptor, DisplayedRowIndexMember, Double.NaN);
            if (!string.IsNullOrEmpty(DisplayedColumnIndexMember) && e.PropertyName == DisplayedColumnIndexMember)
                convertedItem.DisplayedColumnIndex = GetValue<double>(customDescriptor, DisplayedColumnIndexMember, Double.NaN);
            // A replaced predecessor list is handled by dropping tracking of the old list,
            // building a new diagram collection and tracking the new list, in that order.
            if (!string.IsNullOrEmpty(PredecessorsMember) && e.PropertyName == PredecessorsMember)
            {
                FinalizePredecessorSourceChangeHandling(customDescriptor);
                convertedItem.Predecessors = GetPredecessorItemCollection(customDescriptor, GetValue<IEnumerable>(customDescriptor, PredecessorsMember, null), cachedConvertedItemCollections[customDescriptor]);
                InitializePredecessorSourceChangeHandling(customDescriptor, convertedItem, convertedItemCollection);
            }
            this.isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Drops the three cache entries linking this task, its source predecessor list and the
        /// diagram list, and detaches the collection handler and those of the predecessors in the list.
        /// </summary>
        private void FinalizePredecessorSourceChangeHandling(object ganttChartItemDataContext)
        {
            // Without a predecessors member no predecessor list was ever tracked.
            if (string.IsNullOrEmpty(PredecessorsMember))
                return;
            if (cachedReferencedPredecessorConversions.ContainsKey(ganttChartItemDataContext))
            {
                INotifyCollectionChanged predecessorCollection = cachedReferencedPredecessorConversions[ganttChartItemDataContext];
                foreach (var customDescriptor in (IEnumerable)predecessorCollection)
                    FinalizeSourcePredecessorItemChangeHandling(customDescriptor);
                predecessorCollection.CollectionChanged -= SourcePredecessorCollection_CollectionChanged;
                cachedReferencedPredecessorConversions.Remove(ganttChartItemDataContext);
                cachedPredecessorsReferredItemCollections.Remove(predecessorCollection);
                cachedPredecessorConversions.Remove(predecessorCollection);
            }
        }

        /// <summary>
        /// Starts following a task's predecessor list when it is observable, linking it to the
        /// item's predecessor collection and to the diagram items used for lookups.
        /// </summary>
        private void InitializePredecessorSourceChangeHandling(object ganttChartItemDataContext, NetworkDiagramItem item, ObservableCollection<NetworkDiagramItem> items)
        {
            if (string.IsNullOrEmpty(PredecessorsMember))
                return;
            Type ganttChartItemDataContextType = ganttChartItemDataContext.GetType();
            var predecessorsMemberProperty = ganttChartItemDataContextType.GetProperty(PredecessorsMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            // A task type without the property is skipped instead of failing in GetValue.
            if (predecessorsMemberProperty == null)
                return;
            var predecessors = GetValue<IEnumerable>(ganttChartItemDataContext, PredecessorsMember, null);
            INotifyCollectionChanged predecessorCollection = predecessors as INotifyCollectionChanged;
            if (predecessorCollection == null)
                return;
            // Stale entries are cleared first so re-registration does not throw on duplicate keys.
            cachedReferencedPredecessorConversions.Remove(ganttChartItemDataContext);
            cachedPredecessorsReferredItemCollections.Remove(predecessorCollection);
            cachedPredecessorConversions.Remove(predecessorCollection);
            // Requires item.Predecessors to be a NetworkPredecessorItemCollection, which holds
            // when it was built by GetPredecessorItemCollection.
            cachedPredecessorConversions.Add(predecessorCollection, (NetworkPredecessorItemCollection)item.Predecessors);
            cachedPredecessorsReferredItemCollections.Add(predecessorCollection, items);
            cachedReferencedPredecessorConversions.Add(ganttChartItemDataContext, predecessorCollection);
            predecessorCollection.CollectionChanged += SourcePredecessorCollection_CollectionChanged;
            // The predecessors already in the list are followed too, paired with the diagram
            // predecessors by position, as those added later are.
            var sourceEnumerator = predecessors.GetEnumerator();
            var targetEnumerator = item.Predecessors.GetEnumerator();
            while (sourceEnumerator.MoveNext() && targetEnumerator.MoveNext())
                InitializeSourcePredecessorItemChangeHandling(sourceEnumerator.Current, targetEnumerator.Current, items);
        }

        /// <summary>
        /// Mirrors source predecessor list changes into the diagram predecessor collection; unlike
        /// task lists no second pass is needed, because references point into the diagram item
        /// collection, not this one.
        /// </summary>
        private void SourcePredecessorCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.isDuringInternalSourceUpdate)
                return;
            this.isDuringInternalTargetUpdate = true;
            INotifyCollectionChanged collection = sender as INotifyCollectionChanged;
            var target = cachedPredecessorConversions[collection];
            var targetItemCollection = cachedPredecessorsReferredItemCollections[collection];
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each new entry is inserted and tracked in one step, at consecutive positions
                    // from NewStartingIndex.
                    int index = e.NewStartingIndex;
                    foreach (var customDescriptor in e.NewItems)
                    {
                        InsertPredecessorItem(targetItemCollection, target, index, customDescriptor);
                        InitializeSourcePredecessorItemChangeHandling(customDescriptor, target[index], targetItemCollection);
                        index++;
                    }
                    break;
                // Removes from the end of the range backwards, taking the source objects from the
                // diagram entries' Tag.
                case NotifyCollectionChangedAction.Remove:
                    int startIndex = e.OldStartingIndex;
                    int i = startIndex + e.OldItems.Count;
                    while (i-- > startIndex)
                    {
                        var customDescriptor = target[i].Tag;
                        FinalizeSourcePredecessorItemChangeHandling(customDescriptor);
                        RemovePredecessorItem(target, i);
                    }
                    break;
                // Reset, Replace and Move rebuild every diagram predecessor from the sender's
                // current contents.
                default:
                    i = target.Count;
                    while (i-- > 0)
                    {
                        var customDescriptor = target[i].Tag;
                        FinalizeSourcePredecessorItemChangeHandling(customDescriptor);
                        RemovePredecessorItem(target, i);
                    }
                    var sourceItems = sender as IEnumerable;
                    int sourceIndex = 0;
                    foreach (var customDescriptor in sourceItems)
                    {
                        InsertPredecessorItem(targetItemCollection, target, sourceIndex, customDescriptor);
                        InitializeSourcePredecessorItemChangeHandling(customDescriptor, target[sourceIndex], targetItemCollection);
                        sourceIndex++;
                    }
                    break;
            }
            this.isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Stops following one source predecessor object; objects that do not raise PropertyChanged
        /// were never tracked.
        /// </summary>
        private void FinalizeSourcePredecessorItemChangeHandling(object dataContext)
        {
            INotifyPropertyChanged dataConextItem = dataContext as INotifyPropertyChanged;
            if (dataConextItem == null)
                return;
            dataConextItem.PropertyChanged -= SourcePredecessorItem_PropertyChanged;
            cachedPredecessorItemReferredItemCollections.Remove(dataConextItem);
            cachedConvertedPredecessorItems.Remove(dataConextItem);
        }

        /// <summary>
        /// Records which diagram predecessor and which diagram item collection belong to the source
        /// predecessor, replacing earlier entries for the same object.
        /// </summary>
        private void InitializeSourcePredecessorItemChangeHandling(object dataContext, NetworkPredecessorItem item, ObservableCollection<NetworkDiagramItem> ganttChartItems)
        {
            INotifyPropertyChanged dataConextItem = dataContext as INotifyPropertyChanged;
            if (dataConextItem == null)
                return;
            dataConextItem.PropertyChanged += SourcePredecessorItem_PropertyChanged;
            cachedPredecessorItemReferredItemCollections.Remove(dataConextItem);
            cachedConvertedPredecessorItems.Remove(dataConextItem);
            cachedConvertedPredecessorItems.Add(dataConextItem, item);
            cachedPredecessorItemReferredItemCollections.Add(dataConextItem, ganttChartItems);
        }

        /// <summary>
        /// Re-resolves the reference when the source predecessor's configured member changes; a
        /// task with no item in the cached diagram collection leaves Item null.
        /// </summary>
        private void SourcePredecessorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores notifications raised while this converter writes diagram changes into the
            // source.
            if (this.isDuringInternalSourceUpdate)
                return;
            this.isDuringInternalTargetUpdate = true;
            var customDescriptor = sender;
            var convertedItem = cachedConvertedPredecessorItems[customDescriptor];
            var convertedItemItemCollection = cachedPredecessorItemReferredItemCollections[customDescriptor];
            if (!string.IsNullOrEmpty(PredecessorItemMember) && e.PropertyName == PredecessorItemMember)
                convertedItem.Item = GetNetworkDiagramItem(GetValue<object>(customDescriptor, PredecessorItemMember, null), convertedItemItemCollection);
            this.isDuringInternalTargetUpdate = false;
        }

        /// <summary>
        /// Converter infrastructure level method. Do not use.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion runs one way only; any binding that pushes a value back gets
            // NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
