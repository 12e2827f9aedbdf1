using DalvoZa.Windows.Controls.Pert;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Provides a visual component that can be used to render Gantt chart data provided by an <see cref="GanttChartView.ItemsSource"/> source.
    /// </summary>
    public partial class GanttChartView : System.Windows.Controls.ItemsControl, IGanttChartView
    {
        #region Folds
        /// <summary>
        /// Provides a visual element that will be applied behind an item (row) and all its cells.
        /// </summary>
        public class ItemAdorner
        {
            /// <summary>
            /// Returns the adorner height (this is the same as the host item/row height).
            /// </summary>
            public double Height { get; internal set; }

            /// <summary>
            /// Returns the adorner Background.
            /// </summary>
            public Brush Background { get; internal set; }

            /// <summary>
            /// Returns the item separator line stroke.
            /// </summary>
            public Brush ItemSeparatorLineStroke { get; internal set; }

            /// <summary>
            /// Returns the item separator line stroke thickness.
            /// </summary>
            public Thickness ItemSeparatorLineStrokeThickness { get; internal set; }
        }

        /// <summary>
        /// Provides a visual element that will be used to highlight a background of non working intervals within an item timeline cell (row).
        /// </summary>
        public class ItemNonworkingHighlight
        {
            /// <summary>
            /// Gets the Gantt chart view owner.
            /// </summary>
            public GanttChartView GanttChartView { get; internal set; }

            /// <summary>
            /// Gets or sets the opacity used when highlighting non working times.
            /// </summary>
            public double Opacity { get; internal set; }

            /// <summary>
            /// Returns the highlight height (this is the same as the host item timeline row height).
            /// </summary>
            public double Height { get; internal set; }

            /// <summary>
            /// Returns the intervals that are to be highlighted.
            /// </summary>
            public List<ItemNonworkingHighlightInterval> Intervals { get; internal set; }
        }

        /// <summary>
        /// Provides a visual element that will be used to highlight an interval with an exact location within an item timeline cell (row).
        /// </summary>
        public class ItemNonworkingHighlightInterval
        {
            /// <summary>
            /// Returns the parent highlight.
            /// </summary>
            public ItemNonworkingHighlight Highlight { get; internal set; }

            /// <summary>
            /// Gets the Gantt chart view owner.
            /// </summary>
            public GanttChartView GanttChartView { get { return Highlight == null ? null : Highlight.GanttChartView; } }

            /// <summary>
            /// Returns the interval height (this is the same as the host item timeline row height).
            /// </summary>
            public double Height { get { return Highlight == null ? double.NaN : Highlight.Height; } }

            /// <summary>
            /// Returns the highlight left location on the timeline, using default time unit.
            /// </summary>
            public double Left { get; internal set; }

            /// <summary>
            /// Returns the highlight width on the timeline, using default time unit.
            /// </summary>
            public double Width { get; internal set; }

            /// <summary>
            /// Returns the height of the bar that should be highlighted.
            /// </summary>
            public double BarHeight { get; internal set; }

            /// <summary>
            /// Returns the top location of the bar that should be highlighted within the item timeline cell (row).
            /// </summary>
            public double BarTop { get; internal set; }
        }

        /// <summary>
        /// Provides data for the event raised when a shape of a predecessor dependency line is being created asynchronously.
        /// </summary>
        public class CreatingDependencyLineEventArgs : EventArgs
        {
            /// <summary>
            /// Returns the <see cref="GanttChartItem"/> having the <see cref="PredecessorItem"/> to be located. 
            /// This can be used to identify the successor anchor of the predecessor dependency line to be created.
            /// </summary>
            public GanttChartItem GanttChartItem { get; set; }

            /// <summary>
            /// Returns the <see cref="PredecessorItem"/> to be located. 
            /// This can be used to identify the predecessor anchor of the predecessor dependency line to be created.
            /// </summary>
            public PredecessorItem PredecessorItem { get; set; }
        }
        #endregion

        #region Classes defined for link completing event args detection
        /// <summary>
        /// This is the base record for edits tracked during linking. It stamps each change with the
        /// local time it was created, and IsLinked marks whether it has been tied to a linking
        /// operation.
        /// </summary>
        internal class Change
        {
            internal bool IsLinked;
            internal DateTime DateTime = DateTime.Now;
        }

        internal class ItemInsertion : Change
        {
            public IList Collection { get; set; }
            public int Index { get; set; }
            public object Item { get; set; }
        }

        internal class ItemRemoval : Change
        {
            public IList Collection { get; set; }
            public int Index { get; set; }
            public object Item { get; set; }
        }

        internal class ItemPropertyChange : Change
        {
            public DependencyObject Item { get; set; }
            public DependencyProperty Property { get; set; }
            public object OldValue { get; set; }
            public object NewValue { get; set; }
        }

        /// <summary>
        /// This marker change has no payload and only records that a linking operation completed.
        /// </summary>
        internal class LinkingCompleted : Change { }
        #endregion

        #region Printing
        /// <summary>
        /// Provides data for custom printing presenters defined using <see cref="PrintingTemplate"/>.
        /// </summary>
        public class PrintingPage
        {
            /// <summary>
            /// Gets the printing page owner, which is the exported <see cref="GanttChartView"/>.
            /// </summary>
            public FrameworkElement Owner { get; internal set; }
            /// <summary>
            /// Gets the data context that should be applied to the <see cref="Content"/> presenter to iterate through exported GanttChartView Items and ItemsSource.
            /// When a <see cref="HorizontalPageCount"/> or <see cref="VerticalPageCount"/> is greater than 1, it is recommended to limit the iteration data source
            /// using <see cref="IncludedTimelineStart"/>, <see cref="IncludedTimelineFinish"/>, and <see cref="IncludedHeight"/> 
            /// in order to avoid repeating parts of the source that are included on multiple pages.
            /// </summary>
            public object DataContext { get; internal set; }
            /// <summary>
            /// Gets the printing page content.
            /// </summary>
            public FrameworkElement Content { get; internal set; }
            /// <summary>
            /// Gets the page index, starting at 1 for the first page.
            /// </summary>
            public int PageIndex { get; internal set; }
            /// <summary>
            /// Gets the page count.
            /// </summary>
            public int PageCount { get; internal set; }
            /// <summary>
            /// Gets the horizontal page index, starting at 1 for the leftmost page.
            /// </summary>
            public int HorizontalPageIndex { get; internal set; }
            /// <summary>
            /// Gets the horizontal page count.
            /// </summary>
            public int HorizontalPageCount { get; internal set; }
            /// <summary>
            /// Gets the vertical page index, starting at 1 for the topmost page.
            /// </summary>
            public int VerticalPageIndex { get; internal set; }
            /// <summary>
            /// Gets the vertical page count.
            /// </summary>
            public int VerticalPageCount { get; internal set; }
        }

        /// <summary>
        /// Provides printing services for a GanttChartView control.
        /// </summary>
        public class DocumentPaginator : System.Windows.Documents.DocumentPaginator
        {
            /// <summary>
            /// Initializes a new instance of this type, using a GanttChartView control for providing printing services. 
            /// </summary>
            /// <param name="control">The Gantt chart view control exposed by the returned printing object.</param>
            public DocumentPaginator(GanttChartView control)
            {
                this.control = control;
            }

            /// <summary>
            /// Gets the control exposed by this document paginator.
            /// </summary>
            public GanttChartView Control
            {
                get { return control; }
            }

            /// <summary>
            /// Gets or sets the size of the document page being paginated.
            /// </summary>
            public override Size PageSize { get; set; }

            /// <summary>
            /// Gets the number of pages in a document.
            /// </summary>
            public override int PageCount
            {
                get
                {
                    Size viewportSize = PageSize;
                    // An invisible presenter is laid out with PrintingTemplate around an empty
                    // Border. This lets the space the template leaves for chart content be
                    // measured after its headers, footers and margins are taken out.
                    var headerHeightPresenter = new ContentPresenter { Content = new PrintingPage { Owner = Control, DataContext = Control.DataContext, Content = new Border() }, ContentTemplate = Control.PrintingTemplate, Width = PageSize.Width, Height = PageSize.Height, Opacity = 0, IsHitTestVisible = false };
                    headerHeightPresenter.Measure(PageSize);
                    headerHeightPresenter.Arrange(new Rect(PageSize));
                    headerHeightPresenter.UpdateLayout();
                    // From here on, the viewport is the render size of the template's content
                    // area, not the whole page size.
                    viewportSize = ((PrintingPage)headerHeightPresenter.Content).Content.RenderSize;
                    // Without individual item heights, the usable height below the header is cut
                    // down to a whole number of rows, so a row is never split across two pages.
                    // Math.IEEERemainder rounds to the nearest quotient and can return a negative
                    // value. With a height of 500, a header of 50 and an ItemHeight of 22, it
                    // gives 450 - 21*22 = -12, and adding ItemHeight turns that into 10.
                    double remainderHeight = Control.AreIndividualItemHeightsApplied ? 0 : Math.IEEERemainder(viewportSize.Height - Control.HeaderHeight, Control.ItemHeight);
                    // A negative IEEE remainder is moved into the range [0, ItemHeight), so the
                    // usable height is rounded down to whole rows and never up.
                    if (remainderHeight < 0)
                        remainderHeight += Control.ItemHeight;
                    double limitedViewportHeight = viewportSize.Height - remainderHeight;
                    // Both dimensions are kept at least 1, so a tiny page or a header taller than
                    // the page never gives a zero or negative viewport to the export length
                    // calculations.
                    var limitedViewportSize = new Size(Math.Max(1, viewportSize.Width), Math.Max(1, limitedViewportHeight));
                    // The page count is the number of vertical bands times the number of
                    // horizontal bands. This must use the same limited viewport size as GetPage,
                    // or page numbers would point to the wrong tiles.
                    return Control.GetExportVerticalLength(limitedViewportSize) * Control.GetExportHorizontalLength(limitedViewportSize);
                }
            }

            /// <summary>
            /// Gets a description of the document being paginated.
            /// </summary>
            public override IDocumentPaginatorSource Source { get { return null; } }

            /// <summary>
            /// When overridden in a derived class, makes asynchronous paginator calls to determine if <see cref="PageCount"/> is an accurate number.
            /// </summary>
            public override bool IsPageCountValid { get { return true; } }

            /// <summary>
            /// Returns the <see cref="DocumentPage"/> for the specified page number.
            /// </summary>
            /// <param name="pageNumber">The zero-based page number of the document that is needed.</param>
            public override DocumentPage GetPage(int pageNumber)
            {
                Size viewportSize = PageSize;
                // The template content area is measured again, the same way as in PageCount, so
                // every page uses the same tile size that the page count was based on.
                var headerHeightPresenter = new ContentPresenter { Content = new PrintingPage { Owner = Control, DataContext = Control.DataContext, Content = new Border() }, ContentTemplate = Control.PrintingTemplate, Width = PageSize.Width, Height = PageSize.Height, Opacity = 0, IsHitTestVisible = false };
                headerHeightPresenter.Measure(PageSize);
                headerHeightPresenter.Arrange(new Rect(PageSize));
                headerHeightPresenter.UpdateLayout();
                viewportSize = ((PrintingPage)headerHeightPresenter.Content).Content.RenderSize;

                // A negative page number gives a missing page instead of indexing the export.
                if (pageNumber < 0)
                    return DocumentPage.Missing;
                double remainderHeight = Control.AreIndividualItemHeightsApplied ? 0 : Math.IEEERemainder(viewportSize.Height - Control.HeaderHeight, Control.ItemHeight);
                if (remainderHeight < 0)
                    remainderHeight += Control.ItemHeight;
                double limitedViewportHeight = viewportSize.Height - remainderHeight;
                var limitedViewportSize = new Size(Math.Max(1, viewportSize.Width), Math.Max(1, limitedViewportHeight));
                int verticalLength = Control.GetExportVerticalLength(limitedViewportSize);
                int horizontalLength = Control.GetExportHorizontalLength(limitedViewportSize);
                // Pages are numbered row by row. With 3 horizontal bands, page 4 is vertical band
                // 1 and horizontal band 1, so it is the second band down and the second across.
                int vertical = pageNumber / horizontalLength;
                int horizontal = pageNumber % horizontalLength;
                // A page number past the last tile, pageNumber >= vertical * horizontal, gives a
                // missing page.
                if (vertical >= verticalLength || horizontal >= horizontalLength)
                    return DocumentPage.Missing;
                // The tile is rendered at 192 DPI, twice the 96 DPI WPF unit, so the printed chart
                // comes out sharper than screen resolution.
                BitmapSource image = Control.GetExportBitmapSource(limitedViewportSize, vertical, horizontal, 192);
                // The PrintingPage indexes are 1-based for template bindings, while pageNumber and
                // the tile coordinates are 0-based.
                var page = new PrintingPage { Owner = Control, DataContext = Control.DataContext, Content = new Border { Child = new Image { Source = image, VerticalAlignment = VerticalAlignment.Top } }, PageIndex = pageNumber + 1, PageCount = verticalLength * horizontalLength, HorizontalPageIndex = horizontal + 1, HorizontalPageCount = horizontalLength, VerticalPageIndex = vertical + 1, VerticalPageCount = verticalLength };
                var presenter = new ContentPresenter { ContentTemplate = Control.PrintingTemplate, Content = page, HorizontalAlignment = HorizontalAlignment.Left };
                presenter.Measure(PageSize);
                presenter.Arrange(new Rect(PageSize));
                presenter.UpdateLayout();
                // The page uses the presenter's render size for both the bleed box and the content
                // box, while PageSize sets the page itself.
                return new DocumentPage(presenter, PageSize, new Rect(presenter.RenderSize), new Rect(presenter.RenderSize));
            }
            private GanttChartView control;
        }
        #endregion

        #region Data adapters
        // Activity data adapter from GanttChartItem to IActivityItem
        // Warning: do not use it externally as the content should be recreated every time, as it is read as its string result, which for complex objects and tasks may be different when obtained at different time
        private class ActivityItem : PertChartView.IActivityItem, NetworkDiagramView.IActivityItem
        {
            /// <summary>
            /// Instances are created only through Get, so each task has a single adapter.
            /// </summary>
            private ActivityItem(GanttChartItem task)
            {
                this.task = task;
            }

            /// <summary>
            /// A null task maps to null. Otherwise the adapter cached for that task is returned, so
            /// repeated lookups, such as from Parent and Predecessors, give the same object, and
            /// reference comparisons in the diagram views hold.
            /// </summary>
            public static ActivityItem Get(GanttChartItem task)
            {
                if (task == null)
                    return null;
                if (!activityCache.ContainsKey(task))
                    activityCache.Add(task, new ActivityItem(task));
                return activityCache[task];
            }
            /// <summary>
            /// This static cache is shared by all instances and keeps tasks alive until ClearCache
            /// is called. Its Dictionary is not synchronized, so it should be used only from one
            /// thread, such as the UI thread.
            /// </summary>
            private static Dictionary<GanttChartItem, ActivityItem> activityCache = new Dictionary<GanttChartItem, ActivityItem>();

            public static void ClearCache() { activityCache.Clear(); }

            /// <summary>
            /// Content is read as a string each time it is accessed, so the result follows the
            /// task's current Content.
            /// </summary>
            public string Content { get { return task.Content == null ? null : task.Content.ToString(); } }
            public int Indentation { get { return task.Indentation; } }
            public bool HasChildren { get { return task.HasChildren; } }
            public ActivityItem Parent { get { return task.Parent == null ? null : Get(task.Parent); } }
            PertChartView.IActivityItem PertChartView.IActivityItem.Parent { get { return Parent; } }
            NetworkDiagramView.IActivityItem NetworkDiagramView.IActivityItem.Parent { get { return Parent; } }
            public DateTime Start { get { return task.Start; } }
            public DateTime Finish { get { return task.Finish; } }
            public TimeSpan Effort { get { return task.Effort; } }
            public bool IsMilestone { get { return task.IsMilestone; } }
            public IEnumerable<ActivityItem> Predecessors
            {
                // Only finish-to-start links with an assigned item are exposed. Other dependency
                // types and unresolved links are dropped, because the PERT and network diagrams
                // take only plain precedence. A null Predecessors collection stays null rather
                // than becoming empty.
                get { return task.Predecessors == null ? null : task.Predecessors.Where(p => p.Item != null && p.DependencyType == DependencyType.FinishStart).Select(p => Get(p.Item)); }
            }
            IEnumerable<PertChartView.IActivityItem> PertChartView.IActivityItem.Predecessors
            {
                // This is the same filtered sequence, typed for each diagram interface. The cast
                // always succeeds, because ActivityItem implements both interfaces.
                get { return Predecessors == null ? null : Predecessors.Select(p => p as PertChartView.IActivityItem); }
            }
            IEnumerable<NetworkDiagramView.IActivityItem> NetworkDiagramView.IActivityItem.Predecessors
            {
                get { return Predecessors == null ? null : Predecessors.Select(p => p as NetworkDiagramView.IActivityItem); }
            }
            public string AssignmentsContent { get { return task.AssignmentsContent == null ? null : task.AssignmentsContent.ToString(); } }

            private GanttChartItem task;
            public object SourceItem { get { return task; } }
        }
        #endregion

        #region MS Project XML serializer
        /// <summary>
        /// Provides serialization and de-serialization services for Microsoft Project XML data.
        /// </summary>
        public partial class ProjectXmlSerializer
        {
            #region Initialization
            /// <summary>
            /// Initializes a new instance of the <see cref="ProjectXmlSerializer"/> class and associates it with the specified <see cref="GanttChartView"/> control.
            /// </summary>
            /// <param name="control">The control that is to be associated with the new serializer.</param>
            public ProjectXmlSerializer(GanttChartView control) : this((IGanttChartView)control, null) { }

            /// <summary>
            /// Initializes a new instance of the <see cref="ProjectXmlSerializer"/> class and associates it with the specified <see cref="GanttChartView"/> control.
            /// </summary>
            /// <param name="control">The control that is to be associated with the new serializer.</param>
            /// <param name="assignableResources">Specifies the resource names that are to be imported from the specified stream.</param>
            public ProjectXmlSerializer(GanttChartView control, IList<string> assignableResources) : this((IGanttChartView)control, assignableResources) { }

            /// <summary>
            /// Both public constructors lead here. The assignableResources list may be null.
            /// </summary>
            internal ProjectXmlSerializer(IGanttChartView control, IList<string> assignableResources)
            {
                this.control = control;
                this.assignableResources = assignableResources;
            }

            /// <summary>
            /// The default templates are set once per AppDomain. Because the template properties
            /// are static, a change made through their setters affects every serializer instance.
            /// </summary>
            static ProjectXmlSerializer()
            {
                // Placeholders in braces are swapped for project data during serialization. A
                // template that is changed must keep the placeholders it needs, and each one must
                // stay where well-formed XML results once its value is filled in.
                ProjectXmlTemplate =
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
                    "                    <Project xmlns=\"http://schemas.microsoft.com/project\">\r\n" +
                    "                        <SaveVersion>14</SaveVersion>\r\n" +
                    "                        <ScheduleFromStart>1</ScheduleFromStart>\r\n" +
                    "                        <StartDate>{ProjectStart}</StartDate>\r\n" +
                    "                        <DefaultStartTime>{DayStart}</DefaultStartTime>\r\n" +
                    "                        <DefaultFinishTime>{DayFinish}</DefaultFinishTime>\r\n" +
                    "                        <MinutesPerDay>{MinutesPerDay}</MinutesPerDay>\r\n" +
                    "                        <MinutesPerWeek>{MinutesPerWeek}</MinutesPerWeek>\r\n" +
                    "                        <DurationFormat>7</DurationFormat>\r\n" +
                    "                        <WorkFormat>2</WorkFormat>\r\n" +
                    "                        <CalendarUID>1</CalendarUID>\r\n" +
                    "                        <Calendars>\r\n" +
                    "                            <Calendar>\r\n" +
                    "                                <UID>1</UID>\r\n" +
                    "                                <Name>Standard</Name>\r\n" +
                    "                                <IsBaseCalendar>1</IsBaseCalendar>\r\n" +
                    "                                <BaseCalendarUID>-1</BaseCalendarUID>\r\n" +
                    "                                <WeekDays>\r\n" +
                    "                                    {ScheduleWeekDays}\r\n" +
                    "                                </WeekDays>\r\n" +
                    "                            </Calendar>\r\n" +
                    "                        </Calendars>\r\n" +
                    "                        <Tasks>\r\n" +
                    "                            {Tasks}\r\n" +
                    "                        </Tasks>\r\n" +
                    "                        <Resources>\r\n" +
                    "                            {Resources}\r\n" +
                    "                        </Resources>\r\n" +
                    "                        <Assignments>\r\n" +
                    "                            {Assignments}\r\n" +
                    "                        </Assignments>\r\n" +
                    "                    </Project>";
                // One WeekDay element is produced per day. {WorkingTimes} is filled from
                // ScheduleDayWorkingTimesXmlTemplate.
                ScheduleWeekDayXmlTemplate =
                    "<WeekDay>\r\n" +
                    "                        <DayType>{DayNumber}</DayType>\r\n" +
                    "                        <DayWorking>{IsWorkingDay}</DayWorking>\r\n" +
                    "                        {WorkingTimes}\r\n" +
                    "                    </WeekDay>";
                ScheduleDayWorkingTimesXmlTemplate =
                    "<WorkingTimes>\r\n" +
                    "                        <WorkingTime>\r\n" +
                    "                            <FromTime>{FromTime}</FromTime>\r\n" +
                    "                            <ToTime>{ToTime}</ToTime>\r\n" +
                    "                        </WorkingTime>\r\n" +
                    "                    </WorkingTimes>";
                // UID and ID both come from {Index}, so a task's index also serves as its
                // identifier for {PredecessorIndex} and {TaskIndex} references.
                TaskXmlTemplate =
                    "<Task>\r\n" +
                    "                        <UID>{Index}</UID>\r\n" +
                    "                        <ID>{Index}</ID>\r\n" +
                    "                        <Active>1</Active>\r\n" +
                    "                        <Name>{Content}</Name>\r\n" +
                    "                        <Manual>0</Manual>\r\n" +
                    "                        <IsNull>0</IsNull>\r\n" +
                    "                        <OutlineLevel>{Indentation}</OutlineLevel>\r\n" +
                    "                        <Priority>500</Priority>\r\n" +
                    "                        <Start>{Start}</Start>\r\n" +
                    "                        <Finish>{Finish}</Finish>\r\n" +
                    "                        <Duration>{Duration}</Duration>\r\n" +
                    "                        <DurationFormat>7</DurationFormat>\r\n" +
                    "                        <Work>{Effort}</Work>\r\n" +
                    "                        <ActualDuration>{CompletedDuration}</ActualDuration>\r\n" +
                    "                        <ActualWork>{CompletedEffort}</ActualWork>\r\n" +
                    "                        <RemainingWork>{RemainingEffort}</RemainingWork>\r\n" +
                    "                        <Milestone>{IsMilestone}</Milestone>\r\n" +
                    "                        <Summary>{IsSummary}</Summary>\r\n" +
                    "                        <FixedCost>0</FixedCost>\r\n" +
                    "                        <FixedCostAccrual>3</FixedCostAccrual>\r\n" +
                    "                        <PercentComplete>{Completion}</PercentComplete>\r\n" +
                    "                        <Cost>{Cost}</Cost>\r\n" +
                    "                        <ConstraintType>0</ConstraintType>\r\n" +
                    "                        {ConstraintDefinition}\r\n" +
                    "                        <CalendarUID>-1</CalendarUID>\r\n" +
                    "                        <IgnoreResourceCalendar>0</IgnoreResourceCalendar>\r\n" +
                    "                        {PredecessorLinks}\r\n" +
                    "                    </Task>";
                // Links refer to predecessors by the same {Index} value that is written into the
                // Task UID.
                PredecessorXmlTemplate =
                    "<PredecessorLink>\r\n" +
                    "                        <PredecessorUID>{PredecessorIndex}</PredecessorUID>\r\n" +
                    "                        <Type>{DependencyType}</Type>\r\n" +
                    "                        <LinkLag>{Lag}</LinkLag>\r\n" +
                    "                        <LagFormat>5</LagFormat>\r\n" +
                    "                    </PredecessorLink>";
                ResourceXmlTemplate =
                    "<Resource>\r\n" +
                    "                        <UID>{Index}</UID>\r\n" +
                    "                        <ID>{Index}</ID>\r\n" +
                    "                        <Name>{Name}</Name>\r\n" +
                    "                        <Type>1</Type>\r\n" +
                    "                        <IsNull>0</IsNull>\r\n" +
                    "                        <CalendarUID>1</CalendarUID>\r\n" +
                    "                    </Resource>";
                // The assignment UID uses {Indexes}, which is a value separate from the task and
                // resource indexes. It has to stay unique across assignments.
                AssignmentXmlTemplate =
                    "<Assignment>\r\n" +
                    "                        <UID>{Indexes}</UID>\r\n" +
                    "                        <TaskUID>{TaskIndex}</TaskUID>\r\n" +
                    "                        <ResourceUID>{ResourceIndex}</ResourceUID>\r\n" +
                    "                        <Units>{AllocationUnits}</Units>\r\n" +
                    "                        <PercentWorkComplete>{Completion}</PercentWorkComplete>\r\n" +
                    "                        <Start>{Start}</Start>\r\n" +
                    "                        <Finish>{Finish}</Finish>\r\n" +
                    "                        <Work>{Effort}</Work>\r\n" +
                    "                        <ActualWork>{CompletedEffort}</ActualWork>\r\n" +
                    "                        <RemainingWork>{RemainingEffort}</RemainingWork>\r\n" +
                    "                    </Assignment>";
            }

            /// <summary>
            /// Returns the control that was used to initialize this instance.
            /// </summary>
            public IGanttChartView Control { get { return control; } }

            /// <summary>
            /// Gets or sets the XML template that will be used to generate the Project XML data.
            /// Before saving XML data, the template parts are replaced with the actual project data. 
            /// Supported template parameters include {ProjectStart}, {DayStart}, {DayFinish}, {MinutesPerDay}, {MinutesPerWeek}, {ScheduleWeekDays}, {Tasks}, {Resources}, {Assignments}.
            /// </summary>
            public static string ProjectXmlTemplate
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the XML template that will be used to generate the week days schedule.
            /// Supported template parameters include {DayNumber}, {IsWorkingDay}, and {WorkingTimes}.
            /// </summary>
            public static string ScheduleWeekDayXmlTemplate
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the XML template that will be used to generate the day working times schedule.
            /// Supported template parameters include {FromTime} and {ToTime}.
            /// </summary>
            public static string ScheduleDayWorkingTimesXmlTemplate
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the XML template that will be used to generate each task/activity in the Project XML data.
            /// Before saving XML data, the template parts are replaced with the actual task data. 
            /// Supported template parameters include {Index}, {Content}, {Indentation}, {Start}, {Finish}, {Duration}, {CompletedDuration}, {Effort}, {IsSummary}, {IsMilestone}, {Cost}, {Completion}, {CompletedEffort}, {RemainingEffort}, {ConstraintDefinition}, {PredecessorLinks}.
            /// </summary>
            public static string TaskXmlTemplate
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the XML template that will be used to generate each dependency in the Project XML data.
            /// Before saving XML data, the template parts are replaced with the actual dependency data. 
            /// Supported template parameters include {PredecessorIndex}, {DependencyType}, {Lag}.
            /// </summary>
            public static string PredecessorXmlTemplate
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the XML template that will be used to generate each resource unit in the Project XML data.
            /// Before saving XML data, the template parts are replaced with the actual resource data. 
            /// Supported template parameters include {Index}, {Name}.
            /// </summary>
            public static string ResourceXmlTemplate
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the XML template that will be used to generate each assignment in the Project XML data.
            /// Before saving XML data, the template parts are replaced with the actual resource assignment data. 
            /// Supported template parameters include {Indexes}, {TaskIndex}, {ResourceIndex}, {AllocationUnits}, {Completion}, {Start}, {Finish}, {Effort}, {CompletedEffort}, {RemainingEffort}
            /// </summary>
            public static string AssignmentXmlTemplate
            {
                get;
                set;
            }
            #endregion

            /// <summary>
            /// Loads serialized project data from Microsoft Project XML language into the corresponding GanttChartView control.
            /// </summary>
            public void Load(System.IO.Stream projectXmlStream)
            {
                // DTD processing is prohibited and the XmlResolver is null, so an input document
                // cannot expand entities or reach external resources. Whitespace is ignored so
                // that text nodes hold only element content.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
                using (XmlReader reader = XmlReader.Create(projectXmlStream, readerSettings))
                {
                    // XDocument.Load reads from the secure reader instead of the raw stream, so
                    // the settings above apply. The stream is not disposed here, so it stays owned
                    // by the caller.
                    XDocument projectXml = XDocument.Load(reader);
                    Load(projectXml);
                }
            }

            private IGanttChartView control;
            private IList<string> assignableResources;
        }
        #endregion
    }
}
