namespace DalvoZa.Windows.Controls
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Data;

    /// <summary>
    /// Represents a Gantt chart view control.
    /// To bind GanttChartView to chart data, use <see cref="GanttChartView.ItemsSource"/> collection, including support for hierarchical data.
    /// </summary>
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        #region Properties

        #region IsMouseWheelZoomEnabledMaxHourWidth
        /// <summary>
        /// Gets or sets the maximum HourWidth value to set when mouse wheel zoom is performed, in pixels (actual width of a hour interval displayed on the timeline).
        /// It's a dependency property.
        /// </summary>
        public double IsMouseWheelZoomEnabledMaxHourWidth
        {
            get { return (double)GetValue(IsMouseWheelZoomEnabledMaxHourWidthProperty); }
            set { SetValue(IsMouseWheelZoomEnabledMaxHourWidthProperty, value); }
        }

        #endregion

        #region IsMouseWheelZoomEnabledPreservingMousePositionTime
        /// <summary>
        /// Gets or sets a Boolean value indicating whether the timeline intervals viewed when using mouse wheel zoom in GanttChartView is preserving the mouse position time.
        /// It's a dependency property.
        /// </summary>
        public bool IsMouseWheelZoomEnabledPreservingMousePositionTime
        {
            get { return (bool)GetValue(IsMouseWheelZoomEnabledPreservingMousePositionTimeProperty); }
            set { SetValue(IsMouseWheelZoomEnabledPreservingMousePositionTimeProperty, value); }
        }
        #endregion

        #region IsMouseWheelZoomEnabledUpdatingScales
        /// <summary>
        /// Gets or sets a Boolean value indicating whether scales are updated when mouse wheel zoom is performed.
        /// It's a dependency property.
        /// </summary>
        public bool IsMouseWheelZoomEnabledUpdatingScales
        {
            get { return (bool)GetValue(IsMouseWheelZoomEnabledUpdatingScalesProperty); }
            set { SetValue(IsMouseWheelZoomEnabledUpdatingScalesProperty, value); }
        }

        #endregion

        #region IsMouseWheelZoomEnabledUpdatingScalesToMinType
        /// <summary>
        /// Gets or sets the minimum ScaleType value to set when mouse wheel zoom is performed.
        /// It's a dependency property.
        /// </summary>
        public ScaleType IsMouseWheelZoomEnabledUpdatingScalesToMinType
        {
            get { return (ScaleType)GetValue(IsMouseWheelZoomEnabledUpdatingScalesToMinTypeProperty); }
            set { SetValue(IsMouseWheelZoomEnabledUpdatingScalesToMinTypeProperty, value); }
        }
        #endregion

        #region IsMouseWheelZoomEnabledUpdatingScalesToMaxType
        /// <summary>
        /// Gets or sets the maximum ScaleType value to set when mouse wheel zoom is performed.
        /// It's a dependency property.
        /// </summary>
        public ScaleType IsMouseWheelZoomEnabledUpdatingScalesToMaxType
        {
            get { return (ScaleType)GetValue(IsMouseWheelZoomEnabledUpdatingScalesToMaxTypeProperty); }
            set { SetValue(IsMouseWheelZoomEnabledUpdatingScalesToMaxTypeProperty, value); }
        }
        #endregion

        #region IsMouseWheelZoomEnabledUpdatingTimelinePage
        /// <summary>
        /// Gets or sets a Boolean value indicating whether the current timeline page (timeline interval) is proportionally updated when mouse wheel zoom is performed.
        /// It's a dependency property.
        /// </summary>
        public bool IsMouseWheelZoomEnabledUpdatingTimelinePage
        {
            get { return (bool)GetValue(IsMouseWheelZoomEnabledUpdatingTimelinePageProperty); }
            set { SetValue(IsMouseWheelZoomEnabledUpdatingTimelinePageProperty, value); }
        }
        #endregion

        #region DisplayedTime
        /// <summary>
        /// Gets or sets the displayed time (the time that displayed at the left hand timeline).
        /// Note that a day has still hours instead of a 0 time (due to the summer time issue).
        /// It's a dependency property.
        /// </summary>
        public DateTime DisplayedTime
        {
            get { return (DateTime)GetValue(DisplayedTimeProperty); }
            set { SetValue(DisplayedTimeProperty, value); }
        }

        private static void OnDisplayedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ganttChartView = d as GanttChartView;
            if (ganttChartView == null)
                return;

            ganttChartView.OnDisplayedTimeChanged();
            ganttChartView.UpdateScrollFromDisplayedTime();
        }

        /// <summary>
        /// Invoked when the value of the DisplayedTime property has changed.
        /// </summary>
        protected virtual void OnDisplayedTimeChanged()
        {
            if (DisplayedTimeChanged != null)
                DisplayedTimeChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when the value of the DisplayedTime property is changed by its getter and setter.
        /// </summary>
        public event EventHandler DisplayedTimeChanged;

        internal void UpdateScrollFromDisplayedTime()
        {
            // This guard breaks the loop between scrolling, which sets DisplayedTime, and
            // DisplayedTime, which would scroll again.
            if (isDuringUpdateDisplayedTimeFromScroll)
                return;
            // Deferral lets the template and layout settle so that the scroll viewer and positions
            // are valid.
            Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (scrollViewer == null)
                    return;

                // The offset is capped at MaxSizeExtent, so far-future times scroll to the end of
                // the extent.
                var horizontalOffset = Math.Min(MaxSizeExtent, GetPosition(DisplayedTime));
                scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            }));
        }
        #endregion

        #region Scales
        /// <summary>
        /// Gets the attached scales property used by the GanttChartView.
        /// </summary>
        public static ObservableCollection<Scale> GetScales(DependencyObject d)
        {
            return (ObservableCollection<Scale>)d.GetValue(ScalesProperty);
        }
        /// <summary>
        /// Sets the attached scales property used by the GanttChartView.
        /// </summary>
        public static void SetScales(DependencyObject d, ObservableCollection<Scale> value)
        {
            d.SetValue(ScalesProperty, value);
        }
        /// <summary>
        /// Gets or sets the custom defined scales to use for timeline.
        /// </summary>
        public ObservableCollection<Scale> Scales
        {
            get { return (ObservableCollection<Scale>)GetValue(ScalesProperty); }
            set { SetValue(ScalesProperty, value); }
        }

        private static void OnScalesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ganttChartView = d as GanttChartView;
            if (ganttChartView == null)
                return;

            ganttChartView.OnScalesChanged();
        }

        private void OnScalesChanged()
        {
            // The handler on the previous collection is detached so that an old collection no
            // longer drives this view.
            if (managedScales != null)
                managedScales.CollectionChanged -= new NotifyCollectionChangedEventHandler(Scales_CollectionChanged);
            managedScales = Scales;
            if (managedScales != null)
            {
                SetManagedScales(managedScales);
                managedScales.CollectionChanged += new NotifyCollectionChangedEventHandler(Scales_CollectionChanged);
            }
            UpdateScales();
        }

        private void Scales_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    SetManagedScales(e.NewItems);
                    break;
                // Removing a scale needs no reassignment of its owner. The intervals are still
                // refreshed below without auto-generating scales.
                case NotifyCollectionChangedAction.Remove:
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                case NotifyCollectionChangedAction.Reset:
                default:
                    SetManagedScales(managedScales);
                    break;
            }
            UpdateScales(false);
        }

        private void SetManagedScales(IList scales)
        {
            foreach (Scale scale in scales)
                scale.GanttChartView = this;
        }

        internal void UpdateScales()
        {
            UpdateScales(true);
        }

        internal void UpdateScales(bool autoGenerate)
        {
            if (!isTemplateApplied || Scales == null)
                return;

            if (autoGenerate)
            {
                foreach (var scale in autoGeneratedScales)
                    Scales.Remove(scale);
                autoGeneratedScales.Clear();

                if (IsNonworkingTimeHighlighted)
                    if (!Scales.Any(s => s.ScaleType == ScaleType.NonworkingTime))
                    {
                        var scale = new Scale { ScaleType = ScaleType.NonworkingTime };
                        BindingOperations.SetBinding(scale, Scale.BackgroundProperty, new Binding("NonworkingTimeBackground") { Source = this });
                        autoGeneratedScales.Add(scale);
                        // The flag makes the collection-change handler's nested UpdateScales
                        // return before refreshing intervals.
                        isDuringInternalScaleUpdate = true;
                        Scales.Insert(0, scale);
                        isDuringInternalScaleUpdate = false;
                    }

                if (IsCurrentTimeLineVisible)
                    if (!Scales.Any(s => s.ScaleType == ScaleType.CurrentTime || s.ScaleType == ScaleType.FutureTime))
                    {
                        var scale = new Scale { ScaleType = ScaleType.CurrentTime, BorderThickness = new Thickness(0, 0, 1, 0) };
                        BindingOperations.SetBinding(scale, Scale.BorderBrushProperty, new Binding("CurrentTimeLineStroke") { Source = this });
                        autoGeneratedScales.Add(scale);
                        isDuringInternalScaleUpdate = true;
                        Scales.Add(scale);
                        isDuringInternalScaleUpdate = false;
                    }
            }

            // When called from within an internal insert, the interval refresh is left to the
            // outer call.
            if (isDuringInternalScaleUpdate)
                return;

            foreach (var scale in Scales)
            {
                scale.GanttChartView = this;
                scale.UpdateHeaderHeight();
                scale.UpdateIntervals();
            }
        }

        internal void UpdateScales(double factor)
        {
            if (!isTemplateApplied || Scales == null)
                return;

            foreach (var scale in Scales)
                scale.UpdateIntervals(factor);
        }

        /// <summary>
        /// Gets the scale at the specified index position.
        /// Note that auto generated Scale instances (NonworkingTime and CurrentTime) are not retrieved for this purpose.
        /// </summary>
        /// <param name="index"></param>
        public Scale GetScale(int index)
        {
            // The index counts user scales only, and an out-of-range index throws from ElementAt.
            return Scales.Where(s => !autoGeneratedScales.Contains(s)).ElementAt(index);
        }
        #endregion

        #region UpdateScale

        /// <summary>
        /// Gets or sets the update scale interval.
        /// It's a dependency property.
        /// </summary>
        public TimeSpan UpdateScaleInterval
        {
            get { return (TimeSpan)GetValue(UpdateScaleIntervalProperty); }
            set { SetValue(UpdateScaleIntervalProperty, value); }
        }

        /// <summary>
        /// Gets or sets the update scale origin.
        /// It's a dependency property.
        /// </summary>
        public DateTime UpdateScaleOrigin
        {
            get { return (DateTime)GetValue(UpdateScaleOriginProperty); }
            set { SetValue(UpdateScaleOriginProperty, value); }
        }
        #endregion

        #region PrintingTemplate
        /// <summary>
        /// Gets or sets the template that is used when printing (e.g. Huge scales may be set if printing).
        /// It's a dependency property.
        /// </summary>
        public DataTemplate PrintingTemplate
        {
            get { return (DataTemplate)GetValue(PrintingTemplateProperty); }
            set { SetValue(PrintingTemplateProperty, value); }
        }
        #endregion

        #region ItemActivated
        /// <summary>
        /// Occurs when an item is activated (usually by double click the item).
        /// </summary>
        public event ItemActivatedEventHandler ItemActivated;

        /// <summary>
        /// Raises the item activated event.
        /// </summary>
        /// <param name="item">The activated item.</param>
        protected virtual void OnItemActivated(GanttChartItem item)
        {
            if (ItemActivated != null)
                ItemActivated(this, new ItemActivatedEventArgs(item));
        }

        private void GanttChartView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            // Only left clicks whose source element has a GanttChartItem as DataContext activate
            // an item.
            var element = e.OriginalSource as FrameworkElement;
            if (element != null)
            {
                var chartItem = element.DataContext as GanttChartItem;
                if (chartItem != null)
                    OnItemActivated(chartItem);
            }
        }
        #endregion

        #region IsVirtualizing
        /// <summary>
        /// Gets or sets a Boolean indicating whether the GanttChartView is virtualizing, in which case only visible tasks are shown.
        /// It's a dependency property.
        /// </summary>
        public bool IsVirtualizing
        {
            get { return (bool)GetValue(IsVirtualizingProperty); }
            set { SetValue(IsVirtualizingProperty, value); }
        }

        private static void OnIsVirtualizingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ganttChartView = d as GanttChartView;
            if (ganttChartView == null)
                return;

            // Turning virtualization off realizes every item. Turning it on does nothing until the
            // next scroll or resize.
            if (!ganttChartView.IsVirtualizing)
                ganttChartView.UpdateVirtualizationVisibility();
        }

        internal void UpdateVirtualizationVisibility()
        {
            if (!isTemplateApplied || scrollViewer == null || managedItems == null)
                return;
            if (IsVirtualizing)
            {
                // The window is extended upward by one ItemHeight so that a row partly scrolled
                // above the top is still realized.
                var top = scrollViewer.VerticalOffset - ItemHeight;
                var bottom = scrollViewer.VerticalOffset + scrollViewer.ViewportHeight;
                // Without display rows, items are in top order, so the loop can stop at the first
                // item below the viewport. With display rows their tops are unordered, so every
                // item must be checked.
                var usesDisplayRows = managedItems.Any(i => i.DisplayRowIndex != null);
                double itemTop;
                foreach (var item in managedItems)
                    if (item.IsVisible && !item.IsVirtuallyVisible)
                    {
                        itemTop = item.ComputedItemTop;
                        if (!(itemTop <= top))
                            if (itemTop <= bottom)
                                item.IsVirtuallyVisible = true;
                            else if (!usesDisplayRows)
                                break;
                    }
            }
            else
                foreach (var item in managedItems)
                    if (!item.IsVirtuallyVisible)
                        item.IsVirtuallyVisible = true;

            if (IsIndividualItemNonworkingTimeHighlighted)
                OnItemNonworkingHighlightsSourceChanged();
            if (AreTaskInterruptionsHighlighted)
                OnTaskInterruptionHighlightsSourceChanged();
        }
        #endregion

        #region PrepareContainerForItemOverride
        /// <summary>
        /// Prepares the specified element to display the specified item.
        /// </summary>
        /// <param name="element">Element used to display the specified item.</param>
        /// <param name="item">Specified item.</param>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            // Containers are positioned on a Canvas by the item's computed top and bar left, bound
            // directly to the item rather than to the container's DataContext.
            BindingOperations.SetBinding(element, Canvas.TopProperty, new Binding("ComputedItemTop") { Source = item });
            BindingOperations.SetBinding(element, Canvas.LeftProperty, new Binding("ComputedBarLeft") { Source = item });
        }

        /// <summary>
        /// Scrolls to the specified vertical offset position.
        /// </summary>
        /// <param name="offset">Specified vertical offset position.</param>
        public void ScrollToVerticalOffset(double offset)
        {
            if (scrollViewer == null)
                return;
            scrollViewer.ScrollToVerticalOffset(offset);
        }

        /// <summary>
        /// Gets the vertical offset.
        /// </summary>
        public double VerticalOffset
        {
            get
            {
                if (scrollViewer == null)
                    return double.NaN;
                return scrollViewer.VerticalOffset;
            }
        }

        /// <summary>
        /// Gets the viewport height.
        /// </summary>
        public double ViewportHeight
        {
            get
            {
                if (scrollViewer == null)
                    return double.NaN;
                return scrollViewer.ViewportHeight;
            }
        }

        /// <summary>
        /// Gets the scrollable height.
        /// </summary>
        public double ScrollableHeight
        {
            get
            {
                if (scrollViewer == null)
                    return double.NaN;
                return scrollViewer.ScrollableHeight;
            }
        }

        /// <summary>
        /// Gets the extension height (the maximum vertical offset).
        /// </summary>
        public double ExtentHeight
        {
            get
            {
                if (scrollViewer == null)
                    return double.NaN;
                return scrollViewer.ExtentHeight;
            }
        }
        #endregion

        #region HorizontalScrollBar ValueChanged Scroll
        private void HorizontalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (scrollViewer != null && headerScrollViewer != null)
                headerScrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset);
            // Button visibility is deferred until the new horizontal offset has been applied to
            // layout.
            Dispatcher.BeginInvoke(new ThreadStart(() => { UpdateComputedUpdateTimelinePageButtonsVisibility(); }));
            // The header is synchronized first, and then DisplayedTime follows the scroll. The
            // flag set inside prevents scrolling back.
            UpdateDisplayedTimeFromScroll();
        }

        internal void UpdateDisplayedTimeFromScroll()
        {
            if (scrollViewer == null)
                return;
            isDuringUpdateDisplayedTimeFromScroll = true;
            DisplayedTime = GetDateTime(scrollViewer.HorizontalOffset);
            isDuringUpdateDisplayedTimeFromScroll = false;
        }
        #endregion

        #region Update Timeline Page
        private void IncreaseTimelinePageButton_Click(object sender, RoutedEventArgs e)
        {
            // A registered internal provider replaces the default page change.
            if (IncreaseTimelinePageProvider != null)
                IncreaseTimelinePageProvider(this, EventArgs.Empty);
            else
                IncreaseTimelinePage();
        }

        private void DecreaseTimelinePageButton_Click(object sender, RoutedEventArgs e)
        {
            if (DecreaseTimelinePageProvider != null)
                DecreaseTimelinePageProvider(this, EventArgs.Empty);
            else
                DecreaseTimelinePage();
        }

        internal event EventHandler IncreaseTimelinePageProvider;
        internal event EventHandler DecreaseTimelinePageProvider;
        #endregion

        #region ScrollViewer ScrollChanged
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (isDuringInternalScrollUpdate)
                return;
            // A pending delayed height refresh runs immediately when the vertical position or
            // viewport changes, so the extent is current before the snapping below.
            if (e.VerticalChange != 0 || e.ViewportHeightChange != 0)
                if (refreshHeightTimer != null && refreshHeightTimer.IsEnabled)
                {
                    refreshHeightTimer.Stop();
                    RefreshHeightInternal();
                }

            // With logical (item) scrolling the ScrollViewer already moves in whole items, so the
            // height update and snapping are skipped.
            if (scrollViewer != null && ScrollViewer.GetCanContentScroll(scrollViewer))
                return;

            if (e.ViewportHeightChange != 0)
                UpdateComputedHeight();

            if (scrollViewer == null || e.VerticalChange == 0)
                return;
            
            // Adjust for item height if vertically scrolled.
            if (!double.IsNaN(ItemHeight))
            {
                // When individual item heights are not applied, the vertical offset snaps to a
                // whole row. IEEERemainder returns a value in [-ItemHeight/2, ItemHeight/2]; the
                // remainder is shifted by one row where needed so that the offset is rounded in the
                // direction of the scroll: up to the next row boundary when scrolling down, down to
                // the previous one when scrolling up. Example: with height 20, offset 45 gives a
                // remainder of 5 and a new offset of 60 when scrolling down, 40 when scrolling up.
                var diff = AreIndividualItemHeightsApplied ? 0 : Math.IEEERemainder(scrollViewer.VerticalOffset, ItemHeight);
                if (e.VerticalChange > 0 && diff > 0)
                    diff -= ItemHeight;
                else if (e.VerticalChange < 0 && diff < 0)
                    diff += ItemHeight;
                // This flag suppresses the ScrollChanged event raised by the corrective scroll,
                // which would otherwise re-enter this handler.
                isDuringInternalScrollUpdate = true;
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - diff);
                isDuringInternalScrollUpdate = false;
            }
        }
        #endregion

        #region ScrollContentPresenter SizeChanged
        private void ScrollContentPresenter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                UpdateVirtualizationVisibility();
                Dispatcher.BeginInvoke(new ThreadStart(() => UpdateComputedUpdateTimelinePageButtonsVisibility()));
                if (IsFittingToTimelinePageEnabled)
                    UpdateFittingToTimelinePage();
            }));
            // Adorners are refreshed immediately, while virtualization and fitting run after the
            // resize has been laid out.
            OnItemAdornersSourceChanged(true);
        }
        #endregion

        #region VerticalScrollBar ValueChanged
        private void VerticalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateVirtualizationVisibility();
            // Adorners are refreshed only when scrolling further down than any previous position.
            // The stored value only ever grows.
            if (VerticalScrollBar.Value > previousVerticalScrollBarValue)
            {
                previousVerticalScrollBarValue = verticalScrollBar.Value;
                OnItemAdornersSourceChanged(true);
            }
        }
        #endregion
        #region PreviewMouseWheel Zoom
        /// <summary>
        /// Called before the MouseWheel event occurs.
        /// </summary>
        /// <remarks>It must be a Preview event!</remarks>
        /// <param name="e">Event data.</param>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            if (IsMouseWheelZoomEnabled)
                if (!isDuringZooming)
                {
                    #region Zoom
                    // Each wheel notch reports a delta of 120, so the width is scaled by speed
                    // to the power of the number of notches. Example: speed 2 and delta -240
                    // divide HourWidth by 4, while delta 120 multiplies it by 2.
                    var speed = IsMouseWheelZoomEnabledSpeed;
                    var delta = e.Delta;
                    var width = HourWidth;
                    if (delta < 0)
                    {
                        // A speed below 1 makes a backward notch widen the hours instead of
                        // narrowing them.
                        width /= Math.Pow(speed, -delta / 120d);
                        var minWidth = IsMouseWheelZoomEnabledMinHourWidth;
                        if (IsFittingToTimelinePageEnabled && scrollContentPresenter != null)
                        {
                            var visibilitySchedule = GetVisibilitySchedule();
                            var timelinePageEffort = GetEffort(TimelinePageStart, TimelinePageFinish, visibilitySchedule);
                            // The eightfold container width gives the minimum-width computation a
                            // finer granularity before it rounds down to a whole number.
                            var containerUnitWidth = Math.Max(1, scrollContentPresenter.ActualWidth) * 8;
                            // When fitting to the timeline page is enabled, the minimum width
                            // keeps the page's working hours at least as wide as the viewport.
                            // Example: a viewport of 800 and a page of 160 working hours give
                            // containerUnitWidth 6400 and Floor(6400*800/160)=32000, so minWidth
                            // is 32000/6400=5.
                            minWidth = Math.Max(1, Math.Floor(containerUnitWidth * Math.Max(1, scrollContentPresenter.ActualWidth) / timelinePageEffort.TotalHours)) / containerUnitWidth;
                        }

                        if (width < minWidth)
                            width = minWidth;
                    }
                    else if (delta > 0)
                    {
                        width *= Math.Pow(speed, delta / 120d);
                        var maxWidth = IsMouseWheelZoomEnabledMaxHourWidth;
                        if (width > maxWidth)
                            width = maxWidth;
                    }

                    // Clamping can leave the width unchanged. In that case no zoom work runs, but
                    // the event is still marked handled.
                    if (HourWidth != width)
                    {
                        // This flag blocks reentrant zooming while the property changes below
                        // raise further layout and scroll work.
                        isDuringZooming = true;
                        var visibilitySchedule = GetVisibilitySchedule();
                        var timelinePageEffort = GetEffort(TimelinePageStart, TimelinePageFinish, visibilitySchedule);
                        // The mouse time and its working-time offset from DisplayedTime must be
                        // read before HourWidth changes, because GetDateTime depends on the
                        // current width.
                        var position = e.GetPosition(ContentElement);
                        var time = GetDateTime(position.X);
                        var displayedStart = GetEffort(DisplayedTime, time, visibilitySchedule);
                        var previousWidth = HourWidth;
                        // The factor accumulates across zoom steps. Example: zooming from 10 to 20
                        // and then to 15 leaves the factor multiplied by 1.5.
                        mouseZoomFactor *= width / previousWidth;
                        HourWidth = width;
                        UpdateTimelinePageScalesFromMouseWheelZoom(width);
                        if (IsMouseWheelZoomEnabledUpdatingTimelinePage)
                        {
                            // The page's working duration shrinks by previousWidth/width, so the
                            // page keeps roughly the same pixel width. Example: a 100h page zoomed
                            // from 10 to 20 becomes 50h.
                            var timelinePageEffortWidth = TimeSpan.FromHours(timelinePageEffort.TotalHours * previousWidth / width);
                            TimelinePageFinish = GetFinish(TimelinePageStart, timelinePageEffortWidth, visibilitySchedule);
                        }

                        if (IsMouseWheelZoomEnabledPreservingMousePositionTime)
                        {
                            // The working-time distance from the displayed start to the mouse time
                            // is rescaled the same way, and DisplayedTime is recomputed so that
                            // the time under the cursor stays under it.
                            var displayedStartWidth = TimeSpan.FromHours(displayedStart.TotalHours * previousWidth / width);
                            DisplayedTime = GetStart(displayedStartWidth, time, visibilitySchedule);
                        }

                        // Background priority lets layout settle at the new width before button
                        // visibility is evaluated.
                        Dispatcher.BeginInvoke(new ThreadStart(() => { UpdateComputedUpdateTimelinePageButtonsVisibility(); }), DispatcherPriority.Background);
                        isDuringZooming = false;
                        #endregion
                    }

                    // Marking the event handled stops the inner ScrollViewer from scrolling
                    // vertically on the same wheel input. This is why the override uses the
                    // preview event.
                    e.Handled = true;
                }

            base.OnPreviewMouseWheel(e);
        }

        private void UpdateTimelinePageScalesFromMouseWheelZoom(double hourWidth)
        {
            if (IsMouseWheelZoomEnabledUpdatingScales)
            {
                // The positions count the user scales only: the auto-generated ones are left out, as by GetScale.
                var scales = Scales.Where(s => !autoGeneratedScales.Contains(s)).ToList();
                var index = scales.Any(s => s.ScaleType == ScaleType.NonworkingTime) ? 1 : 0;
                // With no user scale present, nothing is changed. With only one user scale, only
                // the top scale is updated.
                if (scales.Count > index)
                {
                    var scaleTop = scales[index];
                    var scaleBottom = scales.Count > index + 1 ? scales[index + 1] : null;
                    var scaleTypeTop = ScaleType.Weeks;
                    var scaleTypeBottom = ScaleType.Days;
                    var headerContentFormatTop = TimeScaleTextFormat.ShortDate;
                    var headerContentFormatBottom = TimeScaleTextFormat.DayOfWeekInitial;
                    // The branches are tested in order, and the first match wins. Coarse types are
                    // used only when the allowed maximum type permits them, and hourly detail only
                    // when the minimum type permits it. Otherwise the Weeks/Days defaults with day
                    // initials apply, which covers widths from 1.8 up to 3.
                    if (hourWidth < 0.9 && IsMouseWheelZoomEnabledUpdatingScalesToMaxType <= ScaleType.Months)
                    {
                        scaleTypeTop = ScaleType.Years;
                        headerContentFormatTop = TimeScaleTextFormat.Year;
                        scaleTypeBottom = ScaleType.Months;
                        headerContentFormatBottom = TimeScaleTextFormat.Month;
                    }
                    else if (hourWidth < 1.8 && IsMouseWheelZoomEnabledUpdatingScalesToMaxType <= ScaleType.Weeks)
                    {
                        scaleTypeTop = ScaleType.Months;
                        headerContentFormatTop = TimeScaleTextFormat.YearMonth;
                        scaleTypeBottom = ScaleType.Weeks;
                        headerContentFormatBottom = TimeScaleTextFormat.DayLeadingZero;
                    }
                    else if (hourWidth >= 18 && IsMouseWheelZoomEnabledUpdatingScalesToMinType >= ScaleType.Hours)
                    {
                        scaleTypeTop = ScaleType.Days;
                        headerContentFormatTop = TimeScaleTextFormat.ShortDate;
                        scaleTypeBottom = ScaleType.Hours;
                        headerContentFormatBottom = TimeScaleTextFormat.HourLeadingZero;
                    }
                    else if (hourWidth >= 3 && hourWidth < 9)
                    {
                        scaleTypeTop = ScaleType.Weeks;
                        headerContentFormatTop = TimeScaleTextFormat.ShortDate;
                        scaleTypeBottom = ScaleType.Days;
                        headerContentFormatBottom = TimeScaleTextFormat.DayOfWeekAbbreviation;
                    }
                    else if (hourWidth >= 9)
                    {
                        scaleTypeTop = ScaleType.Weeks;
                        headerContentFormatTop = TimeScaleTextFormat.ShortDate;
                        scaleTypeBottom = ScaleType.Days;
                        headerContentFormatBottom = TimeScaleTextFormat.DayOfWeek;
                    }

                    // Properties are assigned only when they differ, which avoids needless change
                    // notifications and interval rebuilds.
                    if (scaleTop.ScaleType != scaleTypeTop)
                        scaleTop.ScaleType = scaleTypeTop;
                    if (scaleTop.HeaderContentFormat != headerContentFormatTop)
                        scaleTop.HeaderContentFormat = headerContentFormatTop;
                    if (scaleBottom != null)
                    {
                        if (scaleBottom.ScaleType != scaleTypeBottom)
                            scaleBottom.ScaleType = scaleTypeBottom;
                        if (scaleBottom.HeaderContentFormat != headerContentFormatBottom)
                            scaleBottom.HeaderContentFormat = headerContentFormatBottom;
                    }
                }
            }
        }
        #endregion

        #region Item event handling
        /// <summary>
        /// Called when a PropertyChanged event is triggered by one of the items bound to this GanttChartView instance.
        /// </summary>
        protected virtual void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ItemPropertyChanged != null)
                ItemPropertyChanged(sender, e);
        }

        /// <summary>
        /// Occurs when a PropertyChanged event is triggered by one of the items bound to this GanttChartView instance.
        /// </summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;

        /// <summary>
        /// Called when a CollectionChanged event is triggered by a collection property of one of the items bound to this GanttChartView instance.
        /// </summary>
        protected virtual void OnItemCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ItemCollectionChanged != null)
                ItemCollectionChanged(sender, e);
        }

        /// <summary>
        /// Occurs when a CollectionChanged event is triggered by a collection property of one of the items bound to this GanttChartView instance.
        /// </summary>
        public event NotifyCollectionChangedEventHandler ItemCollectionChanged;

        internal void OnCreatingDependencyLine(GanttChartItem ganttChartItem, PredecessorItem predecessorItem)
        {
            OnCreatingDependencyLine(this, new CreatingDependencyLineEventArgs { GanttChartItem = ganttChartItem, PredecessorItem = predecessorItem });
        }

        /// <summary>
        /// Called when a dependency line is re-created in association with a particular successor and predecessor items.
        /// </summary>
        protected virtual void OnCreatingDependencyLine(object sender, CreatingDependencyLineEventArgs e)
        {
            if (CreatingDependencyLine != null)
                CreatingDependencyLine(sender, e);
        }

        /// <summary>
        /// Occurs when a dependency line is re-created in association with a particular successor and predecessor items.
        /// </summary>
        public event EventHandler<CreatingDependencyLineEventArgs> CreatingDependencyLine;
        #endregion

        #region Undo
        /// <summary>
        /// Gets or sets a Boolean indicating whether the Undo feature is enabled.
        /// It's a dependency property.
        /// </summary>
        public bool IsUndoEnabled
        {
            get { return (bool)GetValue(IsUndoEnabledProperty); }
            set { SetValue(IsUndoEnabledProperty, value); }
        }

        private static void OnIsUndoEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ganttChartView = d as GanttChartView;
            if (ganttChartView == null)
                return;

            // Enabling undo starts change recording, and disabling it ends recording.
            if (ganttChartView.IsUndoEnabled)
                ganttChartView.InitializeChangeRecording();
            else
                ganttChartView.FinalizeChangeRecording();
        }

        /// <summary>
        /// Gets or sets the maximum number of undo buffer entries that are stored.
        /// It's the dependency property.
        /// </summary>
        public int UndoLimit
        {
            get { return (int)GetValue(UndoLimitProperty); }
            set { SetValue(UndoLimitProperty, value); }
        }
        #endregion

        #endregion
    }
}
