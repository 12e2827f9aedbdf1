using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalvoZa.Windows.Data;

namespace DalvoZa.Windows.Controls
{
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        private DispatcherTimer taskInterruptionHighlightsSourceChangingTimer;

        #region Timeline positions

        /// <summary>
        /// Gets the horizontal position of the specified date and time on the timeline: HourWidth for each visible hour since
        /// <see cref="TimelinePageStart"/>. Times outside the timeline page are taken at its bounds.
        /// </summary>
        public double GetPosition(DateTime dateTime)
        {
            if (dateTime < TimelinePageStart)
                dateTime = TimelinePageStart;
            else if (dateTime > TimelinePageFinish)
                dateTime = TimelinePageFinish;
            double position;
            if (IsScheduleCachingEnabled && getPositionCache.TryGetValue(dateTime, out position))
                return position;
            // Every whole week holds the same visible time, so only the parts of the first and
            // the last week are measured through the visibility schedule.
            var pageWeekStart = GetVisibleWeekStart(TimelinePageStart);
            var weekStart = GetVisibleWeekStart(dateTime);
            var weekCount = (weekStart.Key - pageWeekStart.Key).Days / 7;
            var visibleTime = TimeSpan.FromTicks(GetVisibleWeekTime().Ticks * weekCount) + weekStart.Value - pageWeekStart.Value;
            position = visibleTime.TotalHours * HourWidth;
            if (IsScheduleCachingEnabled)
                getPositionCache.Add(dateTime, position);
            return position;
        }

        /// <summary>
        /// Gets the date and time displayed at the specified horizontal position on the timeline (the inverse of <see cref="GetPosition"/>).
        /// </summary>
        public DateTime GetDateTime(double position)
        {
            var pageWeekStart = GetVisibleWeekStart(TimelinePageStart);
            var visibleTime = pageWeekStart.Value + TimeSpan.FromHours(Math.Max(0, position) / HourWidth);
            var weekTime = GetVisibleWeekTime();
            var weekCount = visibleTime.Ticks / weekTime.Ticks;
            var dateTime = GetFinish(pageWeekStart.Key.AddDays(7 * weekCount), TimeSpan.FromTicks(visibleTime.Ticks - weekCount * weekTime.Ticks), GetVisibilitySchedule());
            if (dateTime < TimelinePageStart)
                return TimelinePageStart;
            return dateTime > TimelinePageFinish ? TimelinePageFinish : dateTime;
        }

        /// <summary>
        /// Returns the midnight that starts the visible week holding dateTime (the last VisibleWeekStart day not after it), with
        /// the visible time from there to dateTime.
        /// </summary>
        private KeyValuePair<DateTime, TimeSpan> GetVisibleWeekStart(DateTime dateTime)
        {
            KeyValuePair<DateTime, TimeSpan> result;
            if (IsScheduleCachingEnabled && getVisibleWeekStartCache.TryGetValue(dateTime, out result))
                return result;
            var weekStart = dateTime.Date.AddDays(-(((int)dateTime.DayOfWeek - (int)VisibleWeekStart + 7) % 7));
            result = new KeyValuePair<DateTime, TimeSpan>(weekStart, GetEffort(weekStart, dateTime, GetVisibilitySchedule()));
            if (IsScheduleCachingEnabled)
                getVisibleWeekStartCache.Add(dateTime, result);
            return result;
        }

        private TimeSpan GetVisibleWeekTime()
        {
            return TimeSpan.FromTicks((VisibleDayFinish - VisibleDayStart).Ticks * ((int)VisibleWeekFinish - (int)VisibleWeekStart + 1));
        }

        #endregion

        #region Working time arithmetic

        /// <summary>
        /// Gets the working time between the specified start and finish, using the working time of this view.
        /// </summary>
        public TimeSpan GetEffort(DateTime start, DateTime finish)
        {
            return GetEffort(start, finish, null);
        }

        /// <summary>
        /// Gets the working time between the specified start and finish, using the specified schedule (the working time of
        /// this view when null). A finish before the start gives a negative value.
        /// </summary>
        public TimeSpan GetEffort(DateTime start, DateTime finish, Schedule schedule)
        {
            if (finish < start)
                return -GetEffort(finish, start, schedule);
            var effort = TimeSpan.Zero;
            bool hasIntervalBeenFound;
            // Each pass adds one working stretch, which ends at the working-day finish or at the
            // next nonworking interval, whichever comes first.
            for (var dateTime = GetNextWorkingTime(start, schedule); dateTime < finish; )
            {
                var stretchFinish = GetNonworkingIntervalStart(dateTime, dateTime.Date.Add(schedule == null ? WorkingDayFinish : schedule.WorkingDayFinish), out hasIntervalBeenFound, schedule);
                if (stretchFinish > finish)
                    stretchFinish = finish;
                effort += stretchFinish - dateTime;
                dateTime = GetNextWorkingTime(stretchFinish, schedule);
            }
            return effort;
        }

        /// <summary>
        /// Gets the finish of the specified working time (effort) from the specified start, using the working time of this view.
        /// A negative effort (a lead) is counted backwards.
        /// </summary>
        public DateTime GetFinish(DateTime start, TimeSpan effort)
        {
            return GetFinish(start, effort, null);
        }

        /// <summary>
        /// Gets the finish of the specified working time (effort) from the specified start, using the specified schedule (the
        /// working time of this view when null). A negative effort (a lead) is counted backwards.
        /// </summary>
        public DateTime GetFinish(DateTime start, TimeSpan effort, Schedule schedule)
        {
            return effort < TimeSpan.Zero ? AddEffortBackwards(start, -effort, schedule) : AddEffort(start, effort, schedule);
        }

        /// <summary>
        /// Gets the start from which the specified working time (effort) ends at the specified finish, using the specified
        /// schedule (the working time of this view when null).
        /// </summary>
        public DateTime GetStart(TimeSpan effort, DateTime finish, Schedule schedule)
        {
            return effort < TimeSpan.Zero ? AddEffort(finish, -effort, schedule) : AddEffortBackwards(finish, effort, schedule);
        }

        /// <summary>
        /// A zero effort gives the next working time. An effort that ends exactly with a working
        /// stretch gives the end of that stretch, not the start of the next one.
        /// </summary>
        private DateTime AddEffort(DateTime dateTime, TimeSpan effort, Schedule schedule)
        {
            bool hasIntervalBeenFound;
            dateTime = GetNextWorkingTime(dateTime, schedule);
            while (true)
            {
                var stretchFinish = GetNonworkingIntervalStart(dateTime, dateTime.Date.Add(schedule == null ? WorkingDayFinish : schedule.WorkingDayFinish), out hasIntervalBeenFound, schedule);
                if (effort <= stretchFinish - dateTime)
                    return dateTime + effort;
                effort -= stretchFinish - dateTime;
                dateTime = GetNextWorkingTime(stretchFinish, schedule);
            }
        }

        /// <summary>
        /// The mirror of AddEffort: a stretch runs back to the working-day start or to the finish
        /// of the previous nonworking interval. The search stops at DateTime.MinValue.
        /// </summary>
        private DateTime AddEffortBackwards(DateTime dateTime, TimeSpan effort, Schedule schedule)
        {
            bool hasIntervalBeenFound;
            dateTime = GetPreviousWorkingTime(dateTime, schedule);
            while (dateTime.Date != DateTime.MinValue)
            {
                var dateTimeDate = dateTime.TimeOfDay > TimeSpan.Zero ? dateTime.Date : dateTime.Date.AddDays(-1);
                var stretchStart = GetNonworkingIntervalFinish(dateTime, dateTimeDate.Add(schedule == null ? WorkingDayStart : schedule.WorkingDayStart), out hasIntervalBeenFound, schedule);
                if (effort <= dateTime - stretchStart)
                    return dateTime - effort;
                effort -= dateTime - stretchStart;
                dateTime = GetPreviousWorkingTime(stretchStart, schedule);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets the first nonworking time at or after the specified date and time, using the specified schedule (the working
        /// time of this view when null). The search covers <see cref="MaxNonworkingIntervalSearchSpan"/>; when that passes
        /// without any nonworking time, the time reached is returned.
        /// </summary>
        public DateTime GetNextNonworkingTime(DateTime dateTime, Schedule schedule)
        {
            var originalDateTime = dateTime;
            DateTime result;
            if (IsScheduleCachingEnabled && schedule == null && getNextNonworkingTimeCache.TryGetValue(originalDateTime, out result))
                return result;
            var limit = DateTime.MaxValue - dateTime > MaxNonworkingIntervalSearchSpan ? dateTime + MaxNonworkingIntervalSearchSpan : DateTime.MaxValue;
            bool hasIntervalBeenFound;
            // A working time always moves on at least once, to the working-day finish or to the
            // next nonworking interval start, so a returned time equal to the argument is always
            // nonworking.
            do
            {
                if (GetNextWorkingTime(dateTime, schedule) != dateTime)
                    break;
                dateTime = GetNonworkingIntervalStart(dateTime, dateTime.Date.Add(schedule == null ? WorkingDayFinish : schedule.WorkingDayFinish), out hasIntervalBeenFound, schedule);
            }
            while (dateTime < limit);
            if (IsScheduleCachingEnabled && schedule == null)
                getNextNonworkingTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// Gets the last time, at or before the specified date and time, that ends nonworking time, using the specified
        /// schedule (the working time of this view when null). This mirrors <see cref="GetNextNonworkingTime(DateTime, Schedule)"/>.
        /// </summary>
        public DateTime GetPreviousNonworkingTime(DateTime dateTime, Schedule schedule)
        {
            var originalDateTime = dateTime;
            DateTime result;
            if (IsScheduleCachingEnabled && schedule == null && getPreviousNonworkingTimeCache.TryGetValue(originalDateTime, out result))
                return result;
            var limit = dateTime - DateTime.MinValue > MaxNonworkingIntervalSearchSpan ? dateTime - MaxNonworkingIntervalSearchSpan : DateTime.MinValue;
            bool hasIntervalBeenFound;
            do
            {
                if (dateTime.Date == DateTime.MinValue || GetPreviousWorkingTime(dateTime, schedule) != dateTime)
                    break;
                var dateTimeDate = dateTime.TimeOfDay > TimeSpan.Zero ? dateTime.Date : dateTime.Date.AddDays(-1);
                dateTime = GetNonworkingIntervalFinish(dateTime, dateTimeDate.Add(schedule == null ? WorkingDayStart : schedule.WorkingDayStart), out hasIntervalBeenFound, schedule);
            }
            while (dateTime > limit);
            if (IsScheduleCachingEnabled && schedule == null)
                getPreviousNonworkingTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// Gets the first visible nonworking time at or after the specified date and time within the timeline page, or
        /// <see cref="TimelinePageFinish"/> when there is none.
        /// </summary>
        public DateTime GetNextVisibleNonworkingTime(DateTime dateTime, Schedule schedule)
        {
            var originalDateTime = dateTime;
            DateTime result;
            if (IsScheduleCachingEnabled && schedule == null && getNextVisibleNonworkingTimeCache.TryGetValue(originalDateTime, out result))
                return result;
            // Visible and nonworking rules are applied alternately until one time passes both.
            while (true)
            {
                dateTime = GetNextVisibleTime(dateTime);
                if (dateTime >= TimelinePageFinish)
                {
                    dateTime = TimelinePageFinish;
                    break;
                }
                var nonworkingTime = GetNextNonworkingTime(dateTime, schedule);
                if (nonworkingTime == dateTime)
                    break;
                dateTime = nonworkingTime;
            }
            if (IsScheduleCachingEnabled && schedule == null)
                getNextVisibleNonworkingTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// Gets the last time, at or before the specified date and time within the timeline page, that ends visible nonworking
        /// time, or <see cref="TimelinePageStart"/> when there is none.
        /// </summary>
        public DateTime GetPreviousVisibleNonworkingTime(DateTime dateTime, Schedule schedule)
        {
            var originalDateTime = dateTime;
            DateTime result;
            if (IsScheduleCachingEnabled && schedule == null && getPreviousVisibleNonworkingTimeCache.TryGetValue(originalDateTime, out result))
                return result;
            while (true)
            {
                dateTime = GetPreviousVisibleTime(dateTime);
                if (dateTime <= TimelinePageStart)
                {
                    dateTime = TimelinePageStart;
                    break;
                }
                var nonworkingTime = GetPreviousNonworkingTime(dateTime, schedule);
                if (nonworkingTime == dateTime)
                    break;
                dateTime = nonworkingTime;
            }
            if (IsScheduleCachingEnabled && schedule == null)
                getPreviousVisibleNonworkingTimeCache.Add(originalDateTime, dateTime);
            return dateTime;
        }

        /// <summary>
        /// Gets the schedule of the specified item: its own, or else that of the schedule chart item (resource row) holding it;
        /// null means the working time of this view.
        /// </summary>
        public Schedule GetItemSchedule(GanttChartItem item)
        {
            return item.Schedule ?? (item.ScheduleChartItem != null ? item.ScheduleChartItem.Schedule : null);
        }

        /// <summary>
        /// Gets the earliest start of the items, or today when there is no item.
        /// </summary>
        public DateTime GetProjectStart()
        {
            var items = ((IGanttChartView)this).Items;
            IEnumerable<GanttChartItem> projectItems = items != null && items.Count > 0 ? items : (IEnumerable<GanttChartItem>)managedItems;
            return projectItems != null && projectItems.Any() ? projectItems.Min(i => i.Start) : DateTime.Today;
        }

        /// <summary>
        /// Scrolls the timeline to display the specified date and time at its left side.
        /// </summary>
        public void ScrollTo(DateTime dateTime)
        {
            DisplayedTime = dateTime;
        }

        #endregion

        #region Predecessors string

        /// <summary>
        /// Reads a dependency type code of a predecessors string: empty (finish-start), FS, SS, FF or SF, in any case.
        /// </summary>
        private static DependencyType GetDependencyType(string dependencyTypeString)
        {
            switch (dependencyTypeString.Trim().ToUpperInvariant())
            {
                case "":
                case "FS":
                    return DependencyType.FinishStart;
                case "SS":
                    return DependencyType.StartStart;
                case "FF":
                    return DependencyType.FinishFinish;
                case "SF":
                    return DependencyType.StartFinish;
                default:
                    return DependencyType.Unknown;
            }
        }

        #endregion

        #region Assignments

        /// <summary>
        /// Gets the resource assignments of the specified item, read from its AssignmentsContent ("Res1, Res2 [50%]"): each
        /// resource name with its units (1 when no percentage is given). A resource named twice is reported once.
        /// </summary>
        public IEnumerable<KeyValuePair<string, double>> GetAssignments(GanttChartItem item)
        {
            var assignments = new List<KeyValuePair<string, double>>();
            foreach (var assignmentString in Convert.ToString(item.AssignmentsContent, CultureInfo.InvariantCulture).Split(','))
            {
                var resource = assignmentString.Trim();
                var units = 1d;
                var unitsIndex = resource.IndexOf('[');
                if (unitsIndex >= 0)
                {
                    double percent;
                    if (double.TryParse(resource.Substring(unitsIndex + 1).Replace("]", "").Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
                        units = percent / 100;
                    resource = resource.Substring(0, unitsIndex).Trim();
                }
                if (resource.Length > 0 && !assignments.Any(a => a.Key == resource))
                    assignments.Add(new KeyValuePair<string, double>(resource, units));
            }
            return assignments;
        }

        /// <summary>
        /// Gets the distinct names of the resources assigned to leaf items.
        /// </summary>
        public IEnumerable<string> GetAssignedResources()
        {
            return AssignedResources;
        }

        /// <summary>
        /// Gets the names of the resources assigned to the specified item.
        /// </summary>
        public IEnumerable<string> GetAssignedResources(GanttChartItem item)
        {
            return GetAssignments(item).Select(a => a.Key);
        }

        /// <summary>
        /// Assigns the specified resource (key) with the specified units (value) to the item, replacing an earlier assignment
        /// of the same resource.
        /// </summary>
        public void AddAssignment(GanttChartItem item, KeyValuePair<string, double> assignment)
        {
            var assignments = GetAssignments(item).ToList();
            var index = assignments.FindIndex(a => a.Key == assignment.Key);
            if (index >= 0)
                assignments[index] = assignment;
            else
                assignments.Add(assignment);
            SetAssignments(item, assignments);
        }

        /// <summary>
        /// Removes the assignment of the specified resource from the item.
        /// </summary>
        public void RemoveAssignment(GanttChartItem item, string resourceName)
        {
            var assignments = GetAssignments(item).ToList();
            if (assignments.RemoveAll(a => a.Key == resourceName) > 0)
                SetAssignments(item, assignments);
        }

        /// <summary>
        /// Writes the assignments back as AssignmentsContent text; full (1) units are written
        /// without a percentage.
        /// </summary>
        private static void SetAssignments(GanttChartItem item, IEnumerable<KeyValuePair<string, double>> assignments)
        {
            item.AssignmentsContent = String.Join(", ", assignments.Select(a => a.Value != 1 ? String.Format(CultureInfo.InvariantCulture, "{0} [{1:0.##}%]", a.Key, a.Value * 100) : a.Key));
        }

        /// <summary>
        /// Gets the load of the specified resource over time: the intervals in which the units of its assigned leaf items add
        /// up to the same nonzero total, with that total.
        /// </summary>
        public IEnumerable<KeyValuePair<TimeInterval, double>> GetAllocations(string resourceName)
        {
            var assignments = GetAssignments(resourceName).Where(a => a.Key.Finish > a.Key.Start).ToList();
            var times = assignments.SelectMany(a => new[] { a.Key.Start, a.Key.Finish }).Distinct().OrderBy(t => t).ToList();
            var allocations = new List<KeyValuePair<TimeInterval, double>>();
            for (var i = 0; i + 1 < times.Count; i++)
            {
                var start = times[i];
                var finish = times[i + 1];
                var units = assignments.Where(a => a.Key.Start <= start && a.Key.Finish >= finish).Sum(a => a.Value);
                if (units == 0)
                    continue;
                // A part that goes on from the previous one with the same load extends it.
                var last = allocations.Count > 0 ? allocations[allocations.Count - 1] : default(KeyValuePair<TimeInterval, double>);
                if (last.Key != null && last.Key.Finish == start && last.Value == units)
                    allocations[allocations.Count - 1] = new KeyValuePair<TimeInterval, double>(new TimeInterval(last.Key.Start, finish), units);
                else
                    allocations.Add(new KeyValuePair<TimeInterval, double>(new TimeInterval(start, finish), units));
            }
            return allocations;
        }

        #endregion

        #region Presentation updates

        /// <summary>
        /// Recomputes the bars of all managed items, then the timing extras drawn at their positions.
        /// </summary>
        internal void UpdateBars()
        {
            if (managedItems == null)
                return;
            foreach (var item in managedItems)
                item.UpdateBar();
            UpdateTimingExtras();
        }

        /// <summary>
        /// Rebuilds what is drawn from working time besides the bars: the individual nonworking
        /// highlights and the task interruption highlights, when they are shown.
        /// </summary>
        internal void UpdateTimingExtras()
        {
            if (IsIndividualItemNonworkingTimeHighlighted)
                OnItemNonworkingHighlightsSourceChanged();
            if (AreTaskInterruptionsHighlighted)
                OnTaskInterruptionHighlightsSourceChanged();
        }

        /// <summary>
        /// The row count follows the highest row index of the visible rows: schedule chart items
        /// when this view serves a schedule chart, else the managed items. The adorners are sized
        /// by it, so they are rebuilt when it changes.
        /// </summary>
        internal void UpdateActualDisplayRowCount()
        {
            IEnumerable<int> rowIndexes = MainScheduleChartView != null
                ? (MainScheduleChartView.ManagedItems != null ? MainScheduleChartView.ManagedItems.Where(it => it.IsVisible).Select(it => it.ActualDisplayRowIndex) : null)
                : (managedItems != null ? managedItems.Where(it => it.IsVisible).Select(it => it.ActualDisplayRowIndex) : null);
            var actualDisplayRowCount = rowIndexes != null && rowIndexes.Any() ? rowIndexes.Max() + 1 : 0;
            if (actualDisplayRowCount == ActualDisplayRowCount)
                return;
            ActualDisplayRowCount = actualDisplayRowCount;
            OnItemAdornersSourceChanged();
        }

        /// <summary>
        /// The delayed height refresh: height, item tops, realized items, highlights and adorners,
        /// in the order used when a row height changes.
        /// </summary>
        internal void RefreshHeightInternal()
        {
            UpdateComputedHeight();
            UpdateComputedItemTops();
            UpdateVirtualizationVisibility();
            OnItemNonworkingHighlightsSourceChanged();
            OnItemAdornersSourceChanged();
        }

        /// <summary>
        /// Each display row takes the tallest of its visible rows (schedule chart items when this
        /// view serves a schedule chart, else managed items) when individual heights are applied,
        /// with NaN and empty rows counting as ItemHeight.
        /// </summary>
        internal double[] GetDisplayRowHeights()
        {
            var rowHeights = Enumerable.Repeat(double.NaN, ActualDisplayRowCount).ToArray();
            if (AreIndividualItemHeightsApplied)
            {
                IEnumerable<KeyValuePair<int, double>> itemHeights = MainScheduleChartView != null
                    ? (MainScheduleChartView.ManagedItems != null ? MainScheduleChartView.ManagedItems.Where(it => it.IsVisible).Select(it => new KeyValuePair<int, double>(it.ActualDisplayRowIndex, it.ItemHeight)) : null)
                    : (managedItems != null ? managedItems.Where(it => it.IsVisible).Select(it => new KeyValuePair<int, double>(it.ActualDisplayRowIndex, it.ItemHeight)) : null);
                if (itemHeights != null)
                    foreach (var itemHeight in itemHeights.Where(h => h.Key < rowHeights.Length))
                    {
                        var height = double.IsNaN(itemHeight.Value) ? ItemHeight : itemHeight.Value;
                        if (double.IsNaN(rowHeights[itemHeight.Key]) || height > rowHeights[itemHeight.Key])
                            rowHeights[itemHeight.Key] = height;
                    }
            }
            return rowHeights.Select(h => double.IsNaN(h) ? ItemHeight : h).ToArray();
        }

        internal void OnTaskInterruptionHighlightsSourceChanged()
        {
            if (taskInterruptionHighlightsSourceChangingTimer == null)
            {
                taskInterruptionHighlightsSourceChangingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.25) };
                taskInterruptionHighlightsSourceChangingTimer.Tick += (a, e) => { ChangeTaskInterruptionHighlightsSource(); taskInterruptionHighlightsSourceChangingTimer.Stop(); };
            }
            // The same 0.25 second batching as the nonworking highlights, restarted on each call.
            if (taskInterruptionHighlightsSourceChangingTimer.IsEnabled)
                taskInterruptionHighlightsSourceChangingTimer.Stop();
            taskInterruptionHighlightsSourceChangingTimer.Start();
        }

        /// <summary>
        /// Builds one highlight for each display row, holding the nonworking stretches inside the
        /// bars of the realized leaf items of that row. BarTop is the line of the bar within the
        /// row (schedule charts can use several lines per row).
        /// </summary>
        private void ChangeTaskInterruptionHighlightsSource()
        {
            ItemNonworkingHighlight[] highlights = null;
            if (AreTaskInterruptionsHighlighted && managedItems != null)
            {
                highlights = GetDisplayRowHeights().Select(h => new ItemNonworkingHighlight { GanttChartView = this, Opacity = 1, Height = h, Intervals = new List<ItemNonworkingHighlightInterval>() }).ToArray();
                foreach (var item in managedItems)
                {
                    if (!item.IsVisible || !item.IsVirtuallyVisible || item.HasChildren || item.BarVisibility != Visibility.Visible || item.ActualDisplayRowIndex >= highlights.Length)
                        continue;
                    var highlight = highlights[item.ActualDisplayRowIndex];
                    var schedule = GetItemSchedule(item);
                    var barTop = item.ActualDisplayLineIndex * ItemHeight;
                    var barHeight = MainScheduleChartView == null ? highlight.Height : ItemHeight;
                    for (var start = GetNextNonworkingTime(item.Start, schedule); start < item.Finish; )
                    {
                        var finish = GetNextWorkingTime(start, schedule);
                        if (finish > item.Finish)
                            finish = item.Finish;
                        var left = GetPosition(start);
                        var right = GetPosition(finish);
                        if (right > left)
                            highlight.Intervals.Add(new ItemNonworkingHighlightInterval { Highlight = highlight, Left = left, Width = right - left, BarTop = barTop, BarHeight = barHeight });
                        start = GetNextNonworkingTime(finish, schedule);
                    }
                }
            }
            TaskInterruptionHighlights = highlights;
        }

        #endregion

        #region Export

        /// <summary>
        /// Gets the number of parts of the specified size (a header band of HeaderHeight above whole rows) needed to export
        /// all rows.
        /// </summary>
        public int GetExportVerticalLength(Size size)
        {
            return Math.Max(1, (int)Math.Ceiling(GetDisplayRowHeights().Sum() / Math.Max(1, size.Height - HeaderHeight)));
        }

        /// <summary>
        /// Gets the number of parts of the specified size needed to export the whole timeline width.
        /// </summary>
        public int GetExportHorizontalLength(Size size)
        {
            return Math.Max(1, (int)Math.Ceiling(ComputedWidth / size.Width));
        }

        /// <summary>
        /// Renders the part of the chart at the specified vertical and horizontal part indexes (zero-based) as a bitmap of the
        /// specified size at the specified resolution: the scale headers on top, then the rows of that part.
        /// </summary>
        public BitmapSource GetExportBitmapSource(Size size, int vertical, int horizontal, double dpi)
        {
            // Every item is realized, as when virtualization is off, so that rows outside the
            // viewport are drawn too.
            if (managedItems != null)
                foreach (var item in managedItems)
                    if (!item.IsVirtuallyVisible)
                        item.IsVirtuallyVisible = true;
            UpdateLayout();
            var rowsHeight = Math.Max(1, size.Height - HeaderHeight);
            var left = horizontal * size.Width;
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(Background ?? Brushes.White, null, new Rect(size));
                var header = headerScrollViewer != null ? headerScrollViewer.Content as Visual : null;
                if (header != null)
                    context.DrawRectangle(new VisualBrush(header) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(left, 0, size.Width, HeaderHeight) }, null, new Rect(0, 0, size.Width, HeaderHeight));
                if (ContentElement != null)
                    context.DrawRectangle(new VisualBrush(ContentElement) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(left, vertical * rowsHeight, size.Width, rowsHeight) }, null, new Rect(0, HeaderHeight, size.Width, rowsHeight));
            }
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(size.Width * dpi / 96)), Math.Max(1, (int)Math.Ceiling(size.Height * dpi / 96)), dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        #endregion
    }
}
