/*
 * Declares the view's dependency properties with their defaults and change callbacks, the instance
 * state that those callbacks and the rest of the class share (template parts, caches, undo lists,
 * flags and timers), and the way Items reach the ItemsSource. Setting Items runs OnItemsChanged,
 * and UpdateItemsSource then wraps the items in a new GanttChartItemCollection. That collection is
 * filled either at once or page by page through PresentNextItems on a background dispatcher timer.
 * Later changes to Items go through OriginalItems_CollectionChanged, which reports each one for
 * undo and mirrors it into the presented collection. OnApplyTemplate finds the scroll parts and
 * then calls UpdateComputedWidth, UpdateManagedItems and UpdateScales in that order.
 * AttachManagedItem and DetachManagedItem keep managedItemCollections in step with each item's
 * Predecessors collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DalvoZa.Windows.Data;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Dependency property registrations, fields, construction, template parts and the items source of the Gantt chart view.
    /// </summary>
    [TemplatePart(Name = "ScrollViewer", Type = typeof(ScrollViewer))]
    [TemplatePart(Name = "HeaderScrollViewer", Type = typeof(ScrollViewer))]
    [TemplatePart(Name = "ContentElement", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "IncreaseTimelinePageButton", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "DecreaseTimelinePageButton", Type = typeof(ButtonBase))]
    public partial class GanttChartView : ItemsControl, IGanttChartView
    {
        #region Dependency properties

        /// <summary>
        /// The registered name keeps the spelling "Dependendencies". XAML and bindings find the
        /// property by this string, so renaming the string or the CLR wrapper on one side alone
        /// breaks them.
        /// </summary>
        public static readonly DependencyProperty AreTaskDependendenciesReadOnlyProperty = DependencyProperty.Register("AreTaskDependendenciesReadOnly", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnAreTaskDependendenciesReadOnlyChanged));
        public static readonly DependencyProperty IsDraggingTaskStartEndsEnabledProperty = DependencyProperty.Register("IsDraggingTaskStartEndsEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnIsDraggingTaskStartEndsEnabledChanged));
        /// <summary>
        /// Typed bool? so that the default, null, is a third state apart from both true and false.
        /// A caller who sets false is therefore not the same as one who leaves the property unset.
        /// </summary>
        public static readonly DependencyProperty AreMilestonesFinishTimesProperty = DependencyProperty.Register("AreMilestonesFinishTimes", typeof(bool?), typeof(GanttChartView), new PropertyMetadata(null, OnAreMilestonesFinishTimesChanged));
        // Derived from AreTaskDependencyConstraintsEnabled until set by a caller, so its default is the opposite of that default.
        public static readonly DependencyProperty AreCircularDependenciesAllowedProperty = DependencyProperty.Register("AreCircularDependenciesAllowed", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnAreCircularDependenciesAllowedChanged));
        /// <summary>
        /// True by default. As the note above says, AreCircularDependenciesAllowed follows the
        /// opposite of this value until a caller sets it, so its own default of false matches this
        /// true.
        /// </summary>
        public static readonly DependencyProperty AreTaskDependencyConstraintsEnabledProperty = DependencyProperty.Register("AreTaskDependencyConstraintsEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnAreTaskDependencyConstraintsEnabledChanged));
        /// <summary>
        /// Registered without a change callback, like the next two. A new value starts no reaction
        /// here and matters only when some code reads it.
        /// </summary>
        public static readonly DependencyProperty AreTaskDependencyConstraintsEnabledMaxStepsProperty = DependencyProperty.Register("AreTaskDependencyConstraintsEnabledMaxSteps", typeof(int), typeof(GanttChartView), new PropertyMetadata(16));
        public static readonly DependencyProperty AreTaskDependencyConstraintsDisabledWhileDraggingProperty = DependencyProperty.Register("AreTaskDependencyConstraintsDisabledWhileDragging", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false));
        public static readonly DependencyProperty AreHierarchyConstraintsEnabledProperty = DependencyProperty.Register("AreHierarchyConstraintsEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true));
        /// <summary>
        /// Registered as attached, so XAML can also set it on elements other than the view. Its
        /// null default leaves the brush to the style or template.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty = DependencyProperty.RegisterAttached("HeaderBackground", typeof(Brush), typeof(GanttChartView), new PropertyMetadata(null));
        public static readonly DependencyProperty WorkingTimeBackgroundProperty = DependencyProperty.Register("WorkingTimeBackground", typeof(Brush), typeof(GanttChartView), new PropertyMetadata(null));
        public static readonly DependencyProperty NonworkingTimeBackgroundProperty = DependencyProperty.Register("NonworkingTimeBackground", typeof(Brush), typeof(GanttChartView), new PropertyMetadata(null));
        /// <summary>
        /// The line drawn with this brush is refreshed by the timer that the constructor starts at
        /// the default CurrentTimeLineUpdateInterval.
        /// </summary>
        public static readonly DependencyProperty CurrentTimeLineStrokeProperty = DependencyProperty.Register("CurrentTimeLineStroke", typeof(Brush), typeof(GanttChartView), new PropertyMetadata(null));
        // The three rebuild handlers sit on the properties they read. On the lists they rebuild
        // (ItemAdorners, ItemNonworkingHighlights, TaskInterruptionHighlights) each rebuild would
        // start the next one.
        public static readonly DependencyProperty ItemSeparatorLinesStrokeProperty = DependencyProperty.Register("ItemSeparatorLinesStroke", typeof(Brush), typeof(GanttChartView), new PropertyMetadata(null, OnItemAdornersSourceChanged));
        /// <summary>
        /// Shares the rebuild handler of ItemSeparatorLinesStroke, so changing any of these three
        /// properties, or AreIndividualItemAppearanceSettingsApplied, starts the same item adorner
        /// rebuild.
        /// </summary>
        public static readonly DependencyProperty AlternatingItemBackgroundProperty = DependencyProperty.Register("AlternatingItemBackground", typeof(Brush), typeof(GanttChartView), new PropertyMetadata(null, OnItemAdornersSourceChanged));
        public static readonly DependencyProperty IsAlternatingItemBackgroundInvertedProperty = DependencyProperty.Register("IsAlternatingItemBackgroundInverted", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnItemAdornersSourceChanged));
        /// <summary>
        /// Has no callback, which fits the rule in the note above: a rebuild writes this list, and
        /// a handler on it would start the next rebuild.
        /// </summary>
        public static readonly DependencyProperty ItemAdornersProperty = DependencyProperty.Register("ItemAdorners", typeof(IEnumerable<ItemAdorner>), typeof(GanttChartView), new PropertyMetadata(null));
        public static readonly DependencyProperty IsIndividualItemNonworkingTimeHighlightedProperty = DependencyProperty.Register("IsIndividualItemNonworkingTimeHighlighted", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnItemNonworkingHighlightsSourceChanged));
        public static readonly DependencyProperty ItemNonworkingHighlightsProperty = DependencyProperty.Register("ItemNonworkingHighlights", typeof(IEnumerable<ItemNonworkingHighlight>), typeof(GanttChartView), new PropertyMetadata(null));
        public static readonly DependencyProperty AreTaskInterruptionsHighlightedProperty = DependencyProperty.Register("AreTaskInterruptionsHighlighted", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnTaskInterruptionHighlightsSourceChanged));
        public static readonly DependencyProperty TaskInterruptionHighlightsProperty = DependencyProperty.Register("TaskInterruptionHighlights", typeof(IEnumerable<ItemNonworkingHighlight>), typeof(GanttChartView), new PropertyMetadata(null));
        /// <summary>
        /// Attached, with a default of 0. OnApplyTemplate calls UpdateComputedWidth so that the
        /// width follows the timeline page even when the page has kept its default.
        /// </summary>
        public static readonly DependencyProperty ComputedWidthProperty = DependencyProperty.RegisterAttached("ComputedWidth", typeof(double), typeof(GanttChartView), new PropertyMetadata(0d));
        // The default page runs from a week before the day the type is loaded to three months and a day after it.
        public static readonly DependencyProperty TimelinePageStartProperty = DependencyProperty.Register("TimelinePageStart", typeof(DateTime), typeof(GanttChartView), new PropertyMetadata(DateTime.Today.AddDays(-7), OnTimelinePageStartChanged));
        /// <summary>
        /// The static default is computed once, when the type is loaded. A day is added before the
        /// three months, and the order changes the result at month ends: loaded on January 30, the
        /// finish becomes January 31 and then April 30. In the other order it would be April 30 and
        /// then May 1.
        /// </summary>
        public static readonly DependencyProperty TimelinePageFinishProperty = DependencyProperty.Register("TimelinePageFinish", typeof(DateTime), typeof(GanttChartView), new PropertyMetadata(DateTime.Today.AddDays(1).AddMonths(3), OnTimelinePageFinishChanged));
        /// <summary>
        /// By default the visible week runs from Sunday to Saturday and the visible day from
        /// TimeOfDay.MinValue to TimeOfDay.MaxValue, so with these defaults no time is hidden.
        /// </summary>
        public static readonly DependencyProperty VisibleWeekStartProperty = DependencyProperty.Register("VisibleWeekStart", typeof(DayOfWeek), typeof(GanttChartView), new PropertyMetadata(DayOfWeek.Sunday, OnVisibleWeekStartChanged));
        public static readonly DependencyProperty VisibleWeekFinishProperty = DependencyProperty.Register("VisibleWeekFinish", typeof(DayOfWeek), typeof(GanttChartView), new PropertyMetadata(DayOfWeek.Saturday, OnVisibleWeekFinishChanged));
        public static readonly DependencyProperty VisibleDayStartProperty = DependencyProperty.Register("VisibleDayStart", typeof(TimeOfDay), typeof(GanttChartView), new PropertyMetadata(TimeOfDay.MinValue, OnVisibleDayStartChanged));
        public static readonly DependencyProperty VisibleDayFinishProperty = DependencyProperty.Register("VisibleDayFinish", typeof(TimeOfDay), typeof(GanttChartView), new PropertyMetadata(TimeOfDay.MaxValue, OnVisibleDayFinishChanged));
        // The working time defaults are those of Schedule.Standard: Monday to Friday, 08:00 to 16:00.
        public static readonly DependencyProperty WorkingWeekStartProperty = DependencyProperty.Register("WorkingWeekStart", typeof(DayOfWeek), typeof(GanttChartView), new PropertyMetadata(DayOfWeek.Monday, OnWorkingWeekStartChanged));
        public static readonly DependencyProperty WorkingWeekFinishProperty = DependencyProperty.Register("WorkingWeekFinish", typeof(DayOfWeek), typeof(GanttChartView), new PropertyMetadata(DayOfWeek.Friday, OnWorkingWeekFinishChanged));
        public static readonly DependencyProperty WorkingDayStartProperty = DependencyProperty.Register("WorkingDayStart", typeof(TimeOfDay), typeof(GanttChartView), new PropertyMetadata(new TimeOfDay(TimeSpan.FromHours(8)), OnWorkingDayStartChanged));
        /// <summary>
        /// With these two defaults a working day lasts 16 − 8 = 8 hours.
        /// </summary>
        public static readonly DependencyProperty WorkingDayFinishProperty = DependencyProperty.Register("WorkingDayFinish", typeof(TimeOfDay), typeof(GanttChartView), new PropertyMetadata(new TimeOfDay(TimeSpan.FromHours(16)), OnWorkingDayFinishChanged));
        /// <summary>
        /// The metadata default is null, not a collection. A collection default would be a single
        /// instance shared by every view.
        /// </summary>
        public static readonly DependencyProperty NonworkingIntervalsProperty = DependencyProperty.Register("NonworkingIntervals", typeof(ObservableCollection<TimeInterval>), typeof(GanttChartView), new PropertyMetadata(null, OnNonworkingIntervalsChanged));
        public static readonly DependencyProperty NonworkingDayIntervalProviderProperty = DependencyProperty.Register("NonworkingDayIntervalProvider", typeof(NonworkingDayIntervalProvider), typeof(GanttChartView), new PropertyMetadata(null, OnNonworkingDayIntervalProviderChanged));
        // This default is read back when fitting to the timeline page is turned off.
        public static readonly DependencyProperty HourWidthProperty = DependencyProperty.Register("HourWidth", typeof(double), typeof(GanttChartView), new PropertyMetadata(2.5, OnHourWidthChanged));
        public static readonly DependencyProperty IsFittingToTimelinePageEnabledProperty = DependencyProperty.Register("IsFittingToTimelinePageEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnIsFittingToTimelinePageEnabledChanged));
        /// <summary>
        /// When fitting to the page updates the scales, the scale types it chooses stay between the
        /// min type (Hours) and the max type (Years) set by the next two properties. The wheel zoom
        /// group further below has the same pair.
        /// </summary>
        public static readonly DependencyProperty IsFittingToTimelinePageEnabledUpdatingScalesProperty = DependencyProperty.Register("IsFittingToTimelinePageEnabledUpdatingScales", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true));
        public static readonly DependencyProperty IsFittingToTimelinePageEnabledUpdatingScalesToMinTypeProperty = DependencyProperty.Register("IsFittingToTimelinePageEnabledUpdatingScalesToMinType", typeof(ScaleType), typeof(GanttChartView), new PropertyMetadata(ScaleType.Hours));
        public static readonly DependencyProperty IsFittingToTimelinePageEnabledUpdatingScalesToMaxTypeProperty = DependencyProperty.Register("IsFittingToTimelinePageEnabledUpdatingScalesToMaxType", typeof(ScaleType), typeof(GanttChartView), new PropertyMetadata(ScaleType.Years));
        // Off by default: while on, every wheel turn zooms and none scrolls the rows.
        public static readonly DependencyProperty IsMouseWheelZoomEnabledProperty = DependencyProperty.Register("IsMouseWheelZoomEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false));
        /// <summary>
        /// Registered without callbacks, like the rest of the wheel zoom settings, so changes take
        /// effect only when the zoom code next reads them.
        /// </summary>
        public static readonly DependencyProperty IsMouseWheelZoomEnabledSpeedProperty = DependencyProperty.Register("IsMouseWheelZoomEnabledSpeed", typeof(double), typeof(GanttChartView), new PropertyMetadata(1.25));
        public static readonly DependencyProperty IsMouseWheelZoomEnabledMinHourWidthProperty = DependencyProperty.Register("IsMouseWheelZoomEnabledMinHourWidth", typeof(double), typeof(GanttChartView), new PropertyMetadata(0.1));
        public static readonly DependencyProperty IsMouseWheelZoomEnabledMaxHourWidthProperty = DependencyProperty.Register("IsMouseWheelZoomEnabledMaxHourWidth", typeof(double), typeof(GanttChartView), new PropertyMetadata(100d));
        public static readonly DependencyProperty IsMouseWheelZoomEnabledPreservingMousePositionTimeProperty = DependencyProperty.Register("IsMouseWheelZoomEnabledPreservingMousePositionTime", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true));
        public static readonly DependencyProperty IsMouseWheelZoomEnabledUpdatingScalesProperty = DependencyProperty.Register("IsMouseWheelZoomEnabledUpdatingScales", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true));
        public static readonly DependencyProperty IsMouseWheelZoomEnabledUpdatingScalesToMinTypeProperty = DependencyProperty.Register("IsMouseWheelZoomEnabledUpdatingScalesToMinType", typeof(ScaleType), typeof(GanttChartView), new PropertyMetadata(ScaleType.Hours));
        public static readonly DependencyProperty IsMouseWheelZoomEnabledUpdatingScalesToMaxTypeProperty = DependencyProperty.Register("IsMouseWheelZoomEnabledUpdatingScalesToMaxType", typeof(ScaleType), typeof(GanttChartView), new PropertyMetadata(ScaleType.Years));
        public static readonly DependencyProperty IsMouseWheelZoomEnabledUpdatingTimelinePageProperty = DependencyProperty.Register("IsMouseWheelZoomEnabledUpdatingTimelinePage", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false));
        /// <summary>
        /// Has the same default as TimelinePageStart. Both are taken when the type is loaded, so at
        /// first the displayed time is the start of the page.
        /// </summary>
        public static readonly DependencyProperty DisplayedTimeProperty = DependencyProperty.Register("DisplayedTime", typeof(DateTime), typeof(GanttChartView), new PropertyMetadata(DateTime.Today.AddDays(-7), OnDisplayedTimeChanged));
        // The collection is created per instance by the constructor, not shared through the metadata.
        public static readonly DependencyProperty ScalesProperty = DependencyProperty.RegisterAttached("Scales", typeof(ObservableCollection<Scale>), typeof(GanttChartView), new PropertyMetadata(null, OnScalesChanged));
        /// <summary>
        /// With a zero interval and DateTime.MinValue as the origin, these two defaults carry no
        /// update interval of their own.
        /// </summary>
        public static readonly DependencyProperty UpdateScaleIntervalProperty = DependencyProperty.Register("UpdateScaleInterval", typeof(TimeSpan), typeof(GanttChartView), new PropertyMetadata(TimeSpan.Zero));
        public static readonly DependencyProperty UpdateScaleOriginProperty = DependencyProperty.Register("UpdateScaleOrigin", typeof(DateTime), typeof(GanttChartView), new PropertyMetadata(DateTime.MinValue));
        public static readonly DependencyProperty PrintingTemplateProperty = DependencyProperty.Register("PrintingTemplate", typeof(DataTemplate), typeof(GanttChartView), new PropertyMetadata(null));
        /// <summary>
        /// True by default, and its callback runs on every change.
        /// </summary>
        public static readonly DependencyProperty IsVirtualizingProperty = DependencyProperty.Register("IsVirtualizing", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnIsVirtualizingChanged));
        // Undo is on by default, so the constructor creates the undo lists.
        public static readonly DependencyProperty IsUndoEnabledProperty = DependencyProperty.Register("IsUndoEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnIsUndoEnabledChanged));
        /// <summary>
        /// UndoLimit holds up to 100 undo units by default. UndoLinkingTimeLimit, 0.5 seconds by
        /// default, is the other setting that the undo recording reads.
        /// </summary>
        public static readonly DependencyProperty UndoLimitProperty = DependencyProperty.Register("UndoLimit", typeof(int), typeof(GanttChartView), new PropertyMetadata(100));
        public static readonly DependencyProperty UndoLinkingTimeLimitProperty = DependencyProperty.Register("UndoLinkingTimeLimit", typeof(TimeSpan), typeof(GanttChartView), new PropertyMetadata(TimeSpan.FromSeconds(0.5)));
        public static readonly DependencyProperty AssignableResourcesProperty = DependencyProperty.Register("AssignableResources", typeof(ObservableCollection<string>), typeof(GanttChartView), new PropertyMetadata(null));
        public static readonly DependencyProperty UnassignedScheduleChartItemContentProperty = DependencyProperty.Register("UnassignedScheduleChartItemContent", typeof(object), typeof(GanttChartView), new PropertyMetadata(null));
        public static readonly DependencyProperty UnassignedScheduleChartItemBackgroundProperty = DependencyProperty.Register("UnassignedScheduleChartItemBackground", typeof(Brush), typeof(GanttChartView), new PropertyMetadata(null));
        /// <summary>
        /// IsAsyncPresentationEnabled is off by default. When it is on, UpdateItemsSource reads the
        /// next two properties each time Items is presented.
        /// </summary>
        public static readonly DependencyProperty IsAsyncPresentationEnabledProperty = DependencyProperty.Register("IsAsyncPresentationEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnIsAsyncPresentationEnabledChanged));
        /// <summary>
        /// The comparison in UpdateItemsSource is strict: with this default, 257 items are
        /// presented in the background, while 256 are presented at once.
        /// </summary>
        public static readonly DependencyProperty IsAsyncPresentationEnabledMinCountProperty = DependencyProperty.Register("IsAsyncPresentationEnabledMinCount", typeof(int), typeof(GanttChartView), new PropertyMetadata(256));
        /// <summary>
        /// One item is presented per background pass by default. PresentNextItems uses at least 1,
        /// so a value of 0 or below still makes progress.
        /// </summary>
        public static readonly DependencyProperty IsAsyncPresentationEnabledPageSizeProperty = DependencyProperty.Register("IsAsyncPresentationEnabledPageSize", typeof(int), typeof(GanttChartView), new PropertyMetadata(1));
        public static readonly DependencyProperty IsAsyncSchedulingEnabledProperty = DependencyProperty.Register("IsAsyncSchedulingEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false));
        // Each derived Visibility or Enabled property below starts with the value that the default
        // of its source property gives, because it is recomputed only when that source changes.
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnIsReadOnlyChanged));
        public static readonly DependencyProperty ThumbVisibilityProperty = DependencyProperty.Register("ThumbVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty IsTaskStartReadOnlyProperty = DependencyProperty.Register("IsTaskStartReadOnly", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnIsTaskStartReadOnlyChanged));
        /// <summary>
        /// These Enabled defaults, true for the thumb and false for the start-only thumb, are the
        /// values that the false default of IsTaskStartReadOnly gives.
        /// </summary>
        public static readonly DependencyProperty IsTaskStartThumbEnabledProperty = DependencyProperty.Register("IsTaskStartThumbEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true));
        public static readonly DependencyProperty IsTaskStartOnlyThumbEnabledProperty = DependencyProperty.Register("IsTaskStartOnlyThumbEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false));
        public static readonly DependencyProperty IsTaskFinishReadOnlyProperty = DependencyProperty.Register("IsTaskFinishReadOnly", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnIsTaskFinishReadOnlyChanged));
        public static readonly DependencyProperty IsTaskFinishThumbEnabledProperty = DependencyProperty.Register("IsTaskFinishThumbEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true));
        public static readonly DependencyProperty IsTaskCompletionReadOnlyProperty = DependencyProperty.Register("IsTaskCompletionReadOnly", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnIsTaskCompletionReadOnlyChanged));
        public static readonly DependencyProperty IsTaskCompletionThumbEnabledProperty = DependencyProperty.Register("IsTaskCompletionThumbEnabled", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true));
        /// <summary>
        /// True by default, so the tool tip visibility below starts as Visible. The dependency,
        /// completed effort and dependency line pairs that follow are set up the same way.
        /// </summary>
        public static readonly DependencyProperty IsTaskToolTipVisibleProperty = DependencyProperty.Register("IsTaskToolTipVisible", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnIsTaskToolTipVisibleChanged));
        public static readonly DependencyProperty TaskToolTipVisibilityProperty = DependencyProperty.Register("TaskToolTipVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty IsDependencyToolTipVisibleProperty = DependencyProperty.Register("IsDependencyToolTipVisible", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnIsDependencyToolTipVisibleChanged));
        public static readonly DependencyProperty DependencyToolTipVisibilityProperty = DependencyProperty.Register("DependencyToolTipVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty IsTaskCompletedEffortVisibleProperty = DependencyProperty.Register("IsTaskCompletedEffortVisible", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnIsTaskCompletedEffortVisibleChanged));
        public static readonly DependencyProperty TaskCompletedEffortVisibilityProperty = DependencyProperty.Register("TaskCompletedEffortVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty IsSummaryTaskCompletedEffortVisibleProperty = DependencyProperty.Register("IsSummaryTaskCompletedEffortVisible", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnIsSummaryTaskCompletedEffortVisibleChanged));
        public static readonly DependencyProperty SummaryTaskCompletedEffortVisibilityProperty = DependencyProperty.Register("SummaryTaskCompletedEffortVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty AreTaskDependenciesVisibleProperty = DependencyProperty.Register("AreTaskDependenciesVisible", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnAreTaskDependenciesVisibleChanged));
        public static readonly DependencyProperty TaskDependenciesVisibilityProperty = DependencyProperty.Register("TaskDependenciesVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// False by default, which matches the Collapsed default of StartDependencyThumbVisibility
        /// below.
        /// </summary>
        public static readonly DependencyProperty AllowCreatingStartDependenciesProperty = DependencyProperty.Register("AllowCreatingStartDependencies", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnAllowCreatingStartDependenciesChanged));
        public static readonly DependencyProperty StartDependencyThumbVisibilityProperty = DependencyProperty.Register("StartDependencyThumbVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty AllowCreatingToFinishDependenciesProperty = DependencyProperty.Register("AllowCreatingToFinishDependencies", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false));
        public static readonly DependencyProperty IsNonworkingTimeHighlightedProperty = DependencyProperty.Register("IsNonworkingTimeHighlighted", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnIsNonworkingTimeHighlightedChanged));
        public static readonly DependencyProperty IsCurrentTimeLineVisibleProperty = DependencyProperty.Register("IsCurrentTimeLineVisible", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnIsCurrentTimeLineVisibleChanged));
        // The constructor starts the timer for this default interval.
        public static readonly DependencyProperty CurrentTimeLineUpdateIntervalProperty = DependencyProperty.Register("CurrentTimeLineUpdateInterval", typeof(TimeSpan), typeof(GanttChartView), new PropertyMetadata(TimeSpan.FromMinutes(1), OnCurrentTimeLineUpdateIntervalChanged));
        public static readonly DependencyProperty AreUpdateTimelinePageButtonsVisibleProperty = DependencyProperty.Register("AreUpdateTimelinePageButtonsVisible", typeof(bool), typeof(GanttChartView), new PropertyMetadata(true, OnAreUpdateTimelinePageButtonsVisibleChanged));
        /// <summary>
        /// A week by default. The buttons that change the timeline page read this amount.
        /// </summary>
        public static readonly DependencyProperty UpdateTimelinePageAmountProperty = DependencyProperty.Register("UpdateTimelinePageAmount", typeof(TimeSpan), typeof(GanttChartView), new PropertyMetadata(TimeSpan.FromDays(7)));
        // Without a scroll viewer, which is the case until the template is applied, both buttons are collapsed.
        public static readonly DependencyProperty ComputedIncreaseTimelinePageButtonVisibilityProperty = DependencyProperty.RegisterAttached("ComputedIncreaseTimelinePageButtonVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty ComputedDecreaseTimelinePageButtonVisibilityProperty = DependencyProperty.RegisterAttached("ComputedDecreaseTimelinePageButtonVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Collapsed));
        /// <summary>
        /// The baseline is hidden by default, so BaselineVisibility starts as Collapsed.
        /// </summary>
        public static readonly DependencyProperty IsBaselineVisibleProperty = DependencyProperty.Register("IsBaselineVisible", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnIsBaselineVisibleChanged));
        public static readonly DependencyProperty BaselineVisibilityProperty = DependencyProperty.Register("BaselineVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Collapsed));
        // The default validators match AreTaskDependendenciesReadOnly being false.
        public static readonly DependencyProperty DependencyCreationValidatorProperty = DependencyProperty.Register("DependencyCreationValidator", typeof(DependencyCreationValidator), typeof(GanttChartView), new PropertyMetadata(DefaultDependencyCreationValidator, OnDependencyCreationValidatorChanged));
        public static readonly DependencyProperty DependencyCreationThumbVisibilityProperty = DependencyProperty.Register("DependencyCreationThumbVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty DependencyDeletionValidatorProperty = DependencyProperty.Register("DependencyDeletionValidator", typeof(DependencyDeletionValidator), typeof(GanttChartView), new PropertyMetadata(DefaultDependencyDeletionValidator, OnDependencyDeletionValidatorChanged));
        public static readonly DependencyProperty DependencyDeletionPopupVisibilityProperty = DependencyProperty.Register("DependencyDeletionPopupVisibility", typeof(Visibility), typeof(GanttChartView), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Declared with new, so it hides ItemsControl.Items. The rows come from the wrapping
        /// collection that UpdateItemsSource sets as ItemsSource, not from ItemsControl.Items.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(ObservableCollection<GanttChartItem>), typeof(GanttChartView), new PropertyMetadata(null, OnItemsChanged));
        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(GanttChartView), new PropertyMetadata(22d));
        /// <summary>
        /// With the defaults, two scale headers of 21 fill the header height of 42 exactly, since 2
        /// × 21 = 42.
        /// </summary>
        public static readonly DependencyProperty HeaderHeightProperty = DependencyProperty.Register("HeaderHeight", typeof(double), typeof(GanttChartView), new PropertyMetadata(42d));
        public static readonly DependencyProperty ScaleHeaderHeightProperty = DependencyProperty.Register("ScaleHeaderHeight", typeof(double), typeof(GanttChartView), new PropertyMetadata(21d));
        public static readonly DependencyProperty ComputedHeightProperty = DependencyProperty.Register("ComputedHeight", typeof(double), typeof(GanttChartView), new PropertyMetadata(0d));
        public static readonly DependencyProperty AreIndividualItemHeightsAppliedProperty = DependencyProperty.Register("AreIndividualItemHeightsApplied", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false));
        /// <summary>
        /// Uses the item adorner rebuild handler, because the rows' appearance settings decide what
        /// the adorners show.
        /// </summary>
        public static readonly DependencyProperty AreIndividualItemAppearanceSettingsAppliedProperty = DependencyProperty.Register("AreIndividualItemAppearanceSettingsApplied", typeof(bool), typeof(GanttChartView), new PropertyMetadata(false, OnItemAdornersSourceChanged));
        public static readonly DependencyProperty MaxSizeExtentProperty = DependencyProperty.Register("MaxSizeExtent", typeof(double), typeof(GanttChartView), new PropertyMetadata(1000000d));
        /// <summary>
        /// With "0.##" a lag keeps up to two decimals and drops trailing zeros: 1.5 gives "1.5", 2
        /// gives "2", and 1.234 gives "1.23".
        /// </summary>
        public static readonly DependencyProperty PredecessorsStringLagFormatProperty = DependencyProperty.Register("PredecessorsStringLagFormat", typeof(string), typeof(GanttChartView), new PropertyMetadata("0.##"));
        /// <summary>
        /// The default of 1 makes one lag unit equal one hour.
        /// </summary>
        public static readonly DependencyProperty PredecessorsStringLagScaleProperty = DependencyProperty.Register("PredecessorsStringLagScale", typeof(double), typeof(GanttChartView), new PropertyMetadata(1d));

        #endregion

        #region Fields

        private GanttChartItemCollection managedItems;
        /// <summary>
        /// The Items collection that the view is currently subscribed to. It is kept apart from
        /// Items because, by the time OnItemsChanged runs, Items already returns the new value, yet
        /// the old one must still be unsubscribed.
        /// </summary>
        private ObservableCollection<GanttChartItem> originalItems;
        // Negative while no background presentation is in progress.
        private int asyncItemCount = -1;
        /// <summary>
        /// A new timer is created for each background presentation. UpdateItemsSource stops the old
        /// one first, so its ticks no longer add into the collection it was filling.
        /// </summary>
        private DispatcherTimer asyncTimer;
        private bool isAsyncTimerPaused;

        /// <summary>
        /// These are null until OnApplyTemplate finds them, and they stay null for a template that
        /// has no such parts.
        /// </summary>
        private ScrollViewer scrollViewer;
        private ScrollViewer headerScrollViewer;
        private ScrollContentPresenter scrollContentPresenter;
        private ScrollBar verticalScrollBar;
        /// <summary>
        /// Becomes true in OnApplyTemplate and never returns to false in this code.
        /// </summary>
        private bool isTemplateApplied;

        private ObservableCollection<Scale> managedScales;
        /// <summary>
        /// Created with the view, so it is never null.
        /// </summary>
        private List<Scale> autoGeneratedScales = new List<Scale>();
        private bool isDuringInternalScaleUpdate;
        private ObservableCollection<TimeInterval> managedNonworkingIntervals;

        /// <summary>
        /// Created in RefreshHeight only when it is first needed, as refreshHeightTimer is.
        /// </summary>
        private DispatcherTimer currentTimeLineUpdateTimer;
        private DispatcherTimer itemAdornersSourceChangingTimer;
        private DispatcherTimer itemNonworkingHighlightsSourceChangingTimer;
        private DispatcherTimer refreshHeightTimer;

        private bool waitingToRefresh;
        private bool waitingToEnsureDependencyConstraints;
        private bool isWaitingToChangeItemAdornersSource;
        private bool isWaitingToHandleVisibilityChanged;
        private bool isDuringSetTimelinePage;
        private bool isDuringZooming;
        private bool isDuringInternalScrollUpdate;
        private bool isDuringUpdateDisplayedTimeFromScroll;
        // Internal: a schedule chart item collection reads it through its view.
        internal bool isDuringUndoRedoOperation;
        private bool isDuringEnsureDependencyConstraintsOperation;
        private bool isDuringAreTaskDependencyConstraintsEnabledSet;
        private bool wasAreCircularDependenciesAllowedSetExternally;

        /// <summary>
        /// The constructor sets this to 1, the neutral zoom factor.
        /// </summary>
        private double mouseZoomFactor;
        private double previousVerticalScrollBarValue;
        private int previousZIndex;

        /// <summary>
        /// The constructor creates these lists through InitializeChangeRecording while undo is
        /// enabled.
        /// </summary>
        private List<Change> undoableOperations;
        private List<Change> redoableOperations;
        private int undoUnitCount;

        // Internal: an item's start set while this is not empty is a constraint push, which does not change its preferred start.
        internal Stack<GanttChartItem> itemsDuringEnforcingTaskDepencencyConstraints;

        /// <summary>
        /// The constructor enables caching through the IsScheduleCachingEnabled property, not
        /// through this field.
        /// </summary>
        private bool isScheduleCachingEnabled;
        /// <summary>
        /// Each cache maps a time to the time found from it. getVisibleWeekStartCache maps a time
        /// to a pair of a time and a span instead.
        /// </summary>
        private Dictionary<DateTime, DateTime> getNextWorkingTimeCache;
        private Dictionary<DateTime, DateTime> getPreviousWorkingTimeCache;
        private Dictionary<DateTime, DateTime> getNextVisibleTimeCache;
        private Dictionary<DateTime, DateTime> getPreviousVisibleTimeCache;
        private Dictionary<DateTime, DateTime> getNextVisibleWorkingTimeCache;
        private Dictionary<DateTime, DateTime> getPreviousVisibleWorkingTimeCache;
        private Dictionary<DateTime, DateTime> getNextNonworkingTimeCache;
        private Dictionary<DateTime, DateTime> getPreviousNonworkingTimeCache;
        private Dictionary<DateTime, DateTime> getNextVisibleNonworkingTimeCache;
        private Dictionary<DateTime, DateTime> getPreviousVisibleNonworkingTimeCache;
        private Dictionary<DateTime, KeyValuePair<DateTime, TimeSpan>> getVisibleWeekStartCache;
        private Dictionary<DateTime, double> getPositionCache;

        /// <summary>
        /// The key is a pair of times together with a schedule. The four fields below hold a page
        /// start, a schedule, an hour width and an item height that go with the cache.
        /// </summary>
        private Dictionary<Tuple<DateTime, DateTime, Schedule>, List<ItemNonworkingHighlightInterval>> nonworkingTimeHighlightIntervalCache;
        private DateTime nonworkingTimeHighlightIntervalCacheTimelinePageStart;
        private Schedule nonworkingTimeHighlightIntervalCacheSchedule;
        private double nonworkingTimeHighlightIntervalCacheHourWidth;
        private double nonworkingTimeHighlightIntervalCacheItemHeight;

        private double taskInitiationCost;
        private double defaultResourceUsageCost;
        private double defaultResourceHourCost;
        private IDictionary<string, double> specificResourceUsageCosts;
        private IDictionary<string, double> specificResourceHourCosts;

        private string wbsIndexStringSeparator;
        /// <summary>
        /// Static, so every view shares it. 366 days covers a full year, leap years included.
        /// </summary>
        private static TimeSpan maxNonworkingIntervalSearchSpan = TimeSpan.FromDays(366);

        // The item collection (Predecessors) that each managed item's collection changes are forwarded from.
        private Dictionary<GanttChartItem, INotifyCollectionChanged> managedItemCollections = new Dictionary<GanttChartItem, INotifyCollectionChanged>();

        #endregion

        #region Construction and template

        /// <summary>
        /// Overriding the default style key makes WPF use the style keyed by GanttChartView. The
        /// assembly's ThemeInfo attribute places the generic theme dictionary in this assembly.
        /// </summary>
        static GanttChartView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GanttChartView), new FrameworkPropertyMetadata(typeof(GanttChartView)));
        }

        /// <summary>
        /// Initializes a new instance of the GanttChartView class.
        /// </summary>
        public GanttChartView()
        {
            // At 1 the zoom factor leaves widths as they are.
            mouseZoomFactor = 1;
            IsScheduleCachingEnabled = true;
            // In the constructor the property still holds its registered default of true, so this
            // check passes unless overridden metadata gives another default.
            if (IsUndoEnabled)
                InitializeChangeRecording();
            // Set through the property, so every view gets its own collection and the change
            // callback runs for it.
            Scales = new ObservableCollection<Scale>();
            // This view drives its own rows until an embedding data grid replaces this value.
            // AttachManagedItem gives items this value as their owner, not this.
            MainGanttChartView = this;
            // This is null unless the runtime type implements IScheduleChartView.
            MainScheduleChartView = this as IScheduleChartView;
            MouseDoubleClick += GanttChartView_MouseDoubleClick;
            // DragAssignmentThumb reads the tool tip style from this instance's Resources. A merged
            // dictionary lets a style set there under the same key take precedence.
            var toolTipStyle = TryFindResource(new ComponentResourceKey(typeof(GanttChartView), "StandardToolTipStyle"));
            if (toolTipStyle != null)
                Resources.MergedDictionaries.Add(new ResourceDictionary { { "StandardToolTipStyle", toolTipStyle } });
            // Called directly because the interval keeps its default, which raises no change
            // callback that would start the timer.
            OnCurrentTimeLineUpdateIntervalChanged();
        }

        /// <summary>
        /// Finds the template parts, attaches their handlers, and then manages the items and scales.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The base runs first so that the template's children exist before GetTemplateChild
            // looks for them.
            base.OnApplyTemplate();
            // Every part is optional: as yields null for a missing or mistyped part, and each use
            // below checks for null.
            scrollViewer = GetTemplateChild("ScrollViewer") as ScrollViewer;
            headerScrollViewer = GetTemplateChild("HeaderScrollViewer") as ScrollViewer;
            ContentElement = GetTemplateChild("ContentElement") as FrameworkElement;
            var increaseTimelinePageButton = GetTemplateChild("IncreaseTimelinePageButton") as ButtonBase;
            // A missing button only means that no handler is attached for it.
            if (increaseTimelinePageButton != null)
                increaseTimelinePageButton.Click += IncreaseTimelinePageButton_Click;
            var decreaseTimelinePageButton = GetTemplateChild("DecreaseTimelinePageButton") as ButtonBase;
            if (decreaseTimelinePageButton != null)
                decreaseTimelinePageButton.Click += DecreaseTimelinePageButton_Click;
            // Cleared first so that, when a later template has no scroll viewer, no parts of an
            // earlier template are left behind.
            scrollContentPresenter = null;
            verticalScrollBar = null;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                // The scroll bars and the content presenter are parts of the scroll viewer's own
                // template, which is applied here so that they can be found.
                scrollViewer.ApplyTemplate();
                // The PART_ names are those of the standard ScrollViewer template. A custom scroll
                // viewer template that lacks them leaves these null.
                scrollContentPresenter = scrollViewer.Template.FindName("PART_ScrollContentPresenter", scrollViewer) as ScrollContentPresenter;
                if (scrollContentPresenter != null)
                    scrollContentPresenter.SizeChanged += ScrollContentPresenter_SizeChanged;
                verticalScrollBar = scrollViewer.Template.FindName("PART_VerticalScrollBar", scrollViewer) as ScrollBar;
                if (verticalScrollBar != null)
                    verticalScrollBar.ValueChanged += VerticalScrollBar_ValueChanged;
                var horizontalScrollBar = scrollViewer.Template.FindName("PART_HorizontalScrollBar", scrollViewer) as ScrollBar;
                if (horizontalScrollBar != null)
                    horizontalScrollBar.ValueChanged += HorizontalScrollBar_ValueChanged;
            }
            // The flag is raised before the three calls below, so any code they run already sees
            // the template as applied.
            isTemplateApplied = true;
            // The width follows the timeline page, which may still have its default value and so
            // never have raised a change.
            UpdateComputedWidth();
            // Items are managed before the scales are updated, so the scales are built after the
            // managed items are in place.
            UpdateManagedItems();
            UpdateScales();
        }

        /// <summary>
        /// Gets the main scroll viewer template part.
        /// </summary>
        internal ScrollViewer ScrollViewer { get { return scrollViewer; } }

        /// <summary>
        /// Gets the content presenter of the main scroll viewer.
        /// </summary>
        internal ScrollContentPresenter ScrollContentPresenter { get { return scrollContentPresenter; } }

        /// <summary>
        /// Gets the vertical scroll bar of the main scroll viewer.
        /// </summary>
        internal ScrollBar VerticalScrollBar { get { return verticalScrollBar; } }

        /// <summary>
        /// Gets the chart content element template part, the reference for mouse positions.
        /// </summary>
        internal FrameworkElement ContentElement { get; private set; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the items of the view. They are presented through a <see cref="GanttChartItemCollection"/> set as ItemsSource, in the background when IsAsyncPresentationEnabled applies.
        /// </summary>
        public new ObservableCollection<GanttChartItem> Items { get { return (ObservableCollection<GanttChartItem>)GetValue(ItemsProperty); } set { SetValue(ItemsProperty, value); } }
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered for GanttChartView, so the cast only fails for an
            // unexpected sender. The event arguments are not used, because UpdateItemsSource finds
            // the old collection in originalItems.
            GanttChartView view = d as GanttChartView;
            if (view == null)
                return;
            view.UpdateItemsSource();
        }

        /// <summary>
        /// Gets or sets the height of an item (row). NaN leaves the rows without height.
        /// </summary>
        public double ItemHeight { get { return (double)GetValue(ItemHeightProperty); } set { SetValue(ItemHeightProperty, value); } }

        /// <summary>
        /// Gets or sets the height of the header above the items.
        /// </summary>
        public double HeaderHeight { get { return (double)GetValue(HeaderHeightProperty); } set { SetValue(HeaderHeightProperty, value); } }

        /// <summary>
        /// Gets or sets the header height given to scales whose own HeaderHeight is not set.
        /// </summary>
        public double ScaleHeaderHeight { get { return (double)GetValue(ScaleHeaderHeightProperty); } set { SetValue(ScaleHeaderHeightProperty, value); } }

        /// <summary>
        /// Gets the effective height of the item rows area. It's being used by the template.
        /// </summary>
        public double ComputedHeight { get { return (double)GetValue(ComputedHeightProperty); } set { SetValue(ComputedHeightProperty, value); } }

        /// <summary>
        /// Gets the number of displayed rows.
        /// </summary>
        public int ActualDisplayRowCount { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the items' own heights are applied to their rows.
        /// </summary>
        public bool AreIndividualItemHeightsApplied { get { return (bool)GetValue(AreIndividualItemHeightsAppliedProperty); } set { SetValue(AreIndividualItemHeightsAppliedProperty, value); } }

        /// <summary>
        /// Gets or sets a value indicating whether the items' own appearance settings (such as backgrounds) are applied to their rows.
        /// </summary>
        public bool AreIndividualItemAppearanceSettingsApplied { get { return (bool)GetValue(AreIndividualItemAppearanceSettingsAppliedProperty); } set { SetValue(AreIndividualItemAppearanceSettingsAppliedProperty, value); } }

        /// <summary>
        /// Gets or sets the maximum width of the display area and the maximum horizontal scroll offset.
        /// </summary>
        public double MaxSizeExtent { get { return (double)GetValue(MaxSizeExtentProperty); } set { SetValue(MaxSizeExtentProperty, value); } }

        /// <summary>
        /// Gets or sets the number format of the lags in predecessor strings; a "/n" suffix counts n hours for each unit.
        /// </summary>
        public string PredecessorsStringLagFormat { get { return (string)GetValue(PredecessorsStringLagFormatProperty); } set { SetValue(PredecessorsStringLagFormatProperty, value); } }

        /// <summary>
        /// Gets or sets the number of hours in a lag unit of predecessor strings.
        /// </summary>
        public double PredecessorsStringLagScale { get { return (double)GetValue(PredecessorsStringLagScaleProperty); } set { SetValue(PredecessorsStringLagScaleProperty, value); } }

        /// <summary>
        /// Gets or sets the view whose items drive the rows: this view, or the data grid that embeds it.
        /// </summary>
        internal IGanttChartView MainGanttChartView { get; set; }

        /// <summary>
        /// Gets or sets the schedule chart view that this view serves, or null.
        /// </summary>
        internal IScheduleChartView MainScheduleChartView { get; set; }

        /// <summary>
        /// Gets or sets whether PushUndoOperation records changes; cleared only while a replay on the data grid's items runs.
        /// </summary>
        internal bool AllowPushUndoOperations { get; set; } = true;

        #endregion

        #region Items source

        /// <summary>
        /// Wraps Items into a new GanttChartItemCollection set as ItemsSource. Above
        /// IsAsyncPresentationEnabledMinCount items, when IsAsyncPresentationEnabled, the items are
        /// added in pages of IsAsyncPresentationEnabledPageSize, one page per background dispatcher
        /// pass, between AsyncPresentationStarted and AsyncPresentationCompleted.
        /// </summary>
        private void UpdateItemsSource()
        {
            // A presentation still running for the previous Items is stopped. Its tick handler
            // keeps the earlier collection it captured.
            if (asyncTimer != null)
                asyncTimer.Stop();
            // Resetting to -1 tells OriginalItems_CollectionChanged that no presentation is in
            // progress.
            isAsyncTimerPaused = false;
            asyncItemCount = -1;
            // The collection presented for the previous Items lets go of its items, whose
            // hierarchy, visibility and rows the new one keeps; the view first detaches from it.
            var previousItems = originalItems != null ? ItemsSource as GanttChartItemCollection : null;
            ItemsSource = null;
            if (previousItems != null)
                previousItems.Clear();
            // Unsubscribed before originalItems is overwritten, because afterwards the old
            // collection is no longer at hand.
            if (originalItems != null)
                originalItems.CollectionChanged -= OriginalItems_CollectionChanged;
            originalItems = Items;
            // When Items is null nothing is presented, and the view stays unsubscribed.
            if (originalItems == null)
            {
                ItemsSource = null;
                return;
            }
            // Subscribed before the presented collection is filled, so changes made during a
            // background presentation are caught.
            originalItems.CollectionChanged += OriginalItems_CollectionChanged;
            var presentedItems = new GanttChartItemCollection();
            // Both settings are read on each call. Turning IsAsyncPresentationEnabled on later
            // takes effect only when Items is next presented.
            if (IsAsyncPresentationEnabled && originalItems.Count > IsAsyncPresentationEnabledMinCount)
            {
                // The empty collection becomes ItemsSource at once, so the rows appear as pages
                // are added. AsyncPresentationStarted is raised after that.
                asyncItemCount = 0;
                ItemsSource = presentedItems;
                OnAsyncPresentationStarted();
                // At Background priority the ticks run after the dispatcher's higher-priority
                // work, such as input and rendering. The default Interval of TimeSpan.Zero lets
                // each tick come as soon as that work is done.
                asyncTimer = new DispatcherTimer(DispatcherPriority.Background);
                // The lambda captures this call's collection, so each timer only ever fills the
                // collection it was created for.
                asyncTimer.Tick += (sender, e) => PresentNextItems(presentedItems);
                asyncTimer.Start();
                return;
            }
            // On this path the items are added before ItemsSource is set, so the control receives
            // the complete list at once.
            foreach (var item in originalItems)
                presentedItems.Add(item);
            ItemsSource = presentedItems;
        }

        private void PresentNextItems(GanttChartItemCollection presentedItems)
        {
            // The loop reads originalItems.Count on each pass because Items may change between
            // ticks. For example, with 600 items and a page size of 256, the ticks add 256, 256
            // and 88 items, and the third tick ends the presentation.
            for (var i = 0; i < Math.Max(1, IsAsyncPresentationEnabledPageSize) && asyncItemCount < originalItems.Count; i++)
                presentedItems.Add(originalItems[asyncItemCount++]);
            // While items remain, the timer keeps running and the next tick presents the next
            // page.
            if (asyncItemCount < originalItems.Count)
                return;
            asyncTimer.Stop();
            // The counter is reset before the completed event, so handlers already see that no
            // presentation is in progress.
            asyncItemCount = -1;
            OnAsyncPresentationCompleted();
        }

        /// <summary>
        /// Records each insertion and removal in Items for undo, and applies it to the presented
        /// items. While a background presentation runs, only the positions already presented are
        /// applied; the rest are presented by the timer. Other changes present Items again.
        /// </summary>
        private void OriginalItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This is null when ItemsSource is not a GanttChartItemCollection. The changes are
            // then still reported for undo but mirrored nowhere.
            var presentedItems = ItemsSource as GanttChartItemCollection;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each new item is reported before it is mirrored. For example, while 100 of
                    // 300 items are presented, an insertion at 50 is shown and the count becomes
                    // 101, so the timer goes on with the item that was at 100. An insertion at 100
                    // or later is not shown now; the timer reaches it later.
                    for (var i = 0; i < e.NewItems.Count; i++)
                    {
                        var index = e.NewStartingIndex + i;
                        var item = (GanttChartItem)e.NewItems[i];
                        OnItemInserted(index, item);
                        if (presentedItems != null && (asyncItemCount < 0 || index < asyncItemCount))
                        {
                            presentedItems.Insert(index, item);
                            if (asyncItemCount >= 0)
                                asyncItemCount++;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Each removed item was at the starting index when it was removed.
                    foreach (GanttChartItem item in e.OldItems)
                    {
                        // Reported for undo whether or not the item had been presented yet.
                        OnItemRemoving(e.OldStartingIndex, item);
                        // Removal follows the same rule as insertion. For example, with 100 items
                        // presented, a removal at 30 is shown and the count drops to 99. A removal
                        // at 150 changes only Items.
                        if (presentedItems != null && (asyncItemCount < 0 || e.OldStartingIndex < asyncItemCount))
                        {
                            presentedItems.RemoveAt(e.OldStartingIndex);
                            if (asyncItemCount >= 0)
                                asyncItemCount--;
                        }
                    }
                    break;
                // Presented items are recorded at index 0, as if each one were removed from the
                // front in turn.
                default:
                    // Replace and Move are recorded as a removal and an insertion. A Reset (Clear)
                    // reports no old items, so the presented ones are recorded when all were presented.
                    if (e.OldItems != null)
                        foreach (GanttChartItem item in e.OldItems)
                            OnItemRemoving(e.OldStartingIndex, item);
                    else if (presentedItems != null && asyncItemCount < 0)
                        foreach (var item in presentedItems)
                            OnItemRemoving(0, item);
                    if (e.NewItems != null)
                        for (var i = 0; i < e.NewItems.Count; i++)
                            OnItemInserted(e.NewStartingIndex + i, (GanttChartItem)e.NewItems[i]);
                    // The whole presented collection is rebuilt from Items. This must come after
                    // the loop above, because UpdateItemsSource clears the collection that the
                    // loop reads.
                    UpdateItemsSource();
                    break;
            }
        }

        #endregion

        #region Managed item joins

        /// <summary>
        /// Called for each item that becomes managed: sets its owner view and forwards its property
        /// and collection changes.
        /// </summary>
        private void AttachManagedItem(GanttChartItem item)
        {
            // The item gets MainGanttChartView as its owner, which may be an embedding data grid
            // and not this view. DetachManagedItem leaves this owner as it is.
            item.GanttChartView = MainGanttChartView;
            item.PropertyChanged += Item_PropertyChanged;
            AttachItemCollections(item);
        }

        private void DetachManagedItem(GanttChartItem item)
        {
            item.PropertyChanged -= Item_PropertyChanged;
            DetachItemCollections(item);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = (GanttChartItem)sender;
            // When Predecessors is replaced, the old collection found in the dictionary is
            // unsubscribed and the new one is subscribed.
            if (e.PropertyName == "Predecessors")
            {
                DetachItemCollections(item);
                AttachItemCollections(item);
            }
            // A height change matters only while individual heights are applied; otherwise every
            // row has ItemHeight.
            if (e.PropertyName == "ItemHeight" && AreIndividualItemHeightsApplied)
                RefreshHeight();
            // The change is forwarded after the view's own handling, so the handler already sees
            // the new subscriptions.
            OnItemPropertyChanged(sender, e);
        }

        private void AttachItemCollections(GanttChartItem item)
        {
            // A null or non-observable Predecessors leaves the item without an entry and without a
            // subscription.
            var predecessors = item.Predecessors as INotifyCollectionChanged;
            if (predecessors == null)
                return;
            predecessors.CollectionChanged += ItemCollection_CollectionChanged;
            // Records exactly the collection that was subscribed, so detaching later unsubscribes
            // that one.
            managedItemCollections[item] = predecessors;
        }

        private void DetachItemCollections(GanttChartItem item)
        {
            INotifyCollectionChanged predecessors;
            // An item without an entry has no subscription, so there is nothing to undo.
            if (!managedItemCollections.TryGetValue(item, out predecessors))
                return;
            predecessors.CollectionChanged -= ItemCollection_CollectionChanged;
            managedItemCollections.Remove(item);
        }

        private void ItemCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The sender here is the Predecessors collection, not the item that owns it.
            OnItemCollectionChanged(sender, e);
        }

        /// <summary>
        /// Restarts the delayed height refresh, so a burst of row height changes is applied once,
        /// 0.25 seconds after the last one (or at once by the next vertical scroll).
        /// </summary>
        private void RefreshHeight()
        {
            // The timer is created the first time it is needed and reused after that.
            if (refreshHeightTimer == null)
            {
                refreshHeightTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.25) };
                // Stopping inside the tick makes the timer fire once per restart.
                refreshHeightTimer.Tick += (sender, e) => { refreshHeightTimer.Stop(); RefreshHeightInternal(); };
            }
            // Stop followed by Start restarts the countdown. Calls at 0, 0.1 and 0.2 seconds
            // therefore give a single refresh at 0.45 seconds.
            refreshHeightTimer.Stop();
            refreshHeightTimer.Start();
        }

        #endregion
    }
}
