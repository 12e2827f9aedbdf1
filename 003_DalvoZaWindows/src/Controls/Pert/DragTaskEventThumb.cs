/*
 * Lets a templated Thumb drag a PERT chart event item. The drag-start handler records the pointer
 * offset and moves the item's ContentPresenter container to the top of the Z order. Each drag
 * delta may queue a throttled auto-scroll of the chart's ScrollViewer near a viewport edge, and
 * then maps the item's shifted position to fractional column and row indices. The delta handler
 * and two chained dispatcher callbacks share instance fields, so only one scroll is pending at a
 * time. OnApplyTemplate must find a "Thumb" part before any drag events are handled.
 */
namespace DalvoZa.Windows.Controls.Pert
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;

    /// <summary>
    /// Represents a custom control that uses a templated <see cref="Thumb"/> part and that allows dragging a <see cref="TaskEventPresenter"/> visual element.
    /// </summary>
    public class DragTaskEventThumb : Control
    {
        /// <summary>
        /// Pointer offset inside the thumb at drag start. Each completed auto-scroll subtracts the
        /// distance scrolled from it.
        /// </summary>
        private double originalHorizontalPosition, originalVerticalPosition;
        private double horizontalChange, verticalChange;
        private double originalLeft, originalTop;
        /// <summary>
        /// True from the moment an auto-scroll is queued until its follow-up callback runs; blocks
        /// overlapping scrolls.
        /// </summary>
        private bool isDuringInternalScrollOperation;
        /// <summary>
        /// Static, so the throttle interval is the same for all instances.
        /// </summary>
        private static TimeSpan AutoScrollTimeInterval = TimeSpan.FromSeconds(0.2);
        private DateTime lastInternalScrollOperationTime;

        static DragTaskEventThumb()
        {
            // Points the control at the default style keyed by its own type, whose template
            // provides the "Thumb" part.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DragTaskEventThumb), new FrameworkPropertyMetadata(typeof(DragTaskEventThumb)));
        }

        /// <summary>
        /// Obtains the root visual part created from the style template resource.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Unhook the old thumb before replacing it, so handlers are never left on a discarded
            // part or attached twice.
            if (Thumb != null)
            {
                Thumb.DragDelta -= Thumb_DragDelta;
                Thumb.DragStarted -= Thumb_DragStarted;
            }
            base.OnApplyTemplate();

            // Null when the template has no Thumb named "Thumb", and then no drag handling is
            // attached.
            Thumb = GetTemplateChild("Thumb") as Thumb;
            if (Thumb != null)
            {
                Thumb.DragStarted += Thumb_DragStarted;
                Thumb.DragDelta += Thumb_DragDelta;
            }
        }

        internal Thumb Thumb { get; private set; }

        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Without a PertChartItem context and its PertChartView, the drag is ignored.
            if (!(DataContext is PertChartItem pertChartItem))
                return;

            if (!(pertChartItem.PertChartView is PertChartView pertChartView))
                return;

            originalHorizontalPosition = e.HorizontalOffset;
            originalVerticalPosition = e.VerticalOffset;
            horizontalChange = 0;
            verticalChange = 0;
            originalLeft = pertChartItem.ComputedItemLeft;
            originalTop = pertChartItem.ComputedItemTop;

            // Bring dragged item to top (zero Z-index is default):
            var element = (e.OriginalSource ?? sender) as FrameworkElement;
            // Climb from the hit element to the TaskEventPresenter, then to the ContentPresenter
            // that hosts it. If either is absent, element ends as null.
            while (element != null && !(element is TaskEventPresenter))
            {
                element = VisualTreeHelper.GetParent(element) as FrameworkElement;
            }
            while (element != null && !(element is ContentPresenter))
            {
                element = VisualTreeHelper.GetParent(element) as FrameworkElement;
            }
            if (element == null)
                return;
            // Each drag takes a fresh value from GetNextZIndex, so the item dragged last is drawn
            // over the others.
            Panel.SetZIndex(element, pertChartView.GetNextZIndex());
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The item is taken from Thumb.DataContext rather than this control's context.
            if (!(Thumb.DataContext is PertChartItem pertChartItem))
                return;

            var pertChartView = pertChartItem.PertChartView as PertChartView;
            if (pertChartView == null)
                return;

            horizontalChange = e.HorizontalChange;
            verticalChange = e.VerticalChange;

            var scrollViewer = pertChartView.ScrollViewer;
            var now = DateTime.Now;
            // Throttle: no new scroll while one is pending, or within the interval since the last.
            // A clock that has gone backwards (now < last) also allows a scroll.
            if (!isDuringInternalScrollOperation)
                if (now - lastInternalScrollOperationTime > AutoScrollTimeInterval || now < lastInternalScrollOperationTime)
                {
                    double previousHorizontalOffset, previousVerticalOffset;
                    // Current pointer position: start offset plus the latest change, for example
                    // 15 + 200 = 215.
                    var dx = originalHorizontalPosition + horizontalChange;
                    var dy = originalVerticalPosition + verticalChange;
                    // Half the item height serves as both the edge margin and the scroll distance;
                    // ItemHeight 30 gives 15.
                    double autoScrollStep = pertChartView.ItemHeight / 2; // process half based on tests for a more natural performance
                    Point p = new Point(dx, dy);
                    isDuringInternalScrollOperation = true;
                    this.Dispatcher.BeginInvoke((ThreadStart)delegate ()
                    {
                        previousHorizontalOffset = scrollViewer.HorizontalOffset;
                        previousVerticalOffset = scrollViewer.VerticalOffset;
                        var presenter = pertChartView.ScrollContentPresenter;
                        if (scrollViewer != null && presenter != null)
                        {
                            try
                            {
                                // Puts the point in presenter coordinates to compare it with the
                                // viewport. The four tests are independent, so both axes can
                                // scroll in one pass.
                                GeneralTransform transform = this.TransformToVisual(presenter);
                                p = transform.Transform(p);
                                if (p.X < autoScrollStep)
                                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - autoScrollStep);
                                if (p.X > scrollViewer.ViewportWidth - autoScrollStep)
                                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + autoScrollStep);
                                if (p.Y < autoScrollStep)
                                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - autoScrollStep);
                                if (p.Y > scrollViewer.ViewportHeight - autoScrollStep)
                                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + autoScrollStep);
                            }
                            catch // postpone handling exceptions when rendering engine is unavailable
                            {
                            }
                        }
                        // Runs after the scroll has been applied, so the offset differences
                        // reflect what actually moved; a +15 vertical scroll lowers
                        // originalVerticalPosition by 15.
                        this.Dispatcher.BeginInvoke((ThreadStart)delegate ()
                        {
                            originalHorizontalPosition -= scrollViewer.HorizontalOffset - previousHorizontalOffset;
                            originalVerticalPosition -= scrollViewer.VerticalOffset - previousVerticalOffset;
                            isDuringInternalScrollOperation = false;
                        });
                    });
                    // Records the queue time that the throttle measures from.
                    lastInternalScrollOperationTime = now;
                }

            var newDisplayedLeft = pertChartItem.ComputedItemLeft + e.HorizontalChange;
            var newDisplayedTop = pertChartItem.ComputedItemTop + e.VerticalChange;
            // Cell pitch here is ItemWidth plus DependencyTextBlockWidth, for example left 520
            // over 100 + 30 gives column 4.0. The row pitch divides the text block width by
            // AspectRatio.
            pertChartItem.DisplayedColumnIndex = newDisplayedLeft / (pertChartView.ItemWidth + pertChartView.DependencyTextBlockWidth);
            pertChartItem.DisplayedRowIndex = newDisplayedTop / (pertChartView.ItemHeight + pertChartView.DependencyTextBlockWidth / pertChartView.AspectRatio);

            if (pertChartView.SnapRearrangedItemsToGuidelines) // snap to grid based on tests for a more natural performance
            {
                // Snaps to twentieths of a cell: 1.512 becomes 30.24, then 30, then 1.5.
                pertChartItem.DisplayedColumnIndex = Math.Round(pertChartItem.DisplayedColumnIndex * 20) / 20;
                pertChartItem.DisplayedRowIndex = Math.Round(pertChartItem.DisplayedRowIndex * 20) / 20;
            }
        }
    }
}
