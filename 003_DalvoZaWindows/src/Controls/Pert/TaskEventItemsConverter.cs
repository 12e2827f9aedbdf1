/*
 * Converts any enumerable of source objects into an observable collection of chart items.
 * Configured property names are read and written by reflection to fill each item's content, text,
 * row, column and predecessor links. Convert builds every chart item first and resolves the links
 * afterwards, so a link can point at any item in the list, and each chart or link item keeps its
 * source object in Tag. With UpdateSourceOnTargetChanges on (the default), collection and property
 * events on the chart side write back into the source objects. With UpdateTargetOnSourceChanges
 * on, source events patch or rebuild the chart side, found through dictionaries keyed by source
 * object. Two flags stop a write made by one side's handler from being echoed back by the other,
 * and all settings are locked once the first conversion has run.
 */
namespace DalvoZa.Windows.Controls.Pert
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.Globalization;
	using System.Linq;
	using System.Reflection;
	using System.Windows;
	using System.Windows.Data;
	
	/// <summary>
	/// Defines a custom value converter for items.
	/// </summary>
	public class TaskEventItemsConverter : IValueConverter
	{
		const string conversionInitializedExceptionMessage = "Settings cannot be modified at this time because data conversion has already been initialized.";

		/// <summary>
		/// Each member field holds the name of a public instance property on the source objects; a
		/// null or empty name turns off mapping of that value in both directions, and reads then
		/// yield the default.
		/// </summary>
		string contentMember;
		string displayedTextMember;
		string displayedRowIndexMember, displayedColumnIndexMember;
		/// <summary>
		/// The predecessors member is read on each task object; the four members after it are read
		/// on each object inside that task's predecessor list.
		/// </summary>
		string predecessorsMember, predecessorItemMember, predecessorContentMember, predecessorDisplayedTextMember, predecessorEffortMember;

		/// <summary>
		/// Chart-to-source writing is on by default, while source-to-chart updating stays off
		/// unless it is set before the first conversion.
		/// </summary>
		bool updateSourceOnTargetChanges = true, updateTargetOnSourceChanges;
		/// <summary>
		/// The source flag is true while a chart-side handler writes into the source objects, and
		/// every source-side handler returns early while it is set; the target flag guards the
		/// opposite direction in the same way.
		/// </summary>
		bool isDuringInternalSourceUpdate, isDuringInternalTargetUpdate;
		/// <summary>
		/// Set by the first Convert call and never cleared, so every setter throws from then on for
		/// this converter instance.
		/// </summary>
		bool isConversionInitialized;

		/// <summary>
		/// Gets or sets the source binding member for the <see cref="PertChartItem.Content"/> property.
		/// </summary>
		public string ContentMember
		{
			get { return contentMember; }
			set
			{
				ValidateConversionState();
				contentMember = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the source binding member for the <see cref="PertChartItem.DisplayedText"/> property.
		/// </summary>
		public string DisplayedTextMember
		{
			get { return displayedTextMember; }
			set
			{
				ValidateConversionState();
				displayedTextMember = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the source binding member for the <see cref="PertChartItem.DisplayedRowIndex"/> property.
		/// </summary>
		public string DisplayedRowIndexMember
		{
			get { return displayedRowIndexMember; }
			set
			{
				ValidateConversionState();
				displayedRowIndexMember = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the source binding member for the <see cref="PertChartItem.DisplayedColumnIndex"/> property.
		/// </summary>
		public string DisplayedColumnIndexMember
		{
			get { return displayedColumnIndexMember; }
			set
			{
				ValidateConversionState();
				displayedColumnIndexMember = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the source binding member for the <see cref="PertChartItem.Predecessors"/> property.
		/// </summary>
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
		/// Gets or sets the source binding member for the <see cref="PredecessorItem.Item"/> of each value from <see cref="PredecessorItem"/> collection.
		/// </summary>
		public string PredecessorItemMember
		{
			get { return predecessorItemMember; }
			set
			{
				ValidateConversionState();
				predecessorItemMember = value;
			}
		}

		/// <summary>
		/// Gets or sets the source binding member for the <see cref="PredecessorItem.Content"/> of each value from <see cref="PredecessorItem"/> collection.
		/// </summary>
		public string PredecessorContentMember
		{
			get { return predecessorContentMember; }
			set
			{
				ValidateConversionState();
				predecessorContentMember = value;
			}
		}

		/// <summary>
		/// Gets or sets the source binding member for the <see cref="PredecessorItem.DisplayedText"/> of each value from <see cref="PredecessorItem"/> collection.
		/// </summary>
		public string PredecessorDisplayedTextMember
		{
			get { return predecessorDisplayedTextMember; }
			set
			{
				ValidateConversionState();
				predecessorDisplayedTextMember = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the source binding member for the <see cref="PredecessorItem.Effort"/> of each value from <see cref="PredecessorItem"/> collection.
		/// </summary>
		public string PredecessorEffortMember
		{
			get { return predecessorEffortMember; }
			set
			{
				ValidateConversionState();
				predecessorEffortMember = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to propagate the target changes to the source (allow two-way target changes propagation).
		/// </summary>
		public bool UpdateSourceOnTargetChanges { get { return updateSourceOnTargetChanges; } set
			{
				ValidateConversionState();
				updateSourceOnTargetChanges = value;
			} }

		/// <summary>
		/// Gets or sets a value indicating whether to propagate the source changes to the target.
		/// </summary>
		public bool UpdateTargetOnSourceChanges { get { return updateTargetOnSourceChanges; } set
			{
				ValidateConversionState();
				updateTargetOnSourceChanges = value;
			} }

		/// <summary>
		/// Every setter calls this first, so member names and sync flags stay the same for all
		/// collections this converter has produced and for all handlers it has hooked.
		/// </summary>
		void ValidateConversionState()
		{
			if (isConversionInitialized)
				throw new InvalidOperationException(conversionInitializedExceptionMessage);
		}

		/// <summary>
		/// Converts a source value (any object provided as <see cref="FrameworkElement.DataContext"/> for the <see cref="PertChartView"/> control instance to which this converter was associated)
		/// into an <see cref="PertChartView.Items"/> collection.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Flips the lock on the first call; from here on the property setters reject changes.
			if (!isConversionInitialized)
				isConversionInitialized = true;
			var dataContext = value as IEnumerable;
			// Called with the incoming value: if this same collection was converted and hooked
			// before, its old handlers and cache entry are dropped first. Without this, the Add
			// into cachedConversions would hit a duplicate key and events would be handled twice.
			FinalizeSourceChangeHandling(dataContext);
			// A null value, or one that is not an IEnumerable, gives a null target, and the hook
			// steps then do nothing.
			var target = GetTarget(dataContext);
			// Runs after the target exists, because source and chart items are paired by position.
			InitializeSourceChangeHandling(dataContext, target);
			return target;
		}

		ObservableCollection<PertChartItem> GetTarget(IEnumerable dataContext)
		{
			if (dataContext == null)
				return null;
			return GetPertChartItemCollection(dataContext);
		}

		#region PertChartItem

		/// <summary>
		/// Two passes: all items are inserted first, then links are resolved. For example, if item
		/// 0 lists item 2 as a predecessor, item 2 already exists when item 0's links are looked
		/// up.
		/// </summary>
		ObservableCollection<PertChartItem> GetPertChartItemCollection(IEnumerable dataContext)
		{
			var items = new ObservableCollection<PertChartItem>();
			int index = 0;
			foreach (var i in dataContext)
				InsertPertChartItem(items, index++, i);
			foreach (var item in items)
				SetPertChartItemPredecessors(item, items);
			// Keep in sync
			if (UpdateSourceOnTargetChanges)
				items.CollectionChanged += (sender, e) =>
					{
						// Changes made by the source-side handlers set the target flag, so they
						// are not written back into the source.
						if (isDuringInternalTargetUpdate)
							return;
						isDuringInternalSourceUpdate = true;
						// Removals run before insertions, so a Replace (old and new items at one
						// index) removes the source entries and then inserts fresh ones at the
						// same position.
						if (e.OldItems != null)
						{
							foreach (PertChartItem item in e.OldItems)
							{
								item.PropertyChanged -= Item_PropertyChanged;
								FinalizeSourceItemChangeHandling(item.Tag);
							}
							// The same index range is removed from the source list, which requires
							// the source list order to match the chart collection.
							RemoveCustomItems(dataContext, e.OldStartingIndex, e.OldItems.Count);
						}
						else if (e.Action == NotifyCollectionChangedAction.Reset && dataContext is IList)
						{
							// A cleared chart collection carries no old items: the whole source list
							// goes.
							foreach (var customPertChartItem in (IList)dataContext)
								FinalizeSourceItemChangeHandling(customPertChartItem);
							// Clear raises Reset with no OldItems, so the whole source list is
							// unhooked and emptied here instead.
							RemoveCustomItems(dataContext, 0, ((IList)dataContext).Count);
						}
						if (e.NewItems != null)
						{
							// Each new chart item gets a newly created source object, and its Tag
							// is pointed at that object.
							InsertCustomPertChartItems(dataContext, e.NewStartingIndex, e.NewItems);
							foreach (PertChartItem item in e.NewItems)
							{
								item.PropertyChanged += Item_PropertyChanged;
								// The new source object is hooked so that later edits made
								// directly on it flow back to this chart item.
								if (UpdateTargetOnSourceChanges)
									InitializeSourceItemChangeHandling(item.Tag, item, items);
							}
						}
						isDuringInternalSourceUpdate = false;
					};
			return items;
		}
		
		void InsertPertChartItem(ObservableCollection<PertChartItem> items, int index, object customPertChartItem)
		{
			// Members that are not set leave Content and DisplayedText null and both indexes NaN.
			var item = new PertChartItem
			{
				Content = GetValue(customPertChartItem, ContentMember, (object)null),
				DisplayedText = GetValue(customPertChartItem, DisplayedTextMember, (string)null),
				DisplayedRowIndex = GetValue(customPertChartItem, DisplayedRowIndexMember, double.NaN),
				DisplayedColumnIndex = GetValue(customPertChartItem, DisplayedColumnIndexMember, double.NaN),
				Tag = customPertChartItem,
			};
			items.Insert(index, item);
			// Chart-side property edits are forwarded to the source object held in Tag.
			if (UpdateSourceOnTargetChanges)
				item.PropertyChanged += Item_PropertyChanged;
		}

		void SetPertChartItemPredecessors(PertChartItem item, ObservableCollection<PertChartItem> items)
		{
			object customPertChartItem = item.Tag;
			// Links are resolved against the whole chart collection, so this must run after every
			// item has been inserted.
			item.Predecessors = GetPredecessorItemCollection(customPertChartItem, GetValue<IEnumerable>(customPertChartItem, PredecessorsMember, null), items);
		}

		/// <summary>
		/// Unhooks before removing. Its callers run with the target flag set, so the chart
		/// collection's own handler ignores the removal.
		/// </summary>
		void RemovePertChartItem(ObservableCollection<PertChartItem> items, int index)
		{
			var item = items[index];
			if (UpdateSourceOnTargetChanges)
				item.PropertyChanged -= Item_PropertyChanged;
			items.RemoveAt(index);
		}

		/// <summary>
		/// Only the four mapped properties are written back; any other property name is ignored,
		/// and link edits travel through the predecessor collection's own handlers.
		/// </summary>
		void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (isDuringInternalTargetUpdate)
				return;
			isDuringInternalSourceUpdate = true;
			var item = sender as PertChartItem;
			object customPertChartItem = item.Tag;
			switch (e.PropertyName)
			{
				case "Content": SetValue(customPertChartItem, ContentMember, item.Content); break;
				case "DisplayedText": SetValue(customPertChartItem, DisplayedTextMember, item.DisplayedText); break;
				case "DisplayedRowIndex": SetValue(customPertChartItem, DisplayedRowIndexMember, item.DisplayedRowIndex); break;
				case "DisplayedColumnIndex": SetValue(customPertChartItem, DisplayedColumnIndexMember, item.DisplayedColumnIndex); break;
			}
			isDuringInternalSourceUpdate = false;
		}

		#endregion
		#region Predecessors

		/// <summary>
		/// The first argument is the source task that owns the links, and dataContext is its
		/// predecessor list, which may be null. The lambda captures both.
		/// </summary>
		PredecessorItemCollection GetPredecessorItemCollection(object ganttChartItemDataContext, IEnumerable dataContext, ObservableCollection<PertChartItem> ganttChartItems)
		{
			var items = new PredecessorItemCollection();
			if (dataContext != null)
			{
				int index = 0;
				foreach (var i in dataContext)
					InsertPredecessorItem(ganttChartItems, items, index++, i);
			}
			// Keep in sync
			if (UpdateSourceOnTargetChanges)
				items.CollectionChanged += (sender, e) =>
					{
						if (isDuringInternalTargetUpdate)
							return;
						isDuringInternalSourceUpdate = true;
						if (e.OldItems != null)
						{
							// A task without a source list has nothing to remove from it.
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
							if (dataContext == null)
							{
								// If the task had no source list, one is created from the declared
								// property type and assigned to the task. Without a predecessors
								// member name there is nowhere to store the link, so the insertion
								// is dropped.
								if (string.IsNullOrEmpty(PredecessorsMember))
								{
									isDuringInternalSourceUpdate = false;
									return;
								}
								var itemType = ganttChartItemDataContext.GetType();
								var itemProperty = itemType.GetProperty(PredecessorsMember, BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty);
								if (itemProperty == null)
								{
									isDuringInternalSourceUpdate = false;
									return;
								}
								var predecessorItemType = itemProperty.PropertyType;
								// The property type must be a concrete IList with a parameterless
								// constructor; otherwise the insertion is dropped.
								dataContext = Activator.CreateInstance(predecessorItemType) as IList;
								if (dataContext == null)
								{
									isDuringInternalSourceUpdate = false;
									return;
								}
								// The captured dataContext now refers to the new list, so later
								// events on this chart collection reuse it instead of creating
								// another.
								SetValue(ganttChartItemDataContext, PredecessorsMember, dataContext);
							}
							// Like task insertion, each new link gets a fresh source object, and
							// its Tag is set to it.
							InsertCustomPredecessorItems(dataContext, e.NewStartingIndex, e.NewItems);
							foreach (PredecessorItem item in e.NewItems)
							{
								item.PropertyChanged += PredecessorItem_PropertyChanged;
								if (UpdateTargetOnSourceChanges)
									InitializeSourcePredecessorItemChangeHandling(item.Tag, item, ganttChartItems);
							}
						}
						isDuringInternalSourceUpdate = false;
					};
			return items;
		}

		/// <summary>
		/// The linked task is found by matching the source link's referenced object against chart
		/// item Tags; no match leaves Item null. Effort defaults to TimeSpan.Zero when its member
		/// is not set.
		/// </summary>
		void InsertPredecessorItem(
			ObservableCollection<PertChartItem> ganttChartItems, PredecessorItemCollection items,
			int index, object customPredecessorItem)
		{
			var item = new PredecessorItem
			{
				Item = GetPertChartItem(GetValue<object>(customPredecessorItem, PredecessorItemMember, null), ganttChartItems),
				Content = GetValue<object>(customPredecessorItem, PredecessorContentMember, null),
				DisplayedText = GetValue<string>(customPredecessorItem, PredecessorDisplayedTextMember, null),
				Effort = GetValue<TimeSpan>(customPredecessorItem, PredecessorEffortMember, TimeSpan.Zero),
				Tag = customPredecessorItem,
			};
			items.Insert(index, item);
			if (UpdateSourceOnTargetChanges)
				item.PropertyChanged += PredecessorItem_PropertyChanged;
		}

		/// <summary>
		/// Unhooks before removing; it is called only from source-side handlers, which run with the
		/// target flag set.
		/// </summary>
		void RemovePredecessorItem(ObservableCollection<PredecessorItem> items, int index)
		{
			var item = items[index];
			if (UpdateSourceOnTargetChanges)
				item.PropertyChanged -= PredecessorItem_PropertyChanged;
			items.RemoveAt(index);
		}

		/// <summary>
		/// For Item, the linked chart item's Tag (its source task) is written, or null when the
		/// link is cleared.
		/// </summary>
		void PredecessorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (isDuringInternalTargetUpdate)
				return;
			isDuringInternalSourceUpdate = true;
			var item = sender as PredecessorItem;
			object customPredecessorItem = item.Tag;
			switch (e.PropertyName)
			{
				case "Item": SetValue(customPredecessorItem, PredecessorItemMember, item.Item != null ? item.Item.Tag : null); break;
				case "Content": SetValue(customPredecessorItem, PredecessorContentMember, item.Content); break;
				case "DisplayedText": SetValue(customPredecessorItem, PredecessorDisplayedTextMember, item.DisplayedText); break;
				case "Effort": SetValue(customPredecessorItem, PredecessorEffortMember, item.Effort); break;
			}
			isDuringInternalSourceUpdate = false;
		}
		
		/// <summary>
		/// Works only when the source is an IList whose runtime type has exactly one generic
		/// argument, for example ObservableCollection&lt;Task&gt;; that argument is the element
		/// type and needs a parameterless constructor.
		/// </summary>
		void InsertCustomPertChartItems(IEnumerable dataContext, int index, IEnumerable items)
		{
			var customItems = dataContext as IList;
			if (customItems == null)
				return;
			var collectionType = customItems.GetType();
			var typeParameters = collectionType.GetGenericArguments();
			if (typeParameters.Length != 1)
				return;
			var customPertChartItemType = typeParameters[0];
			foreach (PertChartItem item in items)
			{
				var customPertChartItem = Activator.CreateInstance(customPertChartItemType);
				SetValue(customPertChartItem, ContentMember, item.Content);
				SetValue(customPertChartItem, DisplayedTextMember, item.DisplayedText);
				SetValue(customPertChartItem, DisplayedRowIndexMember, item.DisplayedRowIndex);
				SetValue(customPertChartItem, DisplayedColumnIndexMember, item.DisplayedColumnIndex);
				// The chart item's existing links are turned into a new source list of the type
				// declared by the predecessors property.
				SetValue(customPertChartItem, PredecessorsMember, GetCustomPredecessorItemCollection(customPertChartItemType, PredecessorsMember, item.Predecessors));
				// Tag is repointed so that later property edits on this chart item reach the newly
				// created source object.
				item.Tag = customPertChartItem;
				customItems.Insert(index++, customPertChartItem);
			}
		}

		/// <summary>
		/// Follows the same rules as task insertion: the element type comes from the list's single
		/// generic argument.
		/// </summary>
		void InsertCustomPredecessorItems(IEnumerable dataContext, int index, IEnumerable items)
		{
			var customItems = dataContext as IList;
			if (customItems == null)
				return;
			var collectionType = customItems.GetType();
			var typeParameters = collectionType.GetGenericArguments();
			if (typeParameters.Length != 1)
				return;
			var customPredecessorItemType = typeParameters[0];
			foreach (PredecessorItem item in items)
			{
				var customPredecessorItem = Activator.CreateInstance(customPredecessorItemType);
				// The link stores the referenced source task (the linked chart item's Tag), not
				// the chart item itself.
				SetValue(customPredecessorItem, PredecessorItemMember, item.Item != null ? item.Item.Tag : null);
				SetValue(customPredecessorItem, PredecessorContentMember, item.Content);
				SetValue(customPredecessorItem, PredecessorDisplayedTextMember, item.DisplayedText);
				SetValue(customPredecessorItem, PredecessorEffortMember, item.Effort);
				item.Tag = customPredecessorItem;
				customItems.Insert(index++, customPredecessorItem);
			}
		}

		/// <summary>
		/// Removes from the end of the range backwards so the remaining indexes stay valid; with
		/// index 2 and count 3 it removes at 4, 3 and then 2. A non-IList source is left unchanged.
		/// </summary>
		void RemoveCustomItems(IEnumerable dataContext, int index, int count)
		{
			var customItems = dataContext as IList;
			if (customItems != null)
				while (count-- > 0)
					customItems.RemoveAt(index + count);
		}

		/// <summary>
		/// Returns null when no member is set or when the declared property type does not yield an
		/// IList.
		/// </summary>
		IEnumerable GetCustomPredecessorItemCollection(Type customPertChartItemType, string predecessorsMember, IEnumerable items)
		{
			if (string.IsNullOrEmpty(predecessorsMember))
				return null;
			var itemProperty = customPertChartItemType.GetProperty(predecessorsMember, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
			var customPredecessorItemCollectionType = itemProperty.PropertyType;
			var customItems = Activator.CreateInstance(customPredecessorItemCollectionType) as IList;
			if (customItems == null)
				return null;
			InsertCustomPredecessorItems(customItems, 0, items);
			return customItems;
		}

		/// <summary>
		/// Tag is typed object, so == here is reference equality: a link resolves only to the very
		/// same source instance.
		/// </summary>
		PertChartItem GetPertChartItem(object customPertChartItem, ObservableCollection<PertChartItem> items)
		{
			return items.FirstOrDefault(i => i.Tag == customPertChartItem);
		}

		#endregion
		#region Helpers

		/// <summary>
		/// The member must name a public instance property on the object's runtime type. The cast
		/// unboxes, so value types must match exactly; for example, an int property read as double
		/// does not cast.
		/// </summary>
		static T GetValue<T>(object source, string member, T defaultValue)
		{
			if (string.IsNullOrEmpty(member))
				return defaultValue;
			var sourceType = source.GetType();
			var property = sourceType.GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
			return (T)property.GetValue(source, null);
		}

		/// <summary>
		/// The property must accept the value's type; for example, row and column indexes are
		/// written as double.
		/// </summary>
		static void SetValue<T>(object target, string member, T value)
		{
			if (string.IsNullOrEmpty(member))
				return;
			var targetType = target.GetType();
			var property = targetType.GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty);
			property.SetValue(target, value, null);
		}

		#endregion
		#region Update Target on Source Changes

		/// <summary>
		/// Maps each watched source collection to the chart collection built from it, so the shared
		/// handler can find its target from the sender.
		/// </summary>
		Dictionary<INotifyCollectionChanged, ObservableCollection<PertChartItem>> cachedConversions = new Dictionary<INotifyCollectionChanged, ObservableCollection<PertChartItem>>();

		/// <summary>
		/// When source-to-chart updating is off, nothing was hooked, so there is nothing to undo.
		/// </summary>
		void FinalizeSourceChangeHandling(IEnumerable dataContext)
		{
			if (!UpdateTargetOnSourceChanges)
				return;
			if (dataContext != null)
				foreach (var item in dataContext)
					FinalizeSourceItemChangeHandling(item);
			var sourceCollection = dataContext as INotifyCollectionChanged;
			if (sourceCollection == null)
				return;
			sourceCollection.CollectionChanged -= SourceCollection_CollectionChanged;
			cachedConversions.Remove(sourceCollection);
		}

		void InitializeSourceChangeHandling(IEnumerable dataContext, ObservableCollection<PertChartItem> target)
		{
			if (!UpdateTargetOnSourceChanges)
				return;
			if (dataContext != null)
			{
				var sourceEnumerator = dataContext.GetEnumerator();
				var targetEnumerator = target.GetEnumerator();
				// Pairs the source and chart items by position and stops at the end of the shorter
				// sequence.
				while (sourceEnumerator.MoveNext() && targetEnumerator.MoveNext())
					InitializeSourceItemChangeHandling(sourceEnumerator.Current, targetEnumerator.Current, target);
			}
			var sourceCollection = dataContext as INotifyCollectionChanged;
			if (sourceCollection != null)
			{
				cachedConversions.Add(sourceCollection, target);
				sourceCollection.CollectionChanged += SourceCollection_CollectionChanged;
			}
		}

		/// <summary>
		/// Add inserts the whole batch, then resolves its links, then hooks it, so links between
		/// items in the same batch resolve.
		/// </summary>
		void SourceCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (isDuringInternalSourceUpdate)
				return;
			isDuringInternalTargetUpdate = true;
			var dataContext = sender as INotifyCollectionChanged;
			var target = cachedConversions[dataContext];
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					var itemsAdded = new List<PertChartItem>();
					var addedIndex = e.NewStartingIndex;
					foreach (object item in e.NewItems)
					{
						InsertPertChartItem(target, addedIndex, item);
						itemsAdded.Add(target[addedIndex]);
						addedIndex++;
					}
					foreach (var t in itemsAdded)
						SetPertChartItemPredecessors(t, target);
					foreach (var t in itemsAdded)
					{
						var source = t.Tag;
						InitializeSourceItemChangeHandling(source, t, target);
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					// An entire range: Remove(index, itemsCount)
					var removedIndex = e.OldStartingIndex;
					// For example, OldStartingIndex 1 with 2 old items gives removedUpTo 3, and
					// the loop removes index 2 and then index 1.
					var removedUpTo = removedIndex + e.OldItems.Count;
					while (removedUpTo-- > removedIndex)
					{
						var source = target[removedUpTo].Tag;
						FinalizeSourceItemChangeHandling(source);
						RemovePertChartItem(target, removedUpTo);
					}
					break;
				// Reset, Replace and Move all rebuild the chart collection from the sender's
				// current contents.
				default:
					// resets
					for (var index = target.Count; index-- > 0; )
					{
						var source = target[index].Tag;
						FinalizeSourceItemChangeHandling(source);
						RemovePertChartItem(target, index);
					}
					var changedSourceItems = sender as IEnumerable;
					int changedIndex = 0;
					foreach (object item in changedSourceItems)
					{
						InsertPertChartItem(target, changedIndex, item);
						changedIndex++;
					}
					foreach (var item in target)
						SetPertChartItemPredecessors(item, target);
					foreach (var item in target)
					{
						var source = item.Tag;
						InitializeSourceItemChangeHandling(source, item, target);
					}
					break;
			}
			isDuringInternalTargetUpdate = false;
		}

		/// <summary>
		/// Per source object: the chart item built from it and the chart collection holding that
		/// item, used by the property handler.
		/// </summary>
		Dictionary<object, PertChartItem> cachedConvertedItems = new Dictionary<object, PertChartItem>();
		Dictionary<object, ObservableCollection<PertChartItem>> cachedConvertedItemCollections = new Dictionary<object, ObservableCollection<PertChartItem>>();

		/// <summary>
		/// The task's link list is unhooked first, then the task itself; non-notifying objects were
		/// never hooked.
		/// </summary>
		void FinalizeSourceItemChangeHandling(object dataContext)
		{
			var item = dataContext as INotifyPropertyChanged;
			if (item == null)
				return;
			FinalizePredecessorSourceChangeHandling(item);
			item.PropertyChanged -= SourceItem_PropertyChanged;
			cachedConvertedItemCollections.Remove(item);
			cachedConvertedItems.Remove(item);
		}

		void InitializeSourceItemChangeHandling(object dataContext, PertChartItem item, ObservableCollection<PertChartItem> items)
		{
			var source = dataContext as INotifyPropertyChanged;
			if (source == null)
				return;
			// Internal caches
			cachedConvertedItemCollections.Remove(source);
			// Entries are removed before they are added, so registering the same object again
			// replaces them instead of throwing on a duplicate key.
			cachedConvertedItems.Remove(source);
			cachedConvertedItems.Add(source, item);
			cachedConvertedItemCollections.Add(source, items);
			source.PropertyChanged += SourceItem_PropertyChanged;
			InitializePredecessorSourceChangeHandling(source, item, items);
		}

		/// <summary>
		/// Each mapped member is compared by name. A change of the predecessors member replaces the
		/// chart item's whole link collection, after the old source list has been unhooked.
		/// </summary>
		void SourceItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (isDuringInternalSourceUpdate)
				return;
			isDuringInternalTargetUpdate = true;
			var dataContext = sender;
			var item = cachedConvertedItems[dataContext];
			var items = cachedConvertedItemCollections[dataContext];
			if (!string.IsNullOrEmpty(ContentMember) && e.PropertyName == ContentMember)
				item.Content = GetValue(dataContext, ContentMember, (object)null);
			if (!string.IsNullOrEmpty(DisplayedTextMember) && e.PropertyName == DisplayedTextMember)
				item.DisplayedText = GetValue(dataContext, DisplayedTextMember, (string)null);
			if (!string.IsNullOrEmpty(DisplayedRowIndexMember) && e.PropertyName == DisplayedRowIndexMember)
				item.DisplayedRowIndex = GetValue(dataContext, DisplayedRowIndexMember, double.NaN);
			if (!string.IsNullOrEmpty(DisplayedColumnIndexMember) && e.PropertyName == DisplayedColumnIndexMember)
				item.DisplayedColumnIndex = GetValue(dataContext, DisplayedColumnIndexMember, double.NaN);
			if (!string.IsNullOrEmpty(PredecessorsMember) && e.PropertyName == PredecessorsMember)
			{
				FinalizePredecessorSourceChangeHandling(dataContext);
				// The new links are resolved against the collection cached for this task.
				item.Predecessors = GetPredecessorItemCollection(dataContext, GetValue<IEnumerable>(dataContext, PredecessorsMember, null), cachedConvertedItemCollections[dataContext]);
				InitializePredecessorSourceChangeHandling(dataContext, item, items);
			}
			isDuringInternalTargetUpdate = false;
		}

		/// <summary>
		/// Link caches: task to its watched link list, that list to the chart links built from it,
		/// and that list to the chart collection its links resolve against.
		/// </summary>
		Dictionary<object, INotifyCollectionChanged> cachedReferencedPredecessorConversions = new Dictionary<object, INotifyCollectionChanged>();
		Dictionary<INotifyCollectionChanged, PredecessorItemCollection> cachedPredecessorConversions = new Dictionary<INotifyCollectionChanged, PredecessorItemCollection>();
		Dictionary<INotifyCollectionChanged, ObservableCollection<PertChartItem>> cachedPredecessorsReferredItemCollections = new Dictionary<INotifyCollectionChanged, ObservableCollection<PertChartItem>>();

		/// <summary>
		/// Unhooks the task's watched link list and every link in it, then drops the three cache
		/// entries.
		/// </summary>
		void FinalizePredecessorSourceChangeHandling(object ganttChartItemDataContext)
		{
			if (string.IsNullOrEmpty(PredecessorsMember))
				return;
			if (cachedReferencedPredecessorConversions.ContainsKey(ganttChartItemDataContext))
			{
				var sourceCollection = cachedReferencedPredecessorConversions[ganttChartItemDataContext];
				foreach (var source in (IEnumerable)sourceCollection)
					FinalizeSourcePredecessorItemChangeHandling(source);
				sourceCollection.CollectionChanged -= SourcePredecessorCollection_CollectionChanged;
				cachedReferencedPredecessorConversions.Remove(ganttChartItemDataContext);
				cachedPredecessorsReferredItemCollections.Remove(sourceCollection);
				cachedPredecessorConversions.Remove(sourceCollection);
			}
		}

		/// <summary>
		/// Requires the property to exist and its value to raise collection events; a plain list of
		/// links is converted but not watched.
		/// </summary>
		void InitializePredecessorSourceChangeHandling(object ganttChartItemDataContext, PertChartItem item, ObservableCollection<PertChartItem> items)
		{
			if (string.IsNullOrEmpty(PredecessorsMember))
				return;
			var itemType = ganttChartItemDataContext.GetType();
			var itemProperty = itemType.GetProperty(PredecessorsMember, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
			if (itemProperty == null)
				return;
			var value = GetValue<IEnumerable>(ganttChartItemDataContext, PredecessorsMember, null);
			var sourceCollection = value as INotifyCollectionChanged;
			if (sourceCollection == null)
				return;
			// Internal caches
			cachedReferencedPredecessorConversions.Remove(ganttChartItemDataContext);
			cachedPredecessorsReferredItemCollections.Remove(sourceCollection);
			cachedPredecessorConversions.Remove(sourceCollection);
			// The chart item's current link collection is stored, so later source events patch
			// that exact instance.
			cachedPredecessorConversions.Add(sourceCollection, item.Predecessors);
			cachedPredecessorsReferredItemCollections.Add(sourceCollection, items);
			cachedReferencedPredecessorConversions.Add(ganttChartItemDataContext, sourceCollection);
			sourceCollection.CollectionChanged += SourcePredecessorCollection_CollectionChanged;
			// The links already in the list are watched too, paired with the chart links by
			// position, as the links added later are.
			var sourceEnumerator = value.GetEnumerator();
			var targetEnumerator = item.Predecessors.GetEnumerator();
			while (sourceEnumerator.MoveNext() && targetEnumerator.MoveNext())
				InitializeSourcePredecessorItemChangeHandling(sourceEnumerator.Current, targetEnumerator.Current, items);
		}

		/// <summary>
		/// Applies source link list changes to the cached chart link collection; its structure
		/// mirrors the task handler.
		/// </summary>
		void SourcePredecessorCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (isDuringInternalSourceUpdate)
				return;
			isDuringInternalTargetUpdate = true;
			var dataContext = sender as INotifyCollectionChanged;
			var itemPredecessors = cachedPredecessorConversions[dataContext];
			var items = cachedPredecessorsReferredItemCollections[dataContext];
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					var addedIndex = e.NewStartingIndex;
					foreach (object item in e.NewItems)
					{
						InsertPredecessorItem(items, itemPredecessors, addedIndex, item);
						// The index is used to fetch the link that was just inserted, so it can be
						// hooked to its source.
						InitializeSourcePredecessorItemChangeHandling(item, itemPredecessors[addedIndex], items);
						addedIndex++;
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					// An entire range: Remove(index, itemsCount)
					var removedIndex = e.OldStartingIndex;
					// The links are removed from the end of the range backwards, so the lower
					// indexes stay valid.
					var removedUpTo = removedIndex + e.OldItems.Count;
					while (removedUpTo-- > removedIndex)
					{
						var source = itemPredecessors[removedUpTo].Tag;
						FinalizeSourcePredecessorItemChangeHandling(source);
						RemovePredecessorItem(itemPredecessors, removedUpTo);
					}
					break;
				default:
					// resets
					for (var index = itemPredecessors.Count; index-- > 0; )
					{
						var source = itemPredecessors[index].Tag;
						FinalizeSourcePredecessorItemChangeHandling(source);
						RemovePredecessorItem(itemPredecessors, index);
					}
					var changedSourceItems = sender as IEnumerable;
					int changedIndex = 0;
					foreach (object item in changedSourceItems)
					{
						InsertPredecessorItem(items, itemPredecessors, changedIndex, item);
						InitializeSourcePredecessorItemChangeHandling(item, itemPredecessors[changedIndex], items);
						changedIndex++;
					}
					break;
			}
			isDuringInternalTargetUpdate = false;
		}

		/// <summary>
		/// Per source link: the chart link built from it and the chart collection its Item is
		/// resolved against.
		/// </summary>
		Dictionary<object, PredecessorItem> cachedConvertedPredecessorItems = new Dictionary<object, PredecessorItem>();
		Dictionary<object, ObservableCollection<PertChartItem>> cachedPredecessorItemReferredItemCollections = new Dictionary<object, ObservableCollection<PertChartItem>>();

		/// <summary>
		/// Only notifying link objects were hooked, so any other object is skipped.
		/// </summary>
		void FinalizeSourcePredecessorItemChangeHandling(object dataContext)
		{
			var source = dataContext as INotifyPropertyChanged;
			if (source == null)
				return;
			source.PropertyChanged -= SourcePredecessorItem_PropertyChanged;
			cachedPredecessorItemReferredItemCollections.Remove(source);
			cachedConvertedPredecessorItems.Remove(source);
		}

		void InitializeSourcePredecessorItemChangeHandling(object dataContext, PredecessorItem item, ObservableCollection<PertChartItem> ganttChartItems)
		{
			var source = dataContext as INotifyPropertyChanged;
			if (source == null)
				return;
			// Removing before adding lets a link registered twice replace its entries instead of
			// throwing.
			source.PropertyChanged += SourcePredecessorItem_PropertyChanged;
			cachedPredecessorItemReferredItemCollections.Remove(source);
			cachedConvertedPredecessorItems.Remove(source);
			cachedConvertedPredecessorItems.Add(source, item);
			cachedPredecessorItemReferredItemCollections.Add(source, ganttChartItems);
		}

		/// <summary>
		/// A change of the referenced-task member re-resolves the chart link against the cached
		/// chart collection.
		/// </summary>
		void SourcePredecessorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (isDuringInternalSourceUpdate)
				return;
			isDuringInternalTargetUpdate = true;
			var dataContext = sender;
			var item = cachedConvertedPredecessorItems[dataContext];
			var ganttChartItems = cachedPredecessorItemReferredItemCollections[dataContext];
			if (!string.IsNullOrEmpty(PredecessorItemMember) && e.PropertyName == PredecessorItemMember)
				item.Item = GetPertChartItem(GetValue<object>(dataContext, PredecessorItemMember, null), ganttChartItems);
			if (!string.IsNullOrEmpty(PredecessorContentMember) && e.PropertyName == PredecessorContentMember)
				item.Content = GetValue<object>(dataContext, PredecessorContentMember, null);
			if (!string.IsNullOrEmpty(PredecessorDisplayedTextMember) && e.PropertyName == PredecessorDisplayedTextMember)
				item.DisplayedText = GetValue<string>(dataContext, PredecessorDisplayedTextMember, null);
			if (!string.IsNullOrEmpty(PredecessorEffortMember) && e.PropertyName == PredecessorEffortMember)
				item.Effort = GetValue<TimeSpan>(dataContext, PredecessorEffortMember, TimeSpan.Zero);
			isDuringInternalTargetUpdate = false;
		}

		#endregion

		/// <summary>
		/// Not supported.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Changes reach the source through the event handlers on the collections that Convert
			// returned, not through this method.
			throw new NotSupportedException();
		}
	}
}
