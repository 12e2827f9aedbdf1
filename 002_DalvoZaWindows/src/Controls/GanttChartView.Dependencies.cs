using DalvoZa.Windows.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalvoZa.Windows.Controls
{
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        /// <summary>
        /// Adds predecessor items to the specified <see cref="GanttChartItem"/> using the specified <paramref name="predecessorsString"/> (comma separated string of item index strings and optional dependency type and optional nonnegative duration in hours for the lag or respectively a negative dependency type and duration for the lead).
        /// </summary>
        /// <param name="item">The item to update.</param>
        /// <param name="predecessorsString">The comma separated string of item index strings and optional dependency type and optional nonnegative duration in hours for the lag or respectively a negative dependency type and duration for the lead.</param>
        public void AddPredecessors(GanttChartItem item, string predecessorsString)
        {
            // A null Predecessors collection means the item does not take dependencies, so the
            // call does nothing rather than failing.
            var predecessorItems = item.Predecessors;
            if (predecessorItems == null)
                return;

            // Empty entries from doubled or trailing commas are dropped. Each remaining entry is
            // read as leading digits, then an optional dependency type code, then an optional
            // signed lag, e.g. "3FS+2".
            var predecessorIndexStrings = predecessorsString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var predecessorIndexString in predecessorIndexStrings)
            {
                var indexString = predecessorIndexString.Trim();
                // Only the leading run of digits is the index. For "12SS-1.5" it is "12" and the
                // parameters are "SS-1.5".
                var indexLength = 0;
                for (; indexLength < indexString.Length; indexLength++)
                    if (!Char.IsNumber(indexString[indexLength]))
                        break;
                var predecessorIndexStringOnly = indexString.Substring(0, indexLength);
                int predecessorIndex;
                // The parsed number only checks that the index is numeric. The lookup below
                // compares the digit text with IndexString, so "03" does not match an item whose
                // index string is "3".
                if (int.TryParse(predecessorIndexStringOnly, out predecessorIndex))
                {
                    // An index with no matching managed item is skipped silently, as is an entry
                    // that starts with no digit.
                    var predecessorItem = managedItems.Where(i => i.IndexString == predecessorIndexStringOnly).FirstOrDefault();
                    if (predecessorItem != null)
                    {
                        var parameters = indexString.Substring(indexLength);

                        // A '+' is taken before a '-' when both appear. The sign decides lag or
                        // lead, and the text after it is the amount.
                        var plusIndex = parameters.IndexOf('+');
                        var minusIndex = parameters.IndexOf('-');
                        var lagSeparatorIndex = plusIndex >= 0 ? plusIndex : minusIndex >= 0 ? minusIndex : -1;
                        var lag = TimeSpan.Zero;
                        double lagValue;
                        // The amount is parsed with the invariant culture, so the decimal
                        // separator is always '.' whatever the UI culture. If it does not parse,
                        // the lag stays zero while the dependency type is still read.
                        if (lagSeparatorIndex >= 0 && double.TryParse(parameters.Substring(lagSeparatorIndex + 1), NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out lagValue))
                        {
                            var format = !String.IsNullOrWhiteSpace(PredecessorsStringLagFormat) ? PredecessorsStringLagFormat : "0.##";
                            var scaleSeparatorIndex = format.IndexOf('/');
                            // A zero or NaN scale falls back to 1, so the raw number is taken as
                            // hours.
                            var scale = PredecessorsStringLagScale == 0 || Double.IsNaN(PredecessorsStringLagScale) ? 1 : PredecessorsStringLagScale;
                            // A format with a '/' part multiplies the scale by the number after
                            // the slash. With "0.##/8" and scale 1, an amount of 2 becomes 16
                            // hours.
                            if (scaleSeparatorIndex >= 0)
                            {
                                scale *= Double.Parse(format.Substring(scaleSeparatorIndex + 1));
                                format = format.Substring(0, scaleSeparatorIndex);
                            }
                            var lagValueScaled = lagValue * scale;
                            // With "+2" and scale 1 this is a 2 hour lag; "-2" gives a 2 hour
                            // lead, a negative TimeSpan.
                            lag = TimeSpan.FromHours(lagValueScaled * (plusIndex >= 0 ? +1 : -1));
                        }
                        // Only the text before the sign is the type code. With no sign the whole
                        // parameters string is used, and may be empty.
                        var dependencyTypeString = lagSeparatorIndex < 0 ? parameters : parameters.Substring(0, lagSeparatorIndex);
                        var dependencyType = GetDependencyType(dependencyTypeString);
                        // Existing links are not checked, so naming the same predecessor twice
                        // adds two entries.
                        predecessorItems.Add(new PredecessorItem() { Item = predecessorItem, DependencyType = dependencyType, Lag = lag });
                    }
                }
            }
        }

        /// <summary>
        /// Removes predecessor items from the specified <see cref="GanttChartItem"/> corresponding to the specified <paramref name="predecessorsString"/> (comma separated string of item index strings).
        /// </summary>
        /// <param name="item">The item to update.</param>
        /// <param name="predecessorsString">The comma separated string of item index strings.</param>
        public void RemovePredecessors(GanttChartItem item, string predecessorsString)
        {
            var predecessorItems = item.Predecessors;
            if (predecessorItems == null)
                return;

            var predecessorIndexStrings = predecessorsString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var predecessorIndexString in predecessorIndexStrings)
            {
                var indexString = predecessorIndexString.Trim();
                int predecessorIndex;
                // The whole trimmed entry must parse as an integer, so entries with a type code or
                // lag, such as "3FS", are ignored here.
                if (int.TryParse(indexString, out predecessorIndex))
                {
                    var predecessorItem = managedItems.Where(i => i.IndexString == indexString).FirstOrDefault();
                    if (predecessorItem != null)
                    {
                        // Every link to that predecessor is removed, whatever its type or lag. The
                        // matches are copied to an array first so the collection is not changed
                        // while it is being enumerated.
                        var predecessorItemsToRemove = predecessorItems.Where(pi => pi.Item == predecessorItem).ToArray();
                        foreach (var predecessorItemToRemove in predecessorItemsToRemove)
                            predecessorItems.Remove(predecessorItemToRemove);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the predecessor items from the specified <see cref="GanttChartItem"/>.
        /// </summary>
        /// <param name="item">The item to update.</param>
        public void ClearPredecessors(GanttChartItem item)
        {
            var predecessorItems = item.Predecessors;
            if (predecessorItems == null)
                return;
            predecessorItems.Clear();
        }

        /// <summary>
        /// Determines whether the specified item depends of the specified item as a predecessor.
        /// </summary>
        /// <param name="item">The item to test.</param>
        /// <param name="predecessorItem">The predecessor to test.</param>
        /// <returns><c>True</c> when dependent, <c>false</c> otherwise.</returns>
        public bool DependsOf(GanttChartItem item, GanttChartItem predecessorItem)
        {
            var exceptionNodes = new List<GanttChartItem>();
            return DependsOf(item, predecessorItem, exceptionNodes);
        }

        /// <summary>
        /// This is a depth-first search. exceptionNodes holds the items on the current path, which
        /// stops the recursion from looping on cyclic links.
        /// </summary>
        private bool DependsOf(GanttChartItem item, GanttChartItem predecessorItem, IList<GanttChartItem> exceptionNodes)
        {
            // An item counts as depending on itself and on any of its ancestors or descendants. A
            // link between such items would be circular through the hierarchy.
            if (item == predecessorItem)
                return true;
            var parents = GetAllParents(item).ToArray();
            if (parents.Contains(predecessorItem))
                return true;
            var predecessorParents = GetAllParents(predecessorItem).ToArray();
            if (predecessorParents.Contains(item))
                return true;
            try
            {
                if (exceptionNodes != null)
                    exceptionNodes.Add(item);
                // Predecessors already on the current path are excluded, so each path visits an
                // item at most once.
                var directPredecessors = GetPredecessors(item).Where(i => exceptionNodes == null || !exceptionNodes.Contains(i)).ToArray();
                if (directPredecessors != null && directPredecessors.Any(p => p == predecessorItem || p == item || parents.Contains(p) || DependsOf(p, predecessorItem, exceptionNodes) || (predecessorParents != null && predecessorParents.Contains(p))))
                    return true;
                var siblings = item.Parent == null ? null : item.Parent.Children.Where(s => s != item);
                // Ancestors' predecessors are followed only when none of this item's direct
                // predecessors is one of its siblings. An item with no parent never follows them.
                bool significantDependency = siblings != null ? !siblings.Any(s => directPredecessors.Contains(s)) : false;
                if (significantDependency)
                    foreach (var parent in parents)
                    {
                        var predecessors = GetPredecessors(parent).Where(i => exceptionNodes == null || !exceptionNodes.Contains(i)).ToArray();
                        if (predecessors != null && predecessors.Any(p => p == predecessorItem || p == item || parents.Contains(p) || DependsOf(p, predecessorItem, exceptionNodes) || (predecessorParents != null && predecessorParents.Contains(p))))
                            return true;
                    }
                var children = GetChildren(item).Where(i => exceptionNodes == null || !exceptionNodes.Contains(i)).ToArray();
                foreach (var child in children)
                    if (child.Predecessors != null)
                        if (child.Predecessors.Count(p => !children.Contains(p.Item)) > 0 && DependsOf(child, predecessorItem, exceptionNodes))
                            return true;
                return false;
            }
            finally
            {
                // The item leaves the path on every exit, including returns from inside the try.
                // Other branches can then visit it again, so this tracks the path, not a global
                // visited set.
                if (exceptionNodes != null)
                    exceptionNodes.Remove(item);
            }
        }

        /// <summary>
        /// Removes circular dependencies in the managed items.
        /// </summary>
        public void RemoveCircularDependencies()
        {
            if (managedItems == null || isDuringUndoRedoOperation)
                return;

            // Each item is checked against the links as they stand after earlier items were
            // cleaned.
            foreach (var item in managedItems)
                RemoveCircularDependencies(item);
        }

        internal void RemoveCircularDependencies(GanttChartItem item)
        {
            var predecessorItems = item.Predecessors;
            if (predecessorItems == null)
                return;

            var itemsToRemove = new List<PredecessorItem>();
            // Any predecessor that already depends on this item closes a cycle, so that link is
            // dropped. Links whose Item is null are kept.
            foreach (var predecessorItem in item.Predecessors)
                if (predecessorItem.Item != null && DependsOf(predecessorItem.Item, item))
                    itemsToRemove.Add(predecessorItem);
            // Removal is deferred until enumeration of Predecessors has finished, because removing
            // inside the loop would invalidate the enumerator.
            foreach (var itemToRemove in itemsToRemove)
                item.Predecessors.Remove(itemToRemove);
        }

        /// <summary>
        /// Ensures dependency constraints: pulls tasks to their preferred starts where permitted, then pushes them as required by their predecessors.
        /// </summary>
        public void EnsureDependencyConstraints()
        {
            // The guards make a call a no-op while a pass is queued or running, during undo or
            // redo, and while dragging when that option is set. Repeated requests therefore
            // collapse into one pass.
            if (waitingToEnsureDependencyConstraints || managedItems == null || isDuringUndoRedoOperation || isDuringEnsureDependencyConstraintsOperation || (AreTaskDependencyConstraintsDisabledWhileDragging && IsDuringDragging))
                return;

            if (!IsAsyncSchedulingEnabled)
            {
                isDuringEnsureDependencyConstraintsOperation = true;
                // DateTime.MinValue as the reference time disables the started-task checks, so
                // completed effort can also be moved.
                EnsureDependencyConstraints(true, DateTime.MinValue);
                isDuringEnsureDependencyConstraintsOperation = false;
                waitingToEnsureDependencyConstraints = false;
            }
            else
            {
                // The flag is set before queuing, so calls made before the background callback
                // runs are dropped instead of queued again.
                waitingToEnsureDependencyConstraints = true;
                Dispatcher.BeginInvoke((Action)delegate
                {
                    isDuringEnsureDependencyConstraintsOperation = true;
                    EnsureDependencyConstraints(true, DateTime.MinValue);
                    isDuringEnsureDependencyConstraintsOperation = false;
                    waitingToEnsureDependencyConstraints = false;
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Ensures dependency constraints (possibly optimistic) using a reference <see cref="DateTime.Now"/> for operations on already started tasks when <paramref name="includeStartedTasks"/> is set to false.
        /// </summary>
        /// <param name="includeStartedTasks">Specifies whether started tasks are included, because part of the effort is already completed.</param>
        public void EnsureDependencyConstraints(bool includeStartedTasks)
        {
            // DateTime.Now is the reference time here, so links can move only the parts of tasks
            // that lie after the current time.
            EnsureDependencyConstraints(includeStartedTasks, DateTime.Now);
        }

        /// <summary>
        /// Ensures dependency constraints (possibly optimistic) using a specified reference time for operations on already started tasks when <paramref name="start"/> is set to different value than <see cref="DateTime.MinValue"/>.
        /// </summary>
        /// <param name="start">Specifies the reference time for operations on already started tasks - when set to <see cref="DateTime.MinValue"/>, no checks are done to see if the respective task is already started, so push operations can be performed on completed effort as well; a regular use sets this to <see cref="DateTime.Now"/>.</param>
        public void EnsureDependencyConstraints(DateTime start)
        {
            EnsureDependencyConstraints(true, start);
        }

        /// <summary>
        /// Ensures dependency constraints (possibly optimistic) using the specified reference time for operations on tasks that have already started.
        /// </summary>
        /// <param name="includeStartedTasks">Specifies whether started tasks are included, because part of the effort is already completed.</param>
        /// <param name="start">Specifies the reference time for operations on already started tasks.</param>
        public void EnsureDependencyConstraints(bool includeStartedTasks, DateTime start)
        {
            if (managedItems == null || isDuringUndoRedoOperation)
                return;
            // Created lazily because the private per-item overload can also be reached from
            // OptimizeWork.
            if (itemsDuringEnforcingTaskDepencencyConstraints == null)
                itemsDuringEnforcingTaskDepencencyConstraints = new Stack<GanttChartItem>();
            var step = 0;
            // The item changes made here start no other enforcement from the item setters, which
            // would run with its own reference time and started-task choice.
            var wasDuringEnsureDependencyConstraintsOperation = isDuringEnsureDependencyConstraintsOperation;
            isDuringEnsureDependencyConstraintsOperation = true;
            // Each step runs a forward pass and, if anything moved and steps remain, a reverse
            // pass. The loop stops at the first step with no change or after
            // AreTaskDependencyConstraintsEnabledMaxSteps + 1 steps, so chains that do not settle
            // still finish.
            do
            {
                var hadChanges = false;
                foreach (var item in managedItems)
                    EnsureDependencyConstraints(item, includeStartedTasks, start, ref hadChanges);
                if (hadChanges && step < AreTaskDependencyConstraintsEnabledMaxSteps)
                {
                    // The reverse pass lets changes to items later in the list reach the items
                    // before them within the same step.
                    foreach (var item in managedItems.Reverse())
                        EnsureDependencyConstraints(item, includeStartedTasks, start, ref hadChanges);
                }
                if (!hadChanges)
                    break;
                step++;
            }
            while (step <= AreTaskDependencyConstraintsEnabledMaxSteps);
            isDuringEnsureDependencyConstraintsOperation = wasDuringEnsureDependencyConstraintsOperation;
        }

        private void EnsureDependencyConstraints(GanttChartItem ganttChartItem, bool includeStarted, DateTime start, ref bool hadChanges)
        {
            // Items with a null Predecessors collection or with constraints disabled are left
            // alone. Started items are skipped unless includeStarted is set.
            if (ganttChartItem.Predecessors == null || ((!includeStarted && ganttChartItem.HasStarted) || !ganttChartItem.AreDependencyConstraintsEnabled))
                return;
            if (itemsDuringEnforcingTaskDepencencyConstraints == null)
                itemsDuringEnforcingTaskDepencencyConstraints = new Stack<GanttChartItem>();
            // Leaf tasks are first pulled back to their preferred start. The predecessor checks
            // below then push them forward again as far as needed.
            if (!ganttChartItem.HasChildren && ganttChartItem.PreferredStart < ganttChartItem.Start)
            {
                // Pull starts
                var currentEffort = ganttChartItem.Effort;
                var currentCompletedEffort = ganttChartItem.CompletedEffort;
                ganttChartItem.Start = ganttChartItem.PreferredStart;
                if (!ganttChartItem.IsMilestone) // Milestone operations do not preserve the effort
                {
                    // Setting Start on its own may change the effort. Restoring both efforts keeps
                    // the amount of work unchanged while the bar moves.
                    ganttChartItem.Effort = currentEffort;
                    ganttChartItem.CompletedEffort = currentCompletedEffort;
                }
                // A pull counts as a change, so a task that is pulled and then pushed back to the
                // same start still causes another step.
                hadChanges = true;
            }
            // The walk climbs through the ancestors, and each ancestor's predecessors also
            // constrain this task. The adjustments are always applied to ganttChartItem, not to
            // the ancestor.
            for (var item = ganttChartItem; item != null; item = GetParent(item))
            {
                // Setting Start or Finish can start another enforcement on the same item. The
                // stack stops that nested run from working on an item whose enforcement is already
                // in progress.
                if (itemsDuringEnforcingTaskDepencencyConstraints.Contains(item))
                    return;
                itemsDuringEnforcingTaskDepencencyConstraints.Push(item);
                foreach (var predecessorItem in item.Predecessors)
                    if (predecessorItem.Item != null)
                        if (item != predecessorItem.Item && !GetAllParents(item).Contains(predecessorItem.Item) && !GetAllChildren(item).Contains(predecessorItem.Item))
                        {
                            switch (predecessorItem.DependencyType)
                            {
                                case DependencyType.FinishStart:
                                    // Finish-start: the task may start no earlier than the
                                    // predecessor's finish moved by the lag.
                                    EnsureDependencyStart(ganttChartItem, start, GetFinish(predecessorItem.Item.Finish, predecessorItem.Lag), ref hadChanges);
                                    break;
                                case DependencyType.StartStart:
                                    EnsureDependencyStart(ganttChartItem, start, GetFinish(predecessorItem.Item.Start, predecessorItem.Lag), ref hadChanges);
                                    break;
                                case DependencyType.FinishFinish:
                                    // Finish-finish and start-finish constrain the finish instead
                                    // of the start.
                                    EnsureDependencyFinish(ganttChartItem, start, GetFinish(predecessorItem.Item.Finish, predecessorItem.Lag), ref hadChanges);
                                    break;
                                case DependencyType.StartFinish:
                                    EnsureDependencyFinish(ganttChartItem, start, GetFinish(predecessorItem.Item.Start, predecessorItem.Lag), ref hadChanges);
                                    break;
                            }
                        }
                // Each item pushed in this loop is popped before the walk moves to the parent.
                // Only the early return above leaves the loop without its own pop.
                itemsDuringEnforcingTaskDepencencyConstraints.Pop();
            }
        }

        private void EnsureDependencyStart(GanttChartItem ganttChartItem, DateTime start, DateTime value, ref bool hadChanged)
        {
            // A task that starts before the reference time is not moved. With DateTime.MinValue
            // this check never applies.
            if (ganttChartItem.Start < start)
                return;
            // The required start is never earlier than the reference time.
            if (value < start)
                value = start;
            if (!ganttChartItem.HasChildren)
            {
                // MaxStart caps the push, so a task may end up earlier than its predecessor
                // requires.
                if (ganttChartItem.MaxStart != null && value > ganttChartItem.MaxStart)
                    value = ganttChartItem.MaxStart.Value;
                // Tasks are only moved later here. An earlier required start leaves them in place.
                if (ganttChartItem.Start < value)
                {
                    var originalEffort = ganttChartItem.Effort;
                    var originalCompletedEffort = ganttChartItem.CompletedEffort;
                    ganttChartItem.Start = value;
                    // As in the pull step, effort is restored so the task keeps its work and its
                    // finish moves with it.
                    if (!ganttChartItem.IsMilestone) // Milestone operations do not preserve the effort
                    {
                        ganttChartItem.Effort = originalEffort;
                        ganttChartItem.CompletedEffort = originalCompletedEffort;
                    }
                    hadChanged = true;
                    return;
                }
            }
            else
                foreach (var child in GetChildren(ganttChartItem))
                    EnsureDependencyStart(child, start, value, ref hadChanged);
        }

        private void EnsureDependencyFinish(GanttChartItem ganttChartItem, DateTime start, DateTime value, ref bool hadChanged)
        {
            if (ganttChartItem.Finish < start)
                return;
            if (value < start)
                value = start;
            if (!ganttChartItem.HasChildren)
            {
                // MinFinish raises the required finish, never lowers it.
                if (ganttChartItem.MinFinish != null && value < ganttChartItem.MinFinish)
                    value = ganttChartItem.MinFinish.Value;
                // Only a finish earlier than the required value is changed: it is pushed to that
                // value.
                if (ganttChartItem.Finish < value)
                {
                    // Do not make it a milestone on start change
                    if (ganttChartItem.Start <= value)
                        ganttChartItem.Finish = value;
                    else
                        ganttChartItem.Finish = ganttChartItem.Start;
                    hadChanged = true;
                    return;
                }
            }
            else
            {
                foreach (var child in GetChildren(ganttChartItem))
                    EnsureDependencyFinish(child, start, value, ref hadChanged);
            }
        }

        /// <summary>
        /// Sets up the baseline for all tasks without children.
        /// </summary>
        public void SetupBaseline()
        {
            var items = managedItems;
            if (items == null)
                return;
            // Leaf tasks record their current start and finish as the baseline. Milestones keep
            // only a start, and summaries have their baseline cleared.
            foreach (var item in items)
            {
                if (!item.HasChildren)
                {
                    item.BaselineStart = item.Start;
                    if (!item.IsMilestone)
                        item.BaselineFinish = item.Finish;
                    else
                        item.BaselineFinish = null;
                }
                else
                {
                    item.BaselineFinish = null;
                    item.BaselineStart = null;
                }
            }
        }

        /// <summary>
        /// Splits the remaining work of the specified item, at the item level.
        /// </summary>
        /// <param name="item">The managed item.</param>
        /// <param name="remainingSuffix">An optional suffix to append to the remaining work item.</param>
        /// <param name="completedSuffix">An optional suffix to append to the completed work item.</param>
        /// <returns>An item representing the remaining work, or null if there is no such.</returns>
        public GanttChartItem SplitRemainingWork(GanttChartItem item, string remainingSuffix = null, string completedSuffix = null)
        {
            // Items of a schedule chart row are split inside that row's own collection. Other
            // items are split in the main view's collection.
            var items = item.ScheduleChartItem == null ? MainGanttChartView.Items : item.ScheduleChartItem.GanttChartItems;
            var managedItems = item.ScheduleChartItem == null ? MainGanttChartView.ManagedItems : item.ScheduleChartItem.GanttChartItems;
            // Only started, unfinished, non-milestone leaf tasks can be split, and an item not
            // found in the managed list returns null.
            if (items == null || managedItems == null || item.HasChildren || item.IsMilestone || !item.HasStarted || item.IsCompleted)
                return null;
            var index = managedItems.IndexOf(item);
            if (index < 0)
                return null;
            // The remaining-work item copies the display and assignment settings and covers the
            // span from CompletedFinish to the current Finish.
            var remainingWorkItem = new GanttChartItem
            {
                Content = remainingSuffix == null ? item.Content : item.Content + remainingSuffix,
                Indentation = item.Indentation,
                IsExpanded = item.IsExpanded,
                Start = item.CompletedFinish,
                Finish = item.Finish,
                CompletedFinish = item.CompletedFinish,
                AssignmentsContent = item.AssignmentsContent,
                Schedule = item.Schedule,
                WbsIndexString = item.WbsIndexString,
                DisplayRowIndex = item.DisplayRowIndex,
                DisplayLineIndex = item.DisplayLineIndex,
                IsBarReadOnly = item.IsBarReadOnly,
                IsVirtualSummary = item.IsVirtualSummary,
                IsSummaryEnabled = item.IsSummaryEnabled,
                IsParentSummarizationEnabled = item.IsParentSummarizationEnabled,
                IsHidden = item.IsHidden,
                ItemHeight = item.ItemHeight,
                ItemBackground = item.ItemBackground,
                ItemForeground = item.ItemForeground,
                Tag = item.Tag,
            };
            if (completedSuffix != null)
                item.Content += completedSuffix;
            // The original item is cut to its completed part only after Finish has been copied
            // into the new item.
            item.Finish = item.CompletedFinish;
            items.Insert(index + 1, remainingWorkItem);
            // Successors that depended on this task's finish now depend on the remaining part.
            // Links based on its start stay on the completed part.
            foreach (var otherItem in GetSuccessorPredecessorItems(item))
                if (otherItem.DependencyType == DependencyType.FinishStart || otherItem.DependencyType == DependencyType.FinishFinish)
                    otherItem.Item = remainingWorkItem;
            // The remaining part is linked to the completed part with a default PredecessorItem,
            // so it cannot start before the completed work ends.
            remainingWorkItem.Predecessors.Add(new PredecessorItem { Item = item });
            return remainingWorkItem;
        }

        /// <summary>
        /// Splits the remaining work on all applicable corresponding item bars.
        /// </summary>
        /// <param name="remainingSuffix">An optional suffix to append to the remaining work items.</param>
        /// <param name="completedSuffix">An optional suffix to append to the completed work items.</param>
        /// <returns>A collection of items that represent the remaining work, or null if there is no such.</returns>
        public ReadOnlyCollection<GanttChartItem> SplitAllRemainingWork(string remainingSuffix = null, string completedSuffix = null)
        {
            var remainingItems = new List<GanttChartItem>();
            if (MainScheduleChartView == null)
            {
                var items = MainGanttChartView.ManagedItems;
                if (items == null)
                    return null;
                // Work runs on a snapshot because each split inserts into the collection being
                // walked. The same filter as in SplitRemainingWork avoids calls that would return
                // null.
                foreach (var item in items.ToArray())
                    if (!item.HasChildren && !item.IsMilestone && item.HasStarted && !item.IsCompleted)
                    {
                        var remainingWorkItem = SplitRemainingWork(item, remainingSuffix, completedSuffix);
                        if (remainingWorkItem != null)
                            remainingItems.Add(remainingWorkItem);
                    }
            }
            else
            {
                var items = MainScheduleChartView.ManagedItems;
                if (items == null)
                    return null;
                foreach (var item in items)
                    if (item.GanttChartItems != null)
                        foreach (var subitem in item.GanttChartItems.ToArray())
                            if (!subitem.HasChildren && !subitem.IsMilestone && subitem.HasStarted && !subitem.IsCompleted)
                            {
                                var remainingWorkItem = SplitRemainingWork(subitem, remainingSuffix, completedSuffix);
                                if (remainingWorkItem != null)
                                    remainingItems.Add(remainingWorkItem);
                            }
            }
            return new ReadOnlyCollection<GanttChartItem>(remainingItems);
        }

        /// <summary>
        /// Optimizes the work by starting the specified assignment, now (now, by default, or using start parameter) or by optionally including started tasks.
        /// </summary>
        /// <param name="item">The item to optimize.</param>
        /// <param name="dependenciesOnly">Optionally indicates that optimization should be performed on tasks that have dependencies assigned.</param>
        /// <param name="includeStarted">Includes tasks that have been already started.</param>
        /// <param name="start">Passes the value to use as to indicate the reference time for optimization.</param>
        /// <returns>A value indicating whether operations were performed by this method.</returns>
        public bool OptimizeWork(GanttChartItem item, bool dependenciesOnly = false, bool includeStarted = false, DateTime? start = null)
        {
            if (start == null)
                start = DateTime.Now;
            // Only leaf tasks that start after the reference time are moved earlier. Started tasks
            // are skipped unless includeStarted is set. With dependenciesOnly, a task is also
            // skipped unless it or one of its ancestors has predecessor links.
            if (item.HasChildren || item.Start <= start.Value || (!includeStarted && item.HasStarted) || 
                (dependenciesOnly && (item.Predecessors == null || item.Predecessors.Count == 0) && GetAllParents(item).All(i => i.Predecessors == null || i.Predecessors.Count == 0)))
                return false;
            // The task is first moved to the reference time, then pushed forward only as far as
            // its own links require. Other tasks are not re-checked.
            // So the move starts no enforcement from the item setters.
            var wasDuringEnsureDependencyConstraintsOperation = isDuringEnsureDependencyConstraintsOperation;
            isDuringEnsureDependencyConstraintsOperation = true;
            // The move counts as a change as well as the push.
            var previousStart = item.Start;
            item.RescheduleToStart(start.Value);
            var hadChanges = item.Start != previousStart;
            EnsureDependencyConstraints(item, includeStarted, start.Value, ref hadChanges);
            isDuringEnsureDependencyConstraintsOperation = wasDuringEnsureDependencyConstraintsOperation;
            return hadChanges;
        }

        /// <summary>
        /// Optimizes the work by starting all assignments now (now, by default, or using start parameter) or by optionally including started tasks.
        /// </summary>
        /// <param name="dependenciesOnly">Optionally indicates that optimization should be performed on tasks that have dependencies assigned.</param>
        /// <param name="includeStarted">Includes tasks that have been already started.</param>
        /// <param name="start">Passes the value to use as to indicate the reference time for optimization.</param>
        /// <returns>A value indicating whether operations were performed by this method.</returns>
        public bool OptimizeWork(bool dependenciesOnly = false, bool includeStarted = false, DateTime? start = null)
        {
            var items = managedItems;
            if (items == null)
                return false;
            if (start == null)
                start = DateTime.Now;
            var hadChanges = false;
            // Every item is tried, with no short-circuit, and the result is true if any of them
            // changed. The one reference time is shared by all items.
            foreach(var item in items)
                hadChanges |= OptimizeWork(item, dependenciesOnly, includeStarted, start);
            return hadChanges;
        }

        /// <summary>
        /// Levels the dependent tasks' resource allocations when assignments are resources.
        /// </summary>
        public void LevelAllocations(params GanttChartItem[] tasks)
        {
            // With no tasks given, all managed items are levelled.
            if (tasks == null || tasks.Length == 0)
            {
                if (managedItems == null)
                    return;
                tasks = managedItems.ToArray();
            }
            foreach (var task in tasks)
            {
                var assignmentsContent = "";
                var assignmentsContentItemEntries = GetAssignments(task);
                if (assignmentsContentItemEntries.Any())
                {
                    // Entries with a total allocation of zero or less are left unchanged, which
                    // also avoids dividing by zero.
                    var totalAllocation = assignmentsContentItemEntries.Sum(a => a.Value);
                    if (totalAllocation > 0)
                    {
                        var hasMultipleEntries = assignmentsContentItemEntries.Count() > 1;
                        foreach (var assignmentsContentItemEntry in assignmentsContentItemEntries)
                        {
                            if (assignmentsContent.Length > 0)
                                assignmentsContent += ", ";
                            // Each share becomes a percentage rounded to two decimals. For
                            // allocations 1 and 2 the total is 3, giving "[33.33%]" and
                            // "[66.67%]". A single assignment is written without a percentage.
                            assignmentsContent += assignmentsContentItemEntry.Key + (hasMultipleEntries ? " [" + (Math.Round(assignmentsContentItemEntry.Value / totalAllocation * 100 * 100) / 100).ToString(CultureInfo.InvariantCulture) + "%]": "");
                        }
                        task.AssignmentsContent = assignmentsContent;
                    }
                }
            }
        }

        /// <summary>
        /// Levels the dependent tasks resource assignments, where assignments are resources.
        /// </summary>
        public void LevelResources()
        {
            // By default only tasks not yet started are shifted, and the current time is the
            // reference.
            LevelResources(false, DateTime.Now);
        }

        /// <summary>
        /// Levels the dependent tasks resource assignments, where assignments are resources.
        /// </summary>
        /// <param name="includeStartedTasks">Only not started tasks are shifted in time when they are not compliant to resource availability, unless this parameter is set to true (while resources can be over assigned in the past).</param>
        public void LevelResources(bool includeStartedTasks)
        {
            LevelResources(includeStartedTasks, DateTime.Now);
        }

        /// <summary>
        /// Levels the dependent tasks resource assignments, where assignments are resources.
        /// </summary>
        /// <param name="start">The timestamp to use for status report adjustment when started tasks are included.</param>
        public void LevelResources(DateTime start)
        {
            LevelResources(false, start);
        }
    }
}
