/*
 * Records item property changes, insertions and removals as undo steps, groups them into units by
 * time gap and drag-drop linking, and replays whole units through Undo and Redo. It also passes
 * hierarchy and dependency queries on to managedItems, returning null or -1 while that is absent.
 * The schedule part walks a moment forward or backward past nonworking intervals, days outside the
 * working or visible week and times outside the working or visible day, repeating until a full
 * pass changes nothing. Those results can be stored in per-lookup dictionaries keyed by the input
 * moment; these exist only while IsScheduleCachingEnabled is true and are only used when no
 * explicit Schedule is passed.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalvoZa.Windows.Data;
using System.ComponentModel;
using System.Media;

namespace DalvoZa.Windows.Controls
{
    [LicenseProvider(typeof(DalvoZa.ComponentModel.KeyLicFileLicenseProvider))]
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        #region Undo/Redo

        /// <summary>
        /// Two consecutive changes whose DateTime values differ by less than this limit belong to
        /// the same undo unit. PushUndoOperation, EnsureUndoQueue, Undo and Redo all apply this
        /// same boundary test.
        /// </summary>
        public TimeSpan UndoLinkingTimeLimit { get { return (TimeSpan)GetValue(UndoLinkingTimeLimitProperty); } set { SetValue(UndoLinkingTimeLimitProperty, value); } }

        /// <summary>
        /// PushUndoOperation, EnsureUndoQueue and Undo use these lists without null checks.
        /// CanUndo, CanRedo and ClearUndoQueue tolerate null lists.
        /// </summary>
        private void InitializeChangeRecording()
        {
            undoableOperations = new List<Change>();
            redoableOperations = new List<Change>();
        }

        /// <summary>
        /// After this, CanUndo and CanRedo return false because both lists are null, and
        /// UndoQueueCount reports zero.
        /// </summary>
        private void FinalizeChangeRecording()
        {
            redoableOperations.Clear();
            undoableOperations.Clear();
            redoableOperations = null;
            undoableOperations = null;
            undoUnitCount = 0;
        }

        /// <summary>
        /// Nothing is recorded when undo is off, when UndoLimit is zero or negative, while a replay
        /// is running, or while PrepareForCollectionUndo has suspended pushes.
        /// </summary>
        internal void PushUndoOperation(Change change)
        {
            if (!IsUndoEnabled || UndoLimit <= 0 || isDuringUndoRedoOperation || !AllowPushUndoOperations)
                return;

            // Every change made during a drag is marked linked, so a whole drag is one unit,
            // however long it takes.
            change.IsLinked = IsDuringDragDrop;
            // The copied timestamp gives a zero gap to the last change, which is below any
            // positive UndoLinkingTimeLimit, so the change joins that change's unit.
            if (change is LinkingCompleted && undoableOperations.Count > 0)
                change.DateTime = undoableOperations[undoableOperations.Count - 1].DateTime;
            // Trimming runs before the new change is counted. The unit count can therefore reach
            // UndoLimit + 1 until the next push trims it.
            EnsureUndoQueue();
            // IncreaseUndoUnitCount reads the last recorded change, so it must run before the Add
            // below.
            IncreaseUndoUnitCount(change);
            // Any new change discards the redo history, so Redo can only replay what was undone
            // since the last edit.
            redoableOperations.Clear();
            undoableOperations.Add(change);
            OnUndoQueueChanged();
        }

        /// <summary>
        /// Drops whole units from the oldest end until the unit count is within UndoLimit, using
        /// the same boundary test as Undo. Example with a 1 s limit and unlinked changes at 0.0 s,
        /// 0.5 s and 2.0 s: 0.0 is removed; the gap to 0.5 is 0.5 s, so removal continues; 0.5 is
        /// removed; the gap to 2.0 is 1.5 s, so the loop stops. One unit is gone and the count
        /// drops by one.
        /// </summary>
        private void EnsureUndoQueue()
        {
            while (undoUnitCount > UndoLimit && undoableOperations.Count > 0)
            {
                DateTime previousDateTime = undoableOperations[0].DateTime;
                bool previousIsLinked = undoableOperations[0].IsLinked;
                DateTime dateTime;
                while (true)
                {
                    // Here dateTime and isLinked describe the change about to be removed, while
                    // previousDateTime and previousIsLinked are reloaded from the new head of the
                    // list.
                    dateTime = previousDateTime;
                    bool isLinked = previousIsLinked;
                    undoableOperations.RemoveAt(0);
                    if (undoableOperations.Count <= 0)
                        break;
                    previousDateTime = undoableOperations[0].DateTime;
                    previousIsLinked = undoableOperations[0].IsLinked;
                    if (isLinked && previousIsLinked)
                        continue;
                    if (previousDateTime - dateTime >= UndoLinkingTimeLimit)
                        break;
                }
                undoUnitCount--;
            }
        }

        /// <summary>
        /// A new unit starts for a change that comes at least UndoLinkingTimeLimit after the
        /// previous change, unless both are linked. With an empty queue, DateTime.MinValue is used,
        /// so the first change always opens a unit. A linked change that follows a linked one
        /// belongs to its unit, so a drag opens one unit with its first change.
        /// </summary>
        private void IncreaseUndoUnitCount(Change change)
        {
            // The last recorded change, or null when the queue is empty.
            Change previousChange = undoableOperations.Count > 0 ? undoableOperations[undoableOperations.Count - 1] : null;
            if (change.IsLinked && previousChange != null && previousChange.IsLinked)
                return;
            DateTime previousDateTime = previousChange != null ? previousChange.DateTime : DateTime.MinValue;
            // Example with a 2 s limit and the previous change at 10:00:00: a change at 10:00:01
            // has a 1 s gap and stays in the same unit, while one at 10:00:05 opens a new unit.
            if (change.DateTime - previousDateTime >= UndoLinkingTimeLimit)
                undoUnitCount++;
        }

        /// <summary>
        /// Counts undo units, not individual changes.
        /// </summary>
        public int UndoQueueCount { get { return undoUnitCount; } }

        public bool CanUndo()
        {
            return undoableOperations != null && undoableOperations.Count > 0;
        }

        public bool CanRedo()
        {
            return redoableOperations != null && redoableOperations.Count > 0;
        }

        /// <summary>
        /// Replays changes from the newest backwards and stops at the first unit boundary, so one
        /// call undoes one unit.
        /// </summary>
        public void Undo()
        {
            if (!CanUndo())
                return;
            // While this flag is set, PushUndoOperation ignores the property and collection
            // changes the replay itself causes.
            isDuringUndoRedoOperation = true;
            for (int index = undoableOperations.Count - 1; ; )
            {
                var change = undoableOperations[index];
                // The post-decrement leaves index on the next older change, or -1 when the list is
                // now empty.
                undoableOperations.RemoveAt(index--);
                // A failing replay step is swallowed, and the change still moves to the redo list,
                // so the rest of the unit is still processed.
                try
                {
                    if (change is ItemPropertyChange)
                    {
                        var propertyChange = (ItemPropertyChange)change;
                        propertyChange.Item.SetValue(propertyChange.Property, propertyChange.OldValue);
                    }
                    // Changes are undone newest first, so each stored index matches the collection
                    // as it was right after that change was made.
                    if (change is ItemInsertion)
                    {
                        var insertion = (ItemInsertion)change;
                        PrepareForCollectionUndo(insertion.Collection);
                        insertion.Collection.RemoveAt(insertion.Index);
                    }
                    if (change is ItemRemoval)
                    {
                        var removal = (ItemRemoval)change;
                        PrepareForCollectionUndo(removal.Collection);
                        removal.Collection.Insert(removal.Index, removal.Item);
                    }
                }
                catch { }
                // Changes are appended newest first. The end of the redo list therefore holds the
                // oldest change of the unit, which is where Redo starts.
                redoableOperations.Add(change);
                var nextChange = index >= 0 ? undoableOperations[index] : null;
                if (nextChange == null)
                    break;
                if (change.IsLinked && nextChange.IsLinked)
                    continue;
                // Here change is newer than nextChange, so the gap is change minus nextChange.
                if (change.DateTime - nextChange.DateTime >= UndoLinkingTimeLimit)
                    break;
            }
            undoUnitCount--;
            // The flag is cleared and the event raised at Background priority. Notifications the
            // replay queued at higher dispatcher priority are therefore handled while pushes are
            // still blocked.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    isDuringUndoRedoOperation = false;
                    OnUndoQueueChanged();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Mirrors Undo: it takes changes from the end of the redo list, which is the oldest change
        /// of the last undone unit, and so reapplies them in their original order.
        /// </summary>
        public void Redo()
        {
            if (!CanRedo())
                return;
            isDuringUndoRedoOperation = true;
            for (int index = redoableOperations.Count - 1; ; )
            {
                var change = redoableOperations[index];
                redoableOperations.RemoveAt(index--);
                try
                {
                    if (change is ItemPropertyChange)
                    {
                        var propertyChange = (ItemPropertyChange)change;
                        // Redo applies NewValue, where Undo applied OldValue.
                        propertyChange.Item.SetValue(propertyChange.Property, propertyChange.NewValue);
                    }
                    if (change is ItemInsertion)
                    {
                        var insertion = (ItemInsertion)change;
                        PrepareForCollectionUndo(insertion.Collection);
                        insertion.Collection.Insert(insertion.Index, insertion.Item);
                    }
                    if (change is ItemRemoval)
                    {
                        var removal = (ItemRemoval)change;
                        PrepareForCollectionUndo(removal.Collection);
                        removal.Collection.RemoveAt(removal.Index);
                    }
                }
                catch { }
                // Reapplied changes go back onto the undo list in their original order, so a later
                // Undo finds them as they were first recorded.
                undoableOperations.Add(change);
                var nextChange = index >= 0 ? redoableOperations[index] : null;
                if (nextChange == null)
                    break;
                if (change.IsLinked && nextChange.IsLinked)
                    continue;
                // In this direction nextChange is later than change, so the gap is nextChange
                // minus change.
                if (nextChange.DateTime - change.DateTime >= UndoLinkingTimeLimit)
                    break;
            }
            // One unit moves back onto the undo side.
            undoUnitCount++;
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    isDuringUndoRedoOperation = false;
                    OnUndoQueueChanged();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Edits replayed on the data grid's own Items are not recorded again through the grid.
        /// AllowPushUndoOperations is cleared here and set back once the replay's notifications,
        /// like isDuringUndoRedoOperation, have been handled at Background priority.
        /// </summary>
        private void PrepareForCollectionUndo(IList collection)
        {
            var dataGrid = MainGanttChartView as GanttChartDataGrid;
            // Only the data grid's own Items get this extra guard. Other collections rely on
            // isDuringUndoRedoOperation alone.
            if (dataGrid != null && collection == dataGrid.Items)
            {
                AllowPushUndoOperations = false;
                Dispatcher.BeginInvoke(new Action(() => AllowPushUndoOperations = true), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Raised right after a push or ClearUndoQueue. After Undo and Redo it is raised only from
        /// the Background-priority callback.
        /// </summary>
        private void OnUndoQueueChanged()
        {
            if (UndoQueueChanged != null)
                UndoQueueChanged(this, EventArgs.Empty);
        }
        public event EventHandler UndoQueueChanged;

        /// <summary>
        /// Safe to call when the lists are null. The event is raised even when there was nothing to
        /// clear.
        /// </summary>
        public void ClearUndoQueue()
        {
            if (undoableOperations != null)
                undoableOperations.Clear();
            if (redoableOperations != null)
                redoableOperations.Clear();
            undoUnitCount = 0;
            OnUndoQueueChanged();
        }

        /// <summary>
        /// Nothing is recorded while MainScheduleChartView is set. The change always refers to this
        /// view's Items collection.
        /// </summary>
        internal void OnItemInserted(int index, GanttChartItem item)
        {
            if (!IsUndoEnabled || MainScheduleChartView != null)
                return;
            PushUndoOperation(new ItemInsertion { Collection = Items, Index = index, Item = item });
        }

        /// <summary>
        /// Records the position and the item before they leave Items, so Undo can insert the same
        /// item back at the same index.
        /// </summary>
        internal void OnItemRemoving(int index, GanttChartItem item)
        {
            if (!IsUndoEnabled || MainScheduleChartView != null)
                return;
            PushUndoOperation(new ItemRemoval { Collection = Items, Index = index, Item = item });
        }

        #endregion

        #region Item indexing

        /// <summary>
        /// Every query in this region returns null, or -1 for IndexOf, while managedItems is null,
        /// and otherwise returns what managedItems returns.
        /// </summary>
        public GanttChartItem this[int index] { get { return managedItems != null ? managedItems[index] : null; } }

        public int IndexOf(GanttChartItem item) { return managedItems != null ? managedItems.IndexOf(item) : -1; }

        public GanttChartItem GetParent(GanttChartItem item) { return managedItems != null ? managedItems.GetParent(item) : null; }

        public GanttChartItem GetParent(int index) { return managedItems != null ? managedItems.GetParent(index) : null; }

        public IEnumerable<GanttChartItem> GetAllParents(GanttChartItem item) { return managedItems != null ? managedItems.GetAllParents(item) : null; }

        public IEnumerable<GanttChartItem> GetAllParents(int index) { return managedItems != null ? managedItems.GetAllParents(index) : null; }

        public IEnumerable<GanttChartItem> GetChildren(GanttChartItem item) { return managedItems != null ? managedItems.GetChildren(item) : null; }

        public IEnumerable<GanttChartItem> GetChildren(int index) { return managedItems != null ? managedItems.GetChildren(index) : null; }

        public IEnumerable<GanttChartItem> GetAllChildren(GanttChartItem item) { return managedItems != null ? managedItems.GetAllChildren(item) : null; }

        public IEnumerable<GanttChartItem> GetAllChildren(int index) { return managedItems != null ? managedItems.GetAllChildren(index) : null; }

        public IEnumerable<GanttChartItem> GetRoots() { return managedItems != null ? managedItems.GetRoots() : null; }

        public IEnumerable<GanttChartItem> GetExpandables() { return managedItems != null ? managedItems.GetExpandables() : null; }

        public IEnumerable<GanttChartItem> GetLeaves() { return managedItems != null ? managedItems.GetLeaves() : null; }

        /// <summary>
        /// Sets IsExpanded on each enumerated item that has hierarchical children. Leaves are left
        /// untouched.
        /// </summary>
        public void ExpandAll()
        {
            if (managedItems == null)
                return;
            foreach (var item in managedItems)
                if (item.HasHierarchicalChildren)
                    item.IsExpanded = true;
        }

        public void CollapseAll()
        {
            if (managedItems == null)
                return;
            foreach (var item in managedItems)
                if (item.HasHierarchicalChildren)
                    item.IsExpanded = false;
        }

        public IEnumerable<GanttChartItem> GetPredecessors(GanttChartItem item) { return managedItems != null ? managedItems.GetPredecessors(item) : null; }

        public IEnumerable<GanttChartItem> GetPredecessors(GanttChartItem item, Predicate<DependencyType> dependencyTypeCondition) { return managedItems != null ? managedItems.GetPredecessors(item, dependencyTypeCondition) : null; }

        public IEnumerable<GanttChartItem> GetSuccessors(GanttChartItem item) { return managedItems != null ? managedItems.GetSuccessors(item) : null; }

        public IEnumerable<PredecessorItem> GetSuccessorPredecessorItems(GanttChartItem item)
        {
            if (managedItems == null)
                return null;
            return managedItems.GetSuccessorPredecessorItems(item);
        }
        #endregion

        #region Schedule caching implementation internals

        /// <summary>
        /// Enabling always creates fresh, empty dictionaries, so setting true again discards cached
        /// results. Disabling empties them first and then releases them. Each lookup tests
        /// IsScheduleCachingEnabled before it touches a dictionary, so the null dictionaries are
        /// never read while caching is off.
        /// </summary>
        public bool IsScheduleCachingEnabled
        {
            get { return isScheduleCachingEnabled; }
            set
            {
                isScheduleCachingEnabled = value;
                if (isScheduleCachingEnabled)
                    InitializeScheduleCaches();
                else
                {
                    ClearScheduleCacheValues();
                    DeleteScheduleCaches();
                }
            }
        }

        /// <summary>
        /// One dictionary per lookup, keyed by the input moment. Only that moment is the key, so
        /// results computed from other settings stay cached until ClearScheduleCacheValues runs.
        /// </summary>
        private void InitializeScheduleCaches()
        {
            getNextWorkingTimeCache = new Dictionary<DateTime, DateTime>();
            getPreviousWorkingTimeCache = new Dictionary<DateTime, DateTime>();
            getNextVisibleTimeCache = new Dictionary<DateTime, DateTime>();
            getPreviousVisibleTimeCache = new Dictionary<DateTime, DateTime>();
            getNextVisibleWorkingTimeCache = new Dictionary<DateTime, DateTime>();
            getPreviousVisibleWorkingTimeCache = new Dictionary<DateTime, DateTime>();
            getNextNonworkingTimeCache = new Dictionary<DateTime, DateTime>();
            getPreviousNonworkingTimeCache = new Dictionary<DateTime, DateTime>();
            getNextVisibleNonworkingTimeCache = new Dictionary<DateTime, DateTime>();
            getPreviousVisibleNonworkingTimeCache = new Dictionary<DateTime, DateTime>();
            getVisibleWeekStartCache = new Dictionary<DateTime, KeyValuePair<DateTime, TimeSpan>>();
            getPositionCache = new Dictionary<DateTime, double>();
        }

        private void DeleteScheduleCaches()
        {
            getPositionCache = null;
            getNextWorkingTimeCache = null;
            getPreviousWorkingTimeCache = null;
            getNextVisibleTimeCache = null;
            getPreviousVisibleTimeCache = null;
            getNextVisibleWorkingTimeCache = null;
            getPreviousVisibleWorkingTimeCache = null;
            getNextNonworkingTimeCache = null;
            getPreviousNonworkingTimeCache = null;
            getNextVisibleNonworkingTimeCache = null;
            getPreviousVisibleNonworkingTimeCache = null;
            getVisibleWeekStartCache = null;
        }

        /// <summary>
        /// Empties the dictionaries but keeps them. The null checks make this callable while
        /// caching is off.
        /// </summary>
        public void ClearScheduleCacheValues()
        {
            ClearPositionCacheValues();
            if (getNextWorkingTimeCache != null)
                getNextWorkingTimeCache.Clear();
            if (getPreviousWorkingTimeCache != null)
                getPreviousWorkingTimeCache.Clear();
            if (getNextVisibleTimeCache != null)
                getNextVisibleTimeCache.Clear();
            if (getPreviousVisibleTimeCache != null)
                getPreviousVisibleTimeCache.Clear();
            if (getNextVisibleWorkingTimeCache != null)
                getNextVisibleWorkingTimeCache.Clear();
            if (getPreviousVisibleWorkingTimeCache != null)
                getPreviousVisibleWorkingTimeCache.Clear();
            if (getNextNonworkingTimeCache != null)
                getNextNonworkingTimeCache.Clear();
            if (getPreviousNonworkingTimeCache != null)
                getPreviousNonworkingTimeCache.Clear();
            if (getNextVisibleNonworkingTimeCache != null)
                getNextVisibleNonworkingTimeCache.Clear();
            if (getPreviousVisibleNonworkingTimeCache != null)
                getPreviousVisibleNonworkingTimeCache.Clear();
            if (getVisibleWeekStartCache != null)
                getVisibleWeekStartCache.Clear();
        }

        internal void ClearPositionCacheValues()
        {
            if (getPositionCache != null)
                getPositionCache.Clear();
        }

        /// <summary>
        /// Rescales every cached position in place instead of dropping it, for example a cached 150
        /// with factor 2 becomes 300. The keys are copied first so the loop does not enumerate the
        /// dictionary while assigning to it.
        /// </summary>
        internal void UpdatePositionCacheValues(double factor)
        {
            if (getPositionCache != null)
                foreach (var key in getPositionCache.Keys.ToList())
                    getPositionCache[key] *= factor;
        }
        #endregion

        /// <summary>
        /// The nonworking intervals, followed by the provider's intervals of the date of dateTime
        /// (working breaks included) placed on that date.
        /// </summary>
        private IEnumerable<TimeInterval> GetNonworkingDayIntervals(DateTime dateTime, Schedule schedule)
        {
            // An explicit schedule replaces the view's own NonworkingIntervals and
            // NonworkingDayIntervalProvider; the two sources are never mixed.
            var nonworkingIntervals = schedule != null ? schedule.NonworkingIntervals : NonworkingIntervals;
            if (nonworkingIntervals != null)
                foreach (TimeInterval interval in nonworkingIntervals)
                    yield return interval;
            var nonworkingDayIntervalProvider = schedule != null ? schedule.NonworkingDayIntervalProvider : NonworkingDayIntervalProvider;
            if (nonworkingDayIntervalProvider == null)
                yield break;
            var date = dateTime.Date;
            // The provider receives a date and returns offsets from that date's midnight. For
            // example, offsets 12:00 to 13:00 on a day D become D 12:00 to D 13:00.
            var dayIntervals = nonworkingDayIntervalProvider(date);
            if (dayIntervals != null)
                foreach (var dayInterval in dayIntervals)
                    yield return new TimeInterval(date.Add(dayInterval.Start), date.Add(dayInterval.Finish));
        }

        public DateTime GetNextWorkingTime(DateTime dateTime)
        {
            return GetNextWorkingTime(dateTime, null);
        }

        /// <summary>
        /// Moves forward to the earliest working moment at or after dateTime. Nonworking intervals
        /// count as [Start, Finish), and the working day as [WorkingDayStart, WorkingDayFinish).
        /// Example with 08:00 to 16:00, Monday to Friday, and Friday 17:00 as input: the first pass
        /// moves to Saturday 00:00; the second skips to Monday 00:00 and then to Monday 08:00; the
        /// third pass changes nothing, so Monday 08:00 is returned.
        /// </summary>
        public DateTime GetNextWorkingTime(DateTime dateTime, Schedule schedule)
        {
            var originalDateTime = dateTime;
            // Results are cached only for the view's own settings. A call with a schedule neither
            // reads nor writes the cache.
            if (IsScheduleCachingEnabled && schedule == null && getNextWorkingTimeCache.ContainsKey(originalDateTime))
                return getNextWorkingTimeCache[originalDateTime];
            bool isWorkingTime;
            do
            {
                isWorkingTime = true;
                // Intervals are checked in their listed order. A jump to one interval's Finish can
                // land inside a later interval in the list and is moved again there, while earlier
                // ones are checked on the next pass.
                foreach (TimeInterval nonworkingDayInterval in GetNonworkingDayIntervals(dateTime, schedule))
                {
                    if (dateTime >= nonworkingDayInterval.Start && dateTime < nonworkingDayInterval.Finish)
                    {
                        dateTime = nonworkingDayInterval.Finish;
                        isWorkingTime = false;
                    }
                }
                var dayOfWeek = dateTime.DayOfWeek;
                // Days are compared by their DayOfWeek numbers, Sunday 0 to Saturday 6. For a
                // Monday (1) to Friday (5) week, Saturday moves to Sunday and then to Monday, each
                // time at midnight.
                while ((int)dayOfWeek < (int)(schedule == null ? WorkingWeekStart : schedule.WorkingWeekStart) || (int)dayOfWeek > (int)(schedule == null? WorkingWeekFinish : schedule.WorkingWeekFinish))
                {
                    dateTime = dateTime.Date.AddDays(1);
                    dayOfWeek = dateTime.DayOfWeek;
                    isWorkingTime = false;
                }
                var timeOfDay = (TimeOfDay)dateTime.TimeOfDay;
                if (timeOfDay < (schedule == null ? WorkingDayStart : schedule.WorkingDayStart))
                {
                    dateTime = dateTime.Date.Add(schedule == null ? WorkingDayStart : schedule.WorkingDayStart);
                    timeOfDay = schedule == null ? WorkingDayStart : schedule.WorkingDayStart;
                    isWorkingTime = false;
                }
                // A time equal to WorkingDayFinish is already outside working time, so it rolls to
                // the next midnight and the following pass applies the day start.
                if (timeOfDay >= (schedule == null? WorkingDayFinish : schedule.WorkingDayFinish))
                {
                    dateTime = dateTime.Date.AddDays(1);
                    isWorkingTime = false;
                }
            } while (!isWorkingTime);
            if (IsScheduleCachingEnabled && schedule == null)
                getNextWorkingTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        public DateTime GetPreviousWorkingTime(DateTime dateTime)
        {
            return GetPreviousWorkingTime(dateTime, null);
        }

        /// <summary>
        /// Mirrors GetNextWorkingTime backwards. Intervals count as (Start, Finish], and midnight
        /// belongs to the end of the previous day. Example with 08:00 to 16:00, Monday to Friday,
        /// and Monday 08:00 as input: 08:00 is not after the day start, so it moves to Monday
        /// 00:00. The next pass treats that as Sunday's end, skips back through Saturday and lands
        /// on Friday 16:00, which a third pass keeps.
        /// </summary>
        public DateTime GetPreviousWorkingTime(DateTime dateTime, Schedule schedule)
        {
            var originalDateTime = dateTime;
            if (IsScheduleCachingEnabled && schedule == null && getPreviousWorkingTimeCache.ContainsKey(originalDateTime))
                return getPreviousWorkingTimeCache[originalDateTime];
            bool isWorkingTime;
            do
            {
                isWorkingTime = true;
                // The first representable day has no day before it, and AddDays(-1) there would
                // leave DateTime's range, so the search stops at DateTime.MinValue.
                if (dateTime.Date == DateTime.MinValue)
                    return DateTime.MinValue;
                // The day the moment belongs to when looking backwards: D 10:00 belongs to D, and
                // D 00:00 belongs to D - 1.
                var dateTimeDate = dateTime.TimeOfDay > TimeSpan.Zero ? dateTime.Date : dateTime.Date.AddDays(-1);
                foreach (var nonworkingDayInterval in GetNonworkingDayIntervals(dateTimeDate, schedule))
                {
                    if (dateTime > nonworkingDayInterval.Start && dateTime <= nonworkingDayInterval.Finish)
                    {
                        dateTime = nonworkingDayInterval.Start;
                        isWorkingTime = false;
                    }
                }
                if (dateTime.Date == DateTime.MinValue)
                    return DateTime.MinValue;
                dateTimeDate = dateTime.TimeOfDay > TimeSpan.Zero ? dateTime.Date : dateTime.Date.AddDays(-1);
                // Midnight is given TimeOfDay.MaxValue, later than any working finish, so the
                // check below moves it to dateTimeDate's WorkingDayFinish.
                var timeOfDay = dateTime.TimeOfDay > TimeSpan.Zero ? (TimeOfDay)dateTime.TimeOfDay : TimeOfDay.MaxValue;
                var dayOfWeek = dateTimeDate.DayOfWeek;
                while ((int)dayOfWeek > (int)(schedule == null? WorkingWeekFinish : schedule.WorkingWeekFinish) || (int)dayOfWeek < (int)(schedule == null ? WorkingWeekStart : schedule.WorkingWeekStart))
                {
                    dateTime = dateTimeDate;
                    dateTimeDate = dateTimeDate.AddDays(-1);
                    timeOfDay = TimeOfDay.MaxValue;
                    dayOfWeek = dateTimeDate.DayOfWeek;
                    isWorkingTime = false;
                }
                if (timeOfDay > (schedule == null? WorkingDayFinish : schedule.WorkingDayFinish))
                {
                    dateTime = dateTimeDate.Add(schedule == null ? WorkingDayFinish : schedule.WorkingDayFinish);
                    timeOfDay = schedule == null ? WorkingDayFinish : schedule.WorkingDayFinish;
                    isWorkingTime = false;
                }
                // A time at or before the day start moves to that day's midnight, which the next
                // pass treats as the end of the day before.
                if (timeOfDay <= (schedule == null? WorkingDayStart : schedule.WorkingDayStart))
                {
                    dateTime = dateTimeDate;
                    isWorkingTime = false;
                }
            } while (!isWorkingTime);
            if (IsScheduleCachingEnabled && schedule == null)
                getPreviousWorkingTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// Like GetNextWorkingTime, but it uses only the visible week and day, with no nonworking
        /// intervals. Inputs before TimelinePageStart are clamped first, so they all share one
        /// cache entry.
        /// </summary>
        public DateTime GetNextVisibleTime(DateTime dateTime)
        {
            if (dateTime < TimelinePageStart)
                dateTime = TimelinePageStart;
            var originalDateTime = dateTime;
            if (IsScheduleCachingEnabled && getNextVisibleTimeCache.ContainsKey(originalDateTime))
                return getNextVisibleTimeCache[originalDateTime];
            bool isVisibleTime;
            do
            {
                // Passing TimelinePageFinish returns it at once, and that outcome is not cached.
                if (dateTime > TimelinePageFinish)
                    return TimelinePageFinish;
                isVisibleTime = true;
                var dayOfWeek = dateTime.DayOfWeek;
                while ((int)dayOfWeek < (int)VisibleWeekStart || (int)dayOfWeek > (int)VisibleWeekFinish)
                {
                    dateTime = dateTime.Date.AddDays(1);
                    dayOfWeek = dateTime.DayOfWeek;
                    isVisibleTime = false;
                }
                var timeOfDay = (TimeOfDay)dateTime.TimeOfDay;
                if (timeOfDay < VisibleDayStart)
                {
                    dateTime = dateTime.Date.Add(VisibleDayStart);
                    timeOfDay = VisibleDayStart;
                    isVisibleTime = false;
                }
                if (timeOfDay >= VisibleDayFinish)
                {
                    dateTime = dateTime.Date.AddDays(1);
                    isVisibleTime = false;
                }
            } while (!isVisibleTime);
            if (IsScheduleCachingEnabled)
                getNextVisibleTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// Mirror of GetNextVisibleTime, with the same midnight-as-end-of-day rule as
        /// GetPreviousWorkingTime. Inputs are clamped to TimelinePageFinish.
        /// </summary>
        public DateTime GetPreviousVisibleTime(DateTime dateTime)
        {
            if (dateTime > TimelinePageFinish)
                dateTime = TimelinePageFinish;
            var originalDateTime = dateTime;
            if (IsScheduleCachingEnabled && getPreviousVisibleTimeCache.ContainsKey(originalDateTime))
                return getPreviousVisibleTimeCache[originalDateTime];
            bool isVisibleTime;
            do
            {
                // Falling below the page start returns TimelinePageStart without caching.
                if (dateTime < TimelinePageStart)
                    return TimelinePageStart;
                isVisibleTime = true;
                if (dateTime.Date == DateTime.MinValue)
                    return DateTime.MinValue;
                var dateTimeDate = dateTime.TimeOfDay > TimeSpan.Zero ? dateTime.Date : dateTime.Date.AddDays(-1);
                var timeOfDay = dateTime.TimeOfDay > TimeSpan.Zero ? (TimeOfDay)dateTime.TimeOfDay : TimeOfDay.MaxValue;
                var dayOfWeek = dateTimeDate.DayOfWeek;
                while ((int)dayOfWeek > (int)VisibleWeekFinish || (int)dayOfWeek < (int)VisibleWeekStart)
                {
                    dateTime = dateTimeDate;
                    dateTimeDate = dateTimeDate.AddDays(-1);
                    timeOfDay = TimeOfDay.MaxValue;
                    dayOfWeek = dateTimeDate.DayOfWeek;
                    isVisibleTime = false;
                }
                if (timeOfDay > VisibleDayFinish)
                {
                    dateTime = dateTimeDate.Add(VisibleDayFinish);
                    timeOfDay = VisibleDayFinish;
                    isVisibleTime = false;
                }
                if (timeOfDay <= VisibleDayStart)
                {
                    dateTime = dateTimeDate;
                    isVisibleTime = false;
                }
            } while (!isVisibleTime);
            if (IsScheduleCachingEnabled)
                getPreviousVisibleTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// Alternates between the working-time search and the visible-week and visible-day rules
        /// until one pass changes nothing. Example with working hours 08:00 to 16:00, visible hours
        /// 09:00 to 17:00 and input 07:00: working time gives 08:00, the visible rule moves that to
        /// 09:00, and the next pass keeps 09:00.
        /// </summary>
        public DateTime GetNextVisibleWorkingTime(DateTime dateTime, Schedule schedule = null)
        {
            if (dateTime < TimelinePageStart)
                dateTime = TimelinePageStart;
            var originalDateTime = dateTime;
            if (IsScheduleCachingEnabled && schedule == null && getNextVisibleWorkingTimeCache.ContainsKey(originalDateTime))
                return getNextVisibleWorkingTimeCache[originalDateTime];
            bool isVisibleTime;
            do
            {
                isVisibleTime = true;
                // With a null schedule this call may itself be answered from
                // getNextWorkingTimeCache.
                dateTime = GetNextWorkingTime(dateTime, schedule);
                var dayOfWeek = dateTime.DayOfWeek;
                while ((int)dayOfWeek < (int)VisibleWeekStart || (int)dayOfWeek > (int)VisibleWeekFinish)
                {
                    dateTime = dateTime.Date.AddDays(1);
                    dayOfWeek = dateTime.DayOfWeek;
                    isVisibleTime = false;
                }
                var timeOfDay = (TimeOfDay)dateTime.TimeOfDay;
                if (timeOfDay < VisibleDayStart)
                {
                    dateTime = dateTime.Date.Add(VisibleDayStart);
                    timeOfDay = VisibleDayStart;
                    isVisibleTime = false;
                }
                if (timeOfDay >= VisibleDayFinish)
                {
                    dateTime = dateTime.Date.AddDays(1);
                    isVisibleTime = false;
                }
            } while (!isVisibleTime);
            // Unlike GetNextVisibleTime, a result past the page is clamped and then cached.
            if (dateTime > TimelinePageFinish)
                dateTime = TimelinePageFinish;
            if (IsScheduleCachingEnabled && schedule == null)
                getNextVisibleWorkingTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// Backward mirror of GetNextVisibleWorkingTime, with results clamped to TimelinePageStart.
        /// </summary>
        public DateTime GetPreviousVisibleWorkingTime(DateTime dateTime, Schedule schedule = null)
        {
            if (dateTime > TimelinePageFinish)
                dateTime = TimelinePageFinish;
            var originalDateTime = dateTime;
            if (IsScheduleCachingEnabled && schedule == null && getPreviousVisibleWorkingTimeCache.ContainsKey(originalDateTime))
                return getPreviousVisibleWorkingTimeCache[originalDateTime];
            bool isVisibleTime;
            do
            {
                isVisibleTime = true;
                dateTime = GetPreviousWorkingTime(dateTime, schedule);
                // Reaching the first representable day ends the search, and that outcome is not
                // cached.
                if (dateTime.Date == DateTime.MinValue)
                    return DateTime.MinValue;
                // As in GetPreviousVisibleTime, a moment at midnight is tested against the weekday
                // of the day before.
                var dateTimeDate = dateTime.TimeOfDay > TimeSpan.Zero ? dateTime.Date : dateTime.Date.AddDays(-1);
                var dayOfWeek = dateTimeDate.DayOfWeek;
                while ((int)dayOfWeek > (int)VisibleWeekFinish || (int)dayOfWeek < (int)VisibleWeekStart)
                {
                    dateTime = dateTimeDate;
                    dateTimeDate = dateTimeDate.AddDays(-1);
                    dayOfWeek = dateTimeDate.DayOfWeek;
                    isVisibleTime = false;
                }
                var timeOfDay = dateTime.TimeOfDay > TimeSpan.Zero ? (TimeOfDay)dateTime.TimeOfDay : TimeOfDay.MaxValue;
                if (timeOfDay > VisibleDayFinish)
                {
                    dateTime = dateTimeDate.Add(VisibleDayFinish);
                    timeOfDay = VisibleDayFinish;
                    isVisibleTime = false;
                }
                if (timeOfDay <= VisibleDayStart)
                {
                    dateTime = dateTimeDate;
                    isVisibleTime = false;
                }
            } while (!isVisibleTime);
            if (dateTime < TimelinePageStart)
                dateTime = TimelinePageStart;
            if (IsScheduleCachingEnabled && schedule == null)
                getPreviousVisibleWorkingTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// The backing field is static, so a value set here applies to every GanttChartView.
        /// </summary>
        public static TimeSpan MaxNonworkingIntervalSearchSpan { get { return maxNonworkingIntervalSearchSpan; } set { maxNonworkingIntervalSearchSpan = value; } }

        /// <summary>
        /// If some interval contains dateTime, as [Start, Finish), the result is dateTime itself.
        /// Otherwise it is the earliest interval start after dateTime that is still before
        /// proposedDateTime, or proposedDateTime unchanged when hasIntervalBeenFound is false. Once
        /// dateTime is chosen, no later start can replace it, because a start would have to be both
        /// after and before dateTime.
        /// </summary>
        private DateTime GetNonworkingIntervalStart(DateTime dateTime, DateTime proposedDateTime, out bool hasIntervalBeenFound, Schedule schedule = null)
        {
            hasIntervalBeenFound = false;
            foreach (var nonworkingDayInterval in GetNonworkingDayIntervals(dateTime, schedule))
            {
                if (nonworkingDayInterval.Start <= dateTime && nonworkingDayInterval.Finish > dateTime)
                {
                    proposedDateTime = dateTime;
                    hasIntervalBeenFound = true;
                }
                else if (nonworkingDayInterval.Start > dateTime && nonworkingDayInterval.Start < proposedDateTime)
                {
                    proposedDateTime = nonworkingDayInterval.Start;
                    hasIntervalBeenFound = true;
                }
            }
            return proposedDateTime;
        }

        /// <summary>
        /// Backward mirror of GetNonworkingIntervalStart. A containing interval, as (Start,
        /// Finish], yields dateTime itself; otherwise the result is the latest finish before
        /// dateTime that is later than proposedDateTime.
        /// </summary>
        private DateTime GetNonworkingIntervalFinish(DateTime dateTime, DateTime proposedDateTime, out bool hasIntervalBeenFound, Schedule schedule = null)
        {
            hasIntervalBeenFound = false;
            // A moment at midnight uses the previous day's provider intervals, matching the
            // backward searches above.
            var dateTimeDate = dateTime.TimeOfDay > TimeSpan.Zero ? dateTime.Date : dateTime.Date.AddDays(-1);
            foreach (var nonworkingDayInterval in GetNonworkingDayIntervals(dateTimeDate, schedule))
            {
                if (nonworkingDayInterval.Start < dateTime && nonworkingDayInterval.Finish >= dateTime)
                {
                    proposedDateTime = dateTime;
                    hasIntervalBeenFound = true;
                }
                else if (nonworkingDayInterval.Finish < dateTime && nonworkingDayInterval.Finish > proposedDateTime)
                {
                    proposedDateTime = nonworkingDayInterval.Finish;
                    hasIntervalBeenFound = true;
                }
            }
            return proposedDateTime;
        }

        /// <summary>
        /// Uses the view's own working settings, with no schedule.
        /// </summary>
        public DateTime GetNextNonworkingTime(DateTime dateTime)
        {
            return GetNextNonworkingTime(dateTime, null);
        }
    }
}
