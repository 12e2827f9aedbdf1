/*
 * Lets the user drag a Gantt bar vertically onto another resource row of the schedule chart, and
 * then reassigns the item to that row. Drag start resets the preview rectangles and raises the
 * dragged task's presenter in z-order. Each delta moves the preview and scrolls the view near its
 * edges. It also stores the schedule row under the pointer in dragOverItem and refreshes a tooltip
 * naming the item and the target. On completion, the bubbling CompletingDrag event lets handlers
 * cancel; otherwise the item moves between the two resources' GanttChartItems collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalvoZa.Windows.Controls
{
	public class DragAssignmentThumb : Control
	{
		static DragAssignmentThumb()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(DragAssignmentThumb), new FrameworkPropertyMetadata(typeof(DragAssignmentThumb)));
		}

		public static readonly RoutedEvent CompletingDragEvent = EventManager.RegisterRoutedEvent("CompletingDrag",
			RoutingStrategy.Bubble, typeof(CompletingDragEventHandler), typeof(DragAssignmentThumb));

		/// <summary>
		/// Carries the dragged item and its source and target resources; a handler sets Cancel to
		/// keep the item where it is.
		/// </summary>
		public class CompletingDragEventArgs : RoutedEventArgs
		{
			public CompletingDragEventArgs(RoutedEvent routedEvent)
				: base(routedEvent)
			{
			}

			public GanttChartItem Item { get; internal set; }
			public ScheduleChartItem FromResource { get; internal set; }
			public ScheduleChartItem ToResource { get; internal set; }
			public bool Cancel { get; set; }
		}

		public delegate void CompletingDragEventHandler(object sender, CompletingDragEventArgs e);

		public event CompletingDragEventHandler CompletingDrag
		{
			add { AddHandler(CompletingDragEvent, value); }
			remove { RemoveHandler(CompletingDragEvent, value); }
		}

		internal FrameworkElement Root { get; private set; }
		internal Thumb Thumb { get; private set; }
		internal FrameworkElement IndicatorRoot { get; private set; }
		internal Line HoveringIndicator { get; private set; }
		internal Line Indicator { get; private set; }
		internal Rectangle Rectangle { get; private set; }
		internal Rectangle AcceptedRectangle { get; private set; }

		public override void OnApplyTemplate()
		{
			if (Root != null)
			{
				Root.MouseLeave -= Root_MouseLeave;
				Root.MouseEnter -= Root_MouseEnter;
			}
			if (Thumb != null)
			{
				Thumb.DragCompleted -= Thumb_DragCompleted;
				Thumb.DragDelta -= Thumb_DragDelta;
				Thumb.DragStarted -= Thumb_DragStarted;
			}

			base.OnApplyTemplate();

			Root = GetTemplateChild("Root") as FrameworkElement;
			if (Root != null)
			{
				Root.MouseEnter += Root_MouseEnter;
				Root.MouseLeave += Root_MouseLeave;
			}

			Thumb = GetTemplateChild("Thumb") as Thumb;
			if (Thumb != null)
			{
				Thumb.DragStarted += Thumb_DragStarted;
				Thumb.DragDelta += Thumb_DragDelta;
				Thumb.DragCompleted += Thumb_DragCompleted;
			}

			IndicatorRoot = GetTemplateChild("IndicatorRoot") as FrameworkElement;
			HoveringIndicator = GetTemplateChild("HoveringIndicator") as Line;
			Indicator = GetTemplateChild("Indicator") as Line;
			Rectangle = GetTemplateChild("Rectangle") as Rectangle;
			AcceptedRectangle = GetTemplateChild("AcceptedRectangle") as Rectangle;
		}

		/// <summary>
		/// Thumb offset at drag start; each delta computes its top as this value plus
		/// verticalChange.
		/// </summary>
		double originalVerticalPosition;
		double verticalChange;
		void Thumb_DragStarted(object sender, DragStartedEventArgs e)
		{
			// A press that is released with no delta must not drop on the previous drag's target.
			dragOverItem = null;
			var item = DataContext as GanttChartItem;
			if (item == null)
				return;

			var ganttChartView = item.GanttChartView as GanttChartView;
			if (ganttChartView == null)
				return;

			originalVerticalPosition = e.VerticalOffset;
			verticalChange = 0;

			// The preview rectangle starts at the item's own row, and the accepted rectangle stays
			// hidden until a valid target is found.
			Canvas.SetTop(Rectangle, 0);
			AcceptedRectangle.Visibility = Visibility.Collapsed;
			Rectangle.Visibility = Visibility.Visible;
			Indicator.Visibility = Visibility.Visible;
			HoveringIndicator.Visibility = Visibility.Collapsed;

			Canvas.SetTop(AcceptedRectangle, Canvas.GetTop(Rectangle));

			// Bring to front the task presenter being dragged.
			var parent = (e.OriginalSource ?? sender) as FrameworkElement;
			// Climbs from the pressed element to the enclosing TaskPresenter, then on to its
			// nearest ContentPresenter ancestor. That ancestor's ZIndex is the one raised.
			while (parent != null)
			{
				if (parent is TaskPresenter)
					break;
				parent = VisualTreeHelper.GetParent(parent) as FrameworkElement;
			}
			while (parent != null && !(parent is ContentPresenter))
				parent = VisualTreeHelper.GetParent(parent) as FrameworkElement;
			if (parent == null)
				return;
			Panel.SetZIndex(parent, ganttChartView.GetNextZIndex());
		}

		ToolTip lineToolTip;

		void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			if (lineToolTip != null)
				lineToolTip.IsOpen = false;

			var item = Thumb.DataContext as GanttChartItem;
			if (item == null)
				return;

			var ganttChartView = item.GanttChartView as GanttChartView;
			if (ganttChartView == null)
				return;

			var scheduleChartView = item.ScheduleChartView;
			if (scheduleChartView == null)
				return;

			var element = ganttChartView.ContentElement;
			if (element == null)
				return;

			// Cleared on every delta, so a pointer over no valid row leaves DragCompleted with no
			// target.
			dragOverItem = null;

			try
			{
				AcceptedRectangle.Visibility = Visibility.Collapsed;
				Rectangle.Visibility = Visibility.Visible;

				// Assigned rather than added, so VerticalChange is treated as the total offset
				// since the drag started.
				verticalChange = e.VerticalChange;

				var scrollViewer = ganttChartView.ScrollViewer;
				var top = originalVerticalPosition + verticalChange;
				var itemHeight = ganttChartView.ItemHeight;
				var p = new Point(0, top);
				// Auto-scroll runs later on the dispatcher. The preview point is mapped into
				// scroll content coordinates, and within one item height of the top or bottom edge
				// the view scrolls one item height that way. With ItemHeight 20, a point at Y 12
				// scrolls up by 20.
				Dispatcher.BeginInvoke((ThreadStart)delegate
				{
					var scrollContentElement = ganttChartView.ScrollContentPresenter;
					if (scrollViewer == null || scrollContentElement == null)
						return;
					try
					{
						p = TransformToVisual(scrollContentElement).Transform(p);
						if (p.Y < itemHeight)
							scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - itemHeight);
						if (p.Y > scrollViewer.ViewportHeight - itemHeight)
							scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + itemHeight);
					}
					catch
					{ }
				});

				Canvas.SetTop(Rectangle, top);
				Canvas.SetTop(AcceptedRectangle, Canvas.GetTop(Rectangle));

				// Adding the dragged item's own row position turns the thumb-relative top into a
				// chart-wide Y, which is used to find the schedule row under the pointer.
				var itemPosition = GetItemPosition(ganttChartView, item.ActualDisplayRowIndex, item.ActualDisplayLineIndex);
				var y = top + itemPosition;

				var itemIndex = scheduleChartView.GetItemIndexAt(y);
				var scheduleChartItems = scheduleChartView.ManagedItems;
				if (scheduleChartItems == null || itemIndex < 0 || itemIndex >= scheduleChartItems.Count)
					return;

				var targetItem = scheduleChartItems[itemIndex];
				// The item's own row and rows of items with children are not accepted as targets.
				if (targetItem.ActualDisplayRowIndex == item.ActualDisplayRowIndex
					|| targetItem.HasChildren)
					return;

				dragOverItem = targetItem;
				var rowIndex = dragOverItem.ActualDisplayRowIndex;

				// Snaps the preview to the target row by subtracting the item's position from the
				// target's. With uniform ItemHeight 20, an item in row 1 and a target in row 3
				// give 60 - 20 = 40.
				top = GetItemPosition(ganttChartView, rowIndex, 0) - itemPosition;

				Canvas.SetTop(Rectangle, top);
				Canvas.SetTop(AcceptedRectangle, Canvas.GetTop(Rectangle));
				AcceptedRectangle.Visibility = Visibility.Visible;
				Rectangle.Visibility = Visibility.Collapsed;
			}
			finally
			{
				// Runs even after the early returns above, so the tooltip always shows the current
				// target. It is built once per drag because DragCompleted clears it, and holds the
				// item's content, a dash, and the target's content when there is one.
				lineToolTip = ToolTipService.GetToolTip(this) as ToolTip;
				if (lineToolTip == null)
				{
					var toolTipContent = new StackPanel() { Orientation = Orientation.Horizontal };
					toolTipContent.Children.Add(new ContentPresenter { Content = item.Content });
					toolTipContent.Children.Add(new ContentPresenter { Content = " – " });
					toLabel = new ContentPresenter();
					toolTipContent.Children.Add(toLabel);
					ToolTipService.SetToolTip(this, lineToolTip = new ToolTip { Content = toolTipContent, Style = ganttChartView.Resources["StandardToolTipStyle"] as Style });
				}
				// Reopened at zero opacity and made visible only at Background priority, after
				// higher-priority work queued by the reopen has run.
				lineToolTip.Opacity = 0;
				toLabel.Visibility = dragOverItem != null ? Visibility.Visible : Visibility.Collapsed;
				toLabel.Content = dragOverItem != null ? dragOverItem.Content : null;
				lineToolTip.IsOpen = true;
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate { lineToolTip.Opacity = 1; });
			}
		}

		ContentPresenter toLabel;

		/// <summary>
		/// Returns a row's top offset. With uniform heights it is itemIndex times ItemHeight, and
		/// lineIndex is ignored. Otherwise each earlier row adds the largest height among its
		/// visible schedule items, with NaN heights and empty rows counting as ItemHeight, and
		/// lineIndex adds whole ItemHeights. With ItemHeight 20, row 0 holding heights 30 and NaN,
		/// and an empty row 1, itemIndex 2 and lineIndex 1 give 30 + 20 + 20 = 70.
		/// </summary>
		private static double GetItemPosition(GanttChartView ganttChartView, int itemIndex, int lineIndex)
		{
			double position;
			if (!ganttChartView.AreIndividualItemHeightsApplied)
				position = itemIndex * ganttChartView.ItemHeight;
			else
			{
				position = 0;
				for (var i = 0; i < itemIndex; i++)
				{
					var itemHeights = ganttChartView.MainScheduleChartView.ManagedItems
						.Where(it => it.IsVisible && it.ActualDisplayRowIndex == i)
						.Select(it => double.IsNaN(it.ItemHeight) ? ganttChartView.ItemHeight : it.ItemHeight);
					position += itemHeights.Any() ? itemHeights.Max() : ganttChartView.ItemHeight;
				}
				position += lineIndex * ganttChartView.ItemHeight;
			}
			return position;
		}

		void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			// Clearing the tooltip makes the next drag build a fresh one with the current item's
			// content.
			ToolTipService.SetToolTip(this, null);
			if (lineToolTip != null)
				lineToolTip.IsOpen = false;

			var item = Thumb.DataContext as GanttChartItem;
			if (item == null)
				return;

			AcceptedRectangle.Visibility = Visibility.Collapsed;
			Rectangle.Visibility = Visibility.Collapsed;
			Indicator.Visibility = Visibility.Collapsed;

			if (dragOverItem == null)
				return;

			var fromResource = item.ScheduleChartItem;
			if (fromResource == null)
				return;

			// A handler that sets Cancel stops the reassignment; the preview is already hidden
			// either way.
			if (!RaiseCompletingDragEvent(item, fromResource, dragOverItem))
				return;

			fromResource.GanttChartItems.Remove(item);
			dragOverItem.GanttChartItems.Add(item);
		}

		private bool RaiseCompletingDragEvent(GanttChartItem item, ScheduleChartItem fromResource, ScheduleChartItem toResource)
		{
			var eventArgs = new CompletingDragEventArgs(CompletingDragEvent)
			{
				Item = item,
				FromResource = fromResource,
				ToResource = toResource
			};
			RaiseEvent(eventArgs);
			return !eventArgs.Cancel;
		}

		/// <summary>
		/// Target resource row found by the latest delta and read by DragCompleted.
		/// </summary>
		ScheduleChartItem dragOverItem;

		/// <summary>
		/// Shown on pointer enter and hidden on leave; DragStarted also collapses it.
		/// </summary>
		void Root_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			HoveringIndicator.Visibility = Visibility.Visible;
		}

		void Root_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			HoveringIndicator.Visibility = Visibility.Collapsed;
		}
	}
}
