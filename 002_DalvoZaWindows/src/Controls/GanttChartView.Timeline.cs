using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using DalvoZa.Windows.Data;
using DalvoZa.ComponentModel;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// This control represents a Gantt chart, displaying data regarding 
    /// project tasks as a table and a timeline chart with timing scales and task bars.
    /// </summary>
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
		#region Computed Height

        /// <summary>
        /// Sets ComputedHeight for the row area. With uniform heights it is rows times ItemHeight
        /// plus the viewport remainder. With individual heights it is the sum of each row's tallest
        /// item, plus the tallest visible item when the sum exceeds the viewport.
        /// </summary>
        internal void UpdateComputedHeight()
        {
            // With no items or an unset (NaN) ItemHeight, the height is 0.
            if (managedItems == null || double.IsNaN(ItemHeight))
            {
                ComputedHeight = 0;
                return;
            }
            var additionalHeight = 0.0;
            if (!AreIndividualItemHeightsApplied)
            {
                // In pixel scrolling (CanContentScroll false) this adds the part of the viewport
                // that whole rows do not fill. IEEERemainder rounds the quotient to the nearest
                // integer, so its result can be negative, and the loop moves it into the range [0,
                // ItemHeight). Example: viewport 110 and ItemHeight 30 give 110 - 4*30 = -10,
                // which the loop turns into 20. With 10 rows the height is then 10*30 + 20 = 320.
                additionalHeight = scrollViewer != null && !ScrollViewer.GetCanContentScroll(scrollViewer) ? Math.IEEERemainder(scrollViewer.ViewportHeight, ItemHeight) : 0;
                while (additionalHeight < 0)
                    additionalHeight += ItemHeight;
            }
            else
            {
                if (MainScheduleChartView == null)
                {
                    if (MainGanttChartView.ManagedItems != null)
                    {
                        var itemHeights_ = from it in MainGanttChartView.ManagedItems where it.IsVisible select double.IsNaN(it.ItemHeight) ? ItemHeight : it.ItemHeight;
                        // The extra height with individual heights is the tallest visible item. An
                        // item with a NaN height counts as ItemHeight, and ItemHeight is also used
                        // when no item is visible.
                        additionalHeight = itemHeights_.Any() ? itemHeights_.Max() : ItemHeight;
                    }
                }
                else if (MainScheduleChartView.ManagedItems != null)
                {
                    var itemHeights_ = from it in MainScheduleChartView.ManagedItems where it.IsVisible select double.IsNaN(it.ItemHeight) ? ItemHeight : it.ItemHeight;
                    additionalHeight = itemHeights_.Any() ? itemHeights_.Max() : ItemHeight;
                }
            }
            if (!AreIndividualItemHeightsApplied)
                ComputedHeight = ActualDisplayRowCount * ItemHeight + additionalHeight;
            else
            {
                if (MainScheduleChartView == null)
                {
                    if (MainGanttChartView.ManagedItems == null)
                    {
                        ComputedHeight = additionalHeight;
                        return;
                    }
                    var computedHeight_ = 0.0;
                    for (var i = 0; i < ActualDisplayRowCount; i++)
                    {
                        // Each display row counts as its tallest item, or as ItemHeight when the
                        // row has no item.
                        var itemHeights_ = from it in MainGanttChartView.ManagedItems where it.ActualDisplayRowIndex == i select double.IsNaN(it.ItemHeight) ? ItemHeight : it.ItemHeight;
                        computedHeight_ += itemHeights_.Any() ? itemHeights_.Max() : ItemHeight;
                    }
                    // The extra height is added only when the rows already exceed the viewport.
                    // Without a scroll viewer it is never added.
                    ComputedHeight = computedHeight_ + (scrollViewer != null && computedHeight_ > scrollViewer.ViewportHeight ? additionalHeight : 0);
                    return;
                }
                if (MainScheduleChartView.ManagedItems == null)
                {
                    ComputedHeight = additionalHeight;
                    return;
                }
                var scheduleComputedHeight_ = 0.0;
                var displayedItems_ = (from it in MainScheduleChartView.ManagedItems where it.IsVisible select it).ToArray();
                for (var i = 0; i < ActualDisplayRowCount; i++)
                {
                    // Only the first visible item on each display row counts, at
                    // ActualDisplayLineCount rows of ItemHeight each. Rows with no visible item
                    // add nothing, unlike the Gantt branch above, which falls back to ItemHeight.
                    var item_ = displayedItems_.FirstOrDefault(it => it.ActualDisplayRowIndex == i);
                    if (item_ != null)
                        scheduleComputedHeight_ += item_.ActualDisplayLineCount * ItemHeight;
                }
                ComputedHeight = scheduleComputedHeight_ + (scrollViewer != null && scheduleComputedHeight_ > scrollViewer.ViewportHeight ? additionalHeight : 0);
            }
        }

        #endregion

        #region Computed Width

        #region ComputedWidth property

        /// <summary>
        /// Gets the computed width value of the specified object.
        /// </summary>
        public static double GetComputedWidth(DependencyObject d)
        {
            return (double)d.GetValue(ComputedWidthProperty);
        }
        /// <summary>
        /// Sets the computed width value of the specified object.
        /// </summary>
        public static void SetComputedWidth(DependencyObject d, double value)
        {
            d.SetValue(ComputedWidthProperty, value);
        }

        /// <summary>
        /// Gets the effective width of the total display area, 
        /// calculated based on the <see cref="MaxSizeExtent"/> and number of actual hours to time scroll.
        /// </summary>
        /// <remarks>
        /// This property is usually not bound to.  It's being used by the template.
        /// </remarks>
        public double ComputedWidth
        {
            get { return (double)GetValue(ComputedWidthProperty); }
            set { SetValue(ComputedWidthProperty, value); }
        }

        internal void UpdateComputedWidth()
        {
            // The width reaches the position of the page finish, but never more than
            // MaxSizeExtent.
            ComputedWidth = Math.Min(MaxSizeExtent, GetPosition(TimelinePageFinish));
        }

        internal void UpdateComputedWidth(double factor)
        {
            // Scales the current width in place, for HourWidth changes. The MaxSizeExtent cap is
            // not applied again here.
            ComputedWidth *= factor;
        }

        #endregion

        #endregion

        #region Fitting to timeline page

        internal void UpdateFittingToTimelinePage()
        {
            if (scrollContentPresenter == null)
                return;
            var schedule_ = GetVisibilitySchedule();
            var effort_ = GetEffort(TimelinePageStart, TimelinePageFinish, schedule_);
            var precision_ = Math.Max(1, scrollContentPresenter.ActualWidth) * 8;
            // The fitted hour width is rounded down to a step of 1/precision, where precision is
            // eight times the presenter width, and it is never less than one step. Example: width
            // 800, zoom 1 and 168 visible hours give precision 6400, then floor(6400*800/168) =
            // 30476, and 30476/6400 = 4.761875. Because of this rounding, the equality check below
            // skips the update when the fitted value has not changed.
            var hourWidth_ = Math.Max(1, Math.Floor(precision_ * mouseZoomFactor * Math.Max(1, scrollContentPresenter.ActualWidth) / effort_.TotalHours)) / precision_;
            if (HourWidth != hourWidth_)
            {
                // The isDuringZooming flag marks the HourWidth change and scale update as part of
                // fitting. It is cleared right after them.
                isDuringZooming = true;
                HourWidth = hourWidth_;
                // Queued through the dispatcher, so it runs after this call returns and sees the
                // new HourWidth.
                Dispatcher.BeginInvoke((ThreadStart)(() => UpdateComputedUpdateTimelinePageButtonsVisibility()));
                UpdateTimelinePageScales(hourWidth_);
                isDuringZooming = false;
            }
        }

        private void UpdateTimelinePageScales(double hourWidth)
        {
            if (!IsFittingToTimelinePageEnabledUpdatingScales)
                return;
            // When any NonworkingTime scale exists, the major scale is taken as Scales[1] and the
            // minor as Scales[2]. Otherwise they are Scales[0] and Scales[1]. If there is no major
            // scale, nothing changes. If there is no minor scale, only the major one is updated.
            // The positions count the user scales only: the auto-generated ones are left out, as by GetScale.
            var scales_ = Scales.Where(s => !autoGeneratedScales.Contains(s)).ToList();
            var index_ = scales_.Any(s => s.ScaleType == ScaleType.NonworkingTime) ? 1 : 0;
            if (scales_.Count <= index_)
                return;
            var majorScale_ = scales_[index_];
            var minorScale_ = scales_.Count > index_ + 1 ? scales_[index_ + 1] : null;
            var majorScaleType_ = ScaleType.Weeks;
            var minorScaleType_ = ScaleType.Days;
            var majorFormat_ = TimeScaleTextFormat.ShortDate;
            var minorFormat_ = TimeScaleTextFormat.DayOfWeekInitial;
            // Hour width bands are: below 0.9 gives years/months, below 1.8 gives months/weeks, 18
            // and above gives days/hours, 3 to under 9 gives weeks/days with abbreviations, and 9
            // and above gives weeks/days with full day names. Any other width keeps the default
            // weeks/days with initials. The Min/Max type limits compare by ScaleType order. When a
            // limit fails, the width falls through to the later bands.
            if (hourWidth < 0.9 && IsFittingToTimelinePageEnabledUpdatingScalesToMaxType <= ScaleType.Years)
            {
                majorScaleType_ = ScaleType.Years;
                majorFormat_ = TimeScaleTextFormat.Year;
                minorScaleType_ = ScaleType.Months;
                minorFormat_ = TimeScaleTextFormat.Month;
            }
            else if (hourWidth < 1.8 && IsFittingToTimelinePageEnabledUpdatingScalesToMaxType <= ScaleType.Months)
            {
                majorScaleType_ = ScaleType.Months;
                majorFormat_ = TimeScaleTextFormat.YearMonth;
                minorScaleType_ = ScaleType.Weeks;
                minorFormat_ = TimeScaleTextFormat.DayLeadingZero;
            }
            else if (hourWidth >= 18 && IsFittingToTimelinePageEnabledUpdatingScalesToMinType >= ScaleType.Hours)
            {
                majorScaleType_ = ScaleType.Days;
                majorFormat_ = TimeScaleTextFormat.ShortDate;
                minorScaleType_ = ScaleType.Hours;
                minorFormat_ = TimeScaleTextFormat.HourLeadingZero;
            }
            else if (hourWidth >= 3 && hourWidth < 9)
            {
                majorScaleType_ = ScaleType.Weeks;
                majorFormat_ = TimeScaleTextFormat.ShortDate;
                minorScaleType_ = ScaleType.Days;
                minorFormat_ = TimeScaleTextFormat.DayOfWeekAbbreviation;
            }
            else if (hourWidth >= 9)
            {
                majorScaleType_ = ScaleType.Weeks;
                majorFormat_ = TimeScaleTextFormat.ShortDate;
                minorScaleType_ = ScaleType.Days;
                minorFormat_ = TimeScaleTextFormat.DayOfWeek;
            }
            // Each scale property is assigned only when it differs, so unchanged scales raise no
            // property change.
            if (majorScale_.ScaleType != majorScaleType_)
                majorScale_.ScaleType = majorScaleType_;
            if (majorScale_.HeaderContentFormat != majorFormat_)
                majorScale_.HeaderContentFormat = majorFormat_;
            if (minorScale_ != null)
            {
                if (minorScale_.ScaleType != minorScaleType_)
                    minorScale_.ScaleType = minorScaleType_;
                if (minorScale_.HeaderContentFormat != minorFormat_)
                    minorScale_.HeaderContentFormat = minorFormat_;
            }
        }

        #endregion

        #region Computed item tops

        internal void UpdateComputedItemTops(int startingAtIndex = 0)
        {
            if (!isTemplateApplied || managedItems == null)
                return;
            // A value of 0 or less updates every item. A positive value updates only the items
            // whose actual display row is at or after it.
            IEnumerable<GanttChartItem> items_ = startingAtIndex <= 0 ? managedItems : managedItems.Where(i => i.ActualDisplayRowIndex >= startingAtIndex);
            foreach (var item in items_)
                item.UpdateComputedItemTop();
        }

        #endregion

        #region TimelinePageStart, TimelinePageFinish properties

        /// <summary>
        /// Gets or sets the left bound of the displayed timeline page.
        /// </summary>
        public DateTime TimelinePageStart
        {
            get { return (DateTime)GetValue(TimelinePageStartProperty); }
            set { SetValue(TimelinePageStartProperty, value); }
        }
        private static void OnTimelinePageStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            // This is suppressed while SetTimelinePage assigns both bounds, so a single combined
            // refresh runs instead of one per bound.
            if (view_ == null || view_.isDuringSetTimelinePage)
                return;
            view_.EndSetTimelinePage();
        }

		/// <summary>
		/// Gets or sets the right bound of the displayed timeline page.
		/// </summary>
		public DateTime TimelinePageFinish
		{
			get { return (DateTime)GetValue(TimelinePageFinishProperty); }
			set { SetValue(TimelinePageFinishProperty, value); }
		}
        private static void OnTimelinePageFinishChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null || view_.isDuringSetTimelinePage)
                return;
            view_.EndSetTimelinePage();
        }

        /// <summary>
        /// Sets the left and right bounds of the displayed timeline page at once.
        /// </summary>
        public void SetTimelinePage(DateTime start, DateTime finish)
        {
            var startOffset_ = start - TimelinePageStart;
            var finishOffset_ = finish - TimelinePageFinish;
            BeginSetTimelinePage();
            TimelinePageStart = start;
            TimelinePageFinish = finish;
            // Scales are regenerated unless both bounds moved by the same whole number of weeks
            // and no non-working intervals or provider are set. Example: shifting both bounds by
            // 14 days passes false, while shifting by 3 days, or moving only one bound, passes
            // true. The offsets are taken before the assignments above change the current bounds.
            EndSetTimelinePage(startOffset_ != finishOffset_ || Math.IEEERemainder(startOffset_.TotalDays, 7) != 0 || NonworkingIntervals != null && NonworkingIntervals.Count > 0 || NonworkingDayIntervalProvider != null);
        }
        internal void BeginSetTimelinePage()
        {
            isDuringSetTimelinePage = true;
        }
        internal void EndSetTimelinePage()
        {
            EndSetTimelinePage(true);
        }
        /// <summary>
        /// The order matters. Caches are cleared before the page is coerced to a positive range,
        /// and fitting sets HourWidth before the width is computed from GetPosition. Scales and
        /// bars follow, and the event is raised last, with the flag cleared only after all of that.
        /// </summary>
        internal void EndSetTimelinePage(bool autoGenerateScales)
        {
            ClearScheduleCacheValues();
            CoerceTimelinePage();
            if (IsFittingToTimelinePageEnabled)
                UpdateFittingToTimelinePage();
            UpdateComputedWidth();
            UpdateScales(autoGenerateScales);
            UpdateBars();
            UpdateComputedUpdateTimelinePageButtonsVisibility();
            UpdateDisplayedTimeFromScroll();
            OnTimelinePageChanged();
            isDuringSetTimelinePage = false;
        }

        /// <summary>
        /// Moves the displayed timeline page forward.
        /// </summary>
        public void IncreaseTimelinePage()
        {
            var start_ = TimelinePageStart;
            var finish_ = TimelinePageFinish;
            // Both bounds move by the same amount, so the page length stays the same. When the
            // amount is a whole number of weeks and there is no non-working data, the scales are
            // kept rather than regenerated.
            start_ += UpdateTimelinePageAmount;
            finish_ += UpdateTimelinePageAmount;
            SetTimelinePage(start_, finish_);
        }
        /// <summary>
        /// Moves the displayed timeline page backward.
        /// </summary>
        public void DecreaseTimelinePage()
        {
            var start_ = TimelinePageStart;
            var finish_ = TimelinePageFinish;
            start_ -= UpdateTimelinePageAmount;
            finish_ -= UpdateTimelinePageAmount;
            SetTimelinePage(start_, finish_);
        }

        private void CoerceTimelinePage()
        {
            // A finish at or before the start is moved to one tick after the start.
            // SetCurrentValue leaves any binding on the property in place.
            if (TimelinePageFinish <= TimelinePageStart)
                SetCurrentValue(TimelinePageFinishProperty, TimelinePageStart.AddTicks(1));
        }

        #endregion

        #region TimelinePageChanged event

        /// <summary>
        /// This event is raised when the timeline's start and/or finish date and time are changed (in other words, the timeline page changes).
        /// </summary>
        public event EventHandler TimelinePageChanged;
        /// <summary>
        /// Raises the TimelinePageChanged event.
        /// </summary>
        protected virtual void OnTimelinePageChanged()
        {
            if (TimelinePageChanged != null)
                TimelinePageChanged(this, EventArgs.Empty);
        }

        #endregion

        #region VisibleTime properties

        #region VisibleWeekStart property

        /// <summary>
        /// Gets or sets the first visible day of the hourly displayed time schedule, usually set on <see cref="DayOfWeek.Monday"/>.
        /// </summary>
        /// <remarks>
        /// The <see cref="VisibleWeekStart"/> should be less or equal to <see cref="VisibleWeekFinish"/> and partially overlap <see cref="WorkingWeekStart"/> or <see cref="WorkingWeekFinish"/> (include any working day).
        /// </remarks>
        public DayOfWeek VisibleWeekStart
        {
            get { return (DayOfWeek)GetValue(VisibleWeekStartProperty); }
            set { SetValue(VisibleWeekStartProperty, value); }
        }
        private static void OnVisibleWeekStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.ClearScheduleCacheValues();
            view_.CoerceVisibleWeek();
            view_.UpdateComputedWidth();
            view_.UpdateScales();
            view_.UpdateBars();
            view_.UpdateDisplayedTimeFromScroll();
        }

        #endregion

        #region VisibleWeekFinish property

        /// <summary>
        /// Gets or sets the last visible day of the hourly displayed time schedule, usually set on <see cref="DayOfWeek.Friday"/>.
        /// </summary>
        /// <remarks>
        /// The <see cref="VisibleWeekStart"/> should be less or equal to <see cref="VisibleWeekFinish"/> and partially overlap <see cref="WorkingWeekStart"/> or <see cref="WorkingWeekFinish"/> (include any working day).
        /// </remarks>
        public DayOfWeek VisibleWeekFinish
        {
            get { return (DayOfWeek)GetValue(VisibleWeekFinishProperty); }
            set { SetValue(VisibleWeekFinishProperty, value); }
        }
        private static void OnVisibleWeekFinishChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.ClearScheduleCacheValues();
            view_.CoerceVisibleWeek();
            view_.UpdateComputedWidth();
            view_.UpdateScales();
            view_.UpdateBars();
            view_.UpdateDisplayedTimeFromScroll();
        }
        private void CoerceVisibleWeek()
        {
            if ((int)VisibleWeekStart < (int)DayOfWeek.Sunday)
                VisibleWeekStart = DayOfWeek.Sunday;
            if ((int)VisibleWeekStart > (int)DayOfWeek.Saturday)
                VisibleWeekStart = DayOfWeek.Saturday;
            if ((int)VisibleWeekFinish < (int)DayOfWeek.Sunday)
                VisibleWeekFinish = DayOfWeek.Sunday;
            if ((int)VisibleWeekFinish > (int)DayOfWeek.Saturday)
                VisibleWeekFinish = DayOfWeek.Saturday;
            // After both values are clamped to Sunday..Saturday, a finish before the start is
            // raised to equal it, so a single-day visible week is allowed.
            if ((int)VisibleWeekFinish <= (int)VisibleWeekStart)
                VisibleWeekFinish = VisibleWeekStart;
        }

        #endregion

        #region VisibleDayStart property

        /// <summary>
        /// Gets or sets the first visible hour of the hourly displayed time schedule, usually set on 8.00.
        /// </summary>
        [TypeConverter(typeof(TimeOfDayTypeConverter))]
        public TimeOfDay VisibleDayStart
        {
            get { return (TimeOfDay)GetValue(VisibleDayStartProperty); }
            set { SetValue(VisibleDayStartProperty, value); }
        }
        private static void OnVisibleDayStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.ClearScheduleCacheValues();
            view_.CoerceVisibleDay();
            view_.UpdateComputedWidth();
            view_.UpdateScales();
            view_.UpdateBars();
            view_.UpdateDisplayedTimeFromScroll();
        }

        #endregion

        #region VisibleDayFinish property

        /// <summary>
        /// Gets or sets the last visible hour of the hourly displayed time schedule, usually set on 17.00.
        /// </summary>
        [TypeConverter(typeof(TimeOfDayTypeConverter))]
        public TimeOfDay VisibleDayFinish
        {
            get { return (TimeOfDay)GetValue(VisibleDayFinishProperty); }
            set { SetValue(VisibleDayFinishProperty, value); }
        }
        private static void OnVisibleDayFinishChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.ClearScheduleCacheValues();
            view_.CoerceVisibleDay();
            view_.UpdateComputedWidth();
            view_.UpdateScales();
            view_.UpdateBars();
            view_.UpdateDisplayedTimeFromScroll();
        }
        private void CoerceVisibleDay()
        {
            if (VisibleDayFinish <= VisibleDayStart)
                VisibleDayFinish = VisibleDayStart.Add(TimeSpan.FromTicks(1));
        }

        #endregion

        /// <summary>
        /// Keeps the visible range overlapping the working range. A visible week that ends before
        /// work starts, or starts after work ends, is reset to the working bound. Example: visible
        /// Saturday–Saturday with working Monday–Friday moves the visible start to Monday. Day
        /// hours are handled the same way.
        /// </summary>
        private void CoerceVisibleTime()
        {
            if ((int)VisibleWeekFinish < (int)WorkingWeekStart)
                VisibleWeekFinish = WorkingWeekFinish;
            if ((int)VisibleWeekStart > (int)WorkingWeekFinish)
                VisibleWeekStart = WorkingWeekStart;
            if (VisibleDayFinish < WorkingDayStart)
                VisibleDayFinish = WorkingDayFinish;
            if (VisibleDayStart > WorkingDayFinish)
                VisibleDayStart = WorkingDayStart;
        }

        #endregion

        #region Working Time properties

        #region WorkingWeekStart property

        /// <summary>
        /// Gets or sets the first working day of the week.
        /// </summary>
        /// <remarks>
        /// The <see cref="WorkingWeekStart"/> should be less or equal to <see cref="WorkingWeekFinish"/> (include any working day).
        /// </remarks>
        public DayOfWeek WorkingWeekStart
        {
            get { return (DayOfWeek)GetValue(WorkingWeekStartProperty); }
            set { SetValue(WorkingWeekStartProperty, value); }
        }
        private static void OnWorkingWeekStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            // The schedule cache is cleared before coercion, so item timing is recomputed against
            // the new working time.
            view_.ClearScheduleCacheValues();
            view_.CoerceWorkingWeek();
            view_.UpdateScales();
            view_.UpdateTimingExtras();
        }

        #endregion

        #region WorkingWeekFinish property

        /// <summary>
        /// Gets or sets the last working day of the week.
        /// </summary>
        /// <remarks>
        /// The <see cref="WorkingWeekStart"/> should be less or equal to <see cref="WorkingWeekFinish"/> (include any working day).
        /// </remarks>
        public DayOfWeek WorkingWeekFinish
        {
            get { return (DayOfWeek)GetValue(WorkingWeekFinishProperty); }
            set { SetValue(WorkingWeekFinishProperty, value); }
        }
        private static void OnWorkingWeekFinishChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.ClearScheduleCacheValues();
            view_.CoerceWorkingWeek();
            view_.UpdateScales();
            view_.UpdateTimingExtras();
        }
        private void CoerceWorkingWeek()
        {
            // An equal start and finish gives a one-day working week. Item timing and dependency
            // constraints are coerced again because working time changed.
            if ((int)WorkingWeekFinish <= (int)WorkingWeekStart)
                WorkingWeekFinish = WorkingWeekStart;
            CoerceVisibleTime();
            if (managedItems != null)
            {
                foreach (var item in managedItems)
                    item.CoerceTiming();
                if (AreTaskDependencyConstraintsEnabled)
                    EnsureDependencyConstraints();
            }
        }

        #endregion

        #region WorkingDayStart property

        /// <summary>
        /// Gets or sets the first working hour of the day.
        /// </summary>
        [TypeConverter(typeof(TimeOfDayTypeConverter))]
        public TimeOfDay WorkingDayStart
        {
            get { return (TimeOfDay)GetValue(WorkingDayStartProperty); }
            set { SetValue(WorkingDayStartProperty, value); }
        }
        private static void OnWorkingDayStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.ClearScheduleCacheValues();
            view_.CoerceWorkingDay();
            view_.UpdateScales();
            view_.UpdateTimingExtras();
        }

        #endregion

        #region WorkingDayFinish property

        /// <summary>
        /// Gets or sets the last working hour of the day.
        /// </summary>
        [TypeConverter(typeof(TimeOfDayTypeConverter))]
        public TimeOfDay WorkingDayFinish
        {
            get { return (TimeOfDay)GetValue(WorkingDayFinishProperty); }
            set { SetValue(WorkingDayFinishProperty, value); }
        }
        private static void OnWorkingDayFinishChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.ClearScheduleCacheValues();
            view_.CoerceWorkingDay();
            view_.UpdateScales();
            view_.UpdateTimingExtras();
        }
        private void CoerceWorkingDay()
        {
            // A working day is never empty. A finish at or before the start becomes the start plus
            // one tick, and then items are coerced again.
            if (WorkingDayFinish <= WorkingDayStart)
                WorkingDayFinish = WorkingDayStart.Add(TimeSpan.FromTicks(1));
            CoerceVisibleTime();
            if (managedItems != null)
            {
                foreach (var item in managedItems)
                    item.CoerceTiming();
                if (AreTaskDependencyConstraintsEnabled)
                    EnsureDependencyConstraints();
            }
        }

        #endregion

        #region NonworkingIntervals

        /// <summary>
        /// Gets the collection of non-working time intervals to be displayed in the timeline.
        /// If NonworkingIntervals isn't set, Schedule data isn't considered and vice-versa.
        /// </summary>
        public ObservableCollection<TimeInterval> NonworkingIntervals
        {
            get { return (ObservableCollection<TimeInterval>)GetValue(NonworkingIntervalsProperty); }
            set { SetValue(NonworkingIntervalsProperty, value); }
        }

        private static void OnNonworkingIntervalsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.OnNonworkingIntervalsChanged();
        }
        private void OnNonworkingIntervalsChanged()
        {
            // The handler is detached from the old collection before the new one is attached, so
            // only the current collection triggers updates. A null collection is allowed and
            // simply stops tracking.
            if (managedNonworkingIntervals != null)
                managedNonworkingIntervals.CollectionChanged -= NonworkingIntervals_CollectionChanged;
            managedNonworkingIntervals = NonworkingIntervals;
            if (managedNonworkingIntervals != null)
                managedNonworkingIntervals.CollectionChanged += NonworkingIntervals_CollectionChanged;
            UpdateNonworkingIntervals();
        }
        private void NonworkingIntervals_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateNonworkingIntervals();
        }

        #endregion

        #region NonworkingDayIntervalProvider

        /// <summary>
        /// Gets the object providing information about the non-working time intervals to be displayed in the timeline, for each individual date.<br/>
        /// If NonworkingDayIntervalProvider isn't set, Schedule data isn't considered and vice-versa.
        /// </summary>
        public NonworkingDayIntervalProvider NonworkingDayIntervalProvider
        {
            get { return (NonworkingDayIntervalProvider)GetValue(NonworkingDayIntervalProviderProperty); }
            set { SetValue(NonworkingDayIntervalProviderProperty, value); }
        }

        private static void OnNonworkingDayIntervalProviderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view_ = d as GanttChartView;
            if (view_ == null)
                return;
            view_.OnNonworkingDayIntervalProviderChanged();
        }
        private void OnNonworkingDayIntervalProviderChanged()
        {
            UpdateNonworkingIntervals();
        }

        #endregion

        internal void UpdateNonworkingIntervals()
        {
            // Any change to non-working data clears the cache and coerces all items before the
            // scales and timing extras are redrawn.
            ClearScheduleCacheValues();
            if (managedItems != null)
            {
                foreach (var item in managedItems)
                    item.CoerceTiming();
                if (AreTaskDependencyConstraintsEnabled)
                    EnsureDependencyConstraints();
            }
            UpdateScales();
            UpdateTimingExtras();
        }

        #region Schedule

        /// <summary>
        /// Gets or sets schedule data that can be used to specify working and non-working time.
        /// </summary>
        public Schedule Schedule
        {
            get
            {
                // Each get builds a new Schedule from the current properties, so changing the
                // result does not affect the control.
                return new Schedule(WorkingWeekStart, WorkingWeekFinish,
                    WorkingDayStart, WorkingDayFinish, NonworkingIntervals, NonworkingDayIntervalProvider);
            }
            set
            {
                // The value must not be null. Each assignment runs its own property callback and
                // coercion, so the start is applied before the finish and may be adjusted before
                // the finish is set.
                WorkingWeekStart = value.WorkingWeekStart;
                WorkingWeekFinish = value.WorkingWeekFinish;
                WorkingDayStart = value.WorkingDayStart;
                WorkingDayFinish = value.WorkingDayFinish;
                NonworkingIntervals = value.NonworkingIntervals;
                NonworkingDayIntervalProvider = value.NonworkingDayIntervalProvider;
            }
        }

        /// <summary>
        /// Gets the schedule data that can be used to specify visible range, but not working times.
        /// </summary>
        public Schedule GetVisibilitySchedule()
        {
            // Only the visible week and day bounds are used, with no non-working data, so every
            // visible hour counts as effort.
            return new Schedule(VisibleWeekStart, VisibleWeekFinish, VisibleDayStart, VisibleDayFinish, null, null);
        }

        #endregion

        #endregion

        #region Dynamically affecting properties

        #region HourWidth

        /// <summary>
        /// Gets or sets the width of individual hours used on the timing scales.
        /// </summary>
		public double HourWidth
		{
			get { return (double)GetValue(HourWidthProperty); }
			set { SetValue(HourWidthProperty, value); }
		}
		private static void OnHourWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var view_ = d as GanttChartView;
			if (view_ == null)
				return;
			// The factor is new width over old width. Position caches, computed width and scales
			// are multiplied by it instead of being rebuilt. Example: going from 2.5 to 5 gives
			// factor 2, so a width of 1000 becomes 2000.
			var factor_ = (double)e.NewValue / (double)e.OldValue;
			view_.OnHourWidthChanged(factor_);
		}
		private void OnHourWidthChanged(double factor)
		{
		    UpdatePositionCacheValues(factor);
            UpdateComputedWidth(factor);
			UpdateScales(factor);
			UpdateBars();
            UpdateDisplayedTimeFromScroll();
            // Raised only after the caches, width, scales, bars and displayed time reflect the new
            // HourWidth.
            if (HourWidthChanged != null)
                HourWidthChanged(this, EventArgs.Empty);
		}
        internal event EventHandler HourWidthChanged;

        #endregion

        #region IsFittingToTimelinePageEnabled

        /// <summary>
        /// Gets or sets a value indicating whether the control fits to the timeline page, by considering a custom hour width for the displayed time units.
        /// </summary>
		public bool IsFittingToTimelinePageEnabled
		{
			get { return (bool)GetValue(IsFittingToTimelinePageEnabledProperty); }
			set { SetValue(IsFittingToTimelinePageEnabledProperty, value); }
		}
		private static void OnIsFittingToTimelinePageEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var view_ = d as GanttChartView;
			if (view_ == null)
				return;
			if (view_.IsFittingToTimelinePageEnabled)
			{
				// When fitting is turned on, the zoom factor is raised to at least 1 before
				// fitting.
				if (view_.mouseZoomFactor < 1)
					view_.mouseZoomFactor = 1;
				view_.UpdateFittingToTimelinePage();
			}
			else
			{
				// When fitting is turned off, HourWidth returns to its metadata default and the
				// zoom resets to 1. The scales are chosen as they would be for the default width.
				var defaultHourWidth_ = (double)HourWidthProperty.GetMetadata(typeof(GanttChartView)).DefaultValue;
				view_.HourWidth = defaultHourWidth_;
				view_.mouseZoomFactor = 1;
				if (view_.IsFittingToTimelinePageEnabledUpdatingScales)
					view_.UpdateTimelinePageScales(defaultHourWidth_);
			}
		}

		#endregion

		#region IsFittingToTimelinePageEnabledUpdatingScales

        /// <summary>
		/// Gets or sets a value indicating whether you want the days and weeks scales to be automatically updated when the control is fitting to the timeline page (see also IsFittingToTimelinePageEnabled).
		/// </summary>
		public bool IsFittingToTimelinePageEnabledUpdatingScales
		{
			get { return (bool)GetValue(IsFittingToTimelinePageEnabledUpdatingScalesProperty); }
			set { SetValue(IsFittingToTimelinePageEnabledUpdatingScalesProperty, value); }
		}

		/// <summary>
		/// Gets or sets the minimum scale type to be used by the timeline page in case IsFittingToTimelinePageEnabledUpdatingScales is set.
		/// </summary>
        public ScaleType IsFittingToTimelinePageEnabledUpdatingScalesToMinType
		{
			get { return (ScaleType)GetValue(IsFittingToTimelinePageEnabledUpdatingScalesToMinTypeProperty); }
			set { SetValue(IsFittingToTimelinePageEnabledUpdatingScalesToMinTypeProperty, value); }
		}

		/// <summary>
		/// Gets or sets the maximum scale type to be used by the timeline page in case IsFittingToTimelinePageEnabledUpdatingScales is set.
		/// </summary>
        public ScaleType IsFittingToTimelinePageEnabledUpdatingScalesToMaxType
		{
			get { return (ScaleType)GetValue(IsFittingToTimelinePageEnabledUpdatingScalesToMaxTypeProperty); }
			set { SetValue(IsFittingToTimelinePageEnabledUpdatingScalesToMaxTypeProperty, value); }
		}

		#endregion

		#region IsMouseWheelZoomEnabled

        /// <summary>
        /// Gets or sets a value indicating whether the zoom in/out operations using the mouse wheel are enabled.
        /// </summary>
        public bool IsMouseWheelZoomEnabled
		{
			get { return (bool)GetValue(IsMouseWheelZoomEnabledProperty); }
			set { SetValue(IsMouseWheelZoomEnabledProperty, value); }
		}

		#endregion

        #region IsMouseWheelZoomEnabledSpeed

        /// <summary>
        /// Gets or sets the speed factor by which the display of the timeline is being zoomed in/zoomed out upon mouse wheel usage.
        /// </summary>
        public double IsMouseWheelZoomEnabledSpeed
        {
            get { return (double)GetValue(IsMouseWheelZoomEnabledSpeedProperty); }
            set { SetValue(IsMouseWheelZoomEnabledSpeedProperty, value); }
        }

        #endregion

        #region IsMouseWheelZoomEnabledMinHourWidth

        /// <summary>
        /// Gets or sets the minimum display aspect of the timeline upon mouse wheel usage, expressed as the minimum width of an individual hour unit.
        /// </summary>
        public double IsMouseWheelZoomEnabledMinHourWidth
        {
            get { return (double)GetValue(IsMouseWheelZoomEnabledMinHourWidthProperty); }
            set { SetValue(IsMouseWheelZoomEnabledMinHourWidthProperty, value); }
        }

        #endregion

        #endregion
    }
}
