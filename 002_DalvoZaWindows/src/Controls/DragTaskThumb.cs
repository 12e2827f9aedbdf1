namespace DalvoZa.Windows.Controls
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;

    /// <summary>
    /// Represents a custom control that uses a templated <see cref="Thumb"/> part and that allows dragging a part of a task bar,
    /// as set by <see cref="Role"/>: the whole bar, its start, its finish or its completion, or a new dependency line from the
    /// bar's finish or start onto another bar. Its data context is the <see cref="GanttChartItem"/> of the bar.
    /// </summary>
    public class DragTaskThumb : Control
    {
        private GanttChartItem item;
        private GanttChartView ganttChartView;
        private DateTime originalStart, originalFinish, originalCompletedFinish;

        static DragTaskThumb()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DragTaskThumb), new FrameworkPropertyMetadata(typeof(DragTaskThumb)));
        }

        /// <summary>
        /// Identifies the Role dependency property.
        /// </summary>
        public static readonly DependencyProperty RoleProperty = DependencyProperty.Register("Role", typeof(DragTaskThumbRole), typeof(DragTaskThumb), new PropertyMetadata(DragTaskThumbRole.Move));

        /// <summary>
        /// Gets or sets what the thumb changes when it is dragged.
        /// </summary>
        public DragTaskThumbRole Role
        {
            get { return (DragTaskThumbRole)GetValue(RoleProperty); }
            set { SetValue(RoleProperty, value); }
        }

        /// <summary>
        /// Obtains the Thumb part, and the Line part that shows a dependency line while it is drawn.
        /// </summary>
        public override void OnApplyTemplate()
        {
            if (Thumb != null)
            {
                Thumb.DragCompleted -= Thumb_DragCompleted;
                Thumb.DragDelta -= Thumb_DragDelta;
                Thumb.DragStarted -= Thumb_DragStarted;
            }
            base.OnApplyTemplate();

            Thumb = GetTemplateChild("Thumb") as Thumb;
            if (Thumb != null)
            {
                Thumb.DragStarted += Thumb_DragStarted;
                Thumb.DragDelta += Thumb_DragDelta;
                Thumb.DragCompleted += Thumb_DragCompleted;
            }
            Line = GetTemplateChild("Line") as Line;
        }

        internal Thumb Thumb { get; private set; }

        internal Line Line { get; private set; }

        private bool IsDependencyRole
        {
            get { return Role == DragTaskThumbRole.FinishDependency || Role == DragTaskThumbRole.StartDependency; }
        }

        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            item = DataContext as GanttChartItem;
            ganttChartView = item != null ? item.GetChartView() : null;
            // A drag that is not allowed is ignored until the mouse is released.
            if (ganttChartView == null || !CanDrag())
            {
                item = null;
                return;
            }

            originalStart = item.Start;
            originalFinish = item.Finish;
            originalCompletedFinish = item.CompletedFinish;
            // The changes made while dragging are linked into one undo unit, and when
            // AreTaskDependencyConstraintsDisabledWhileDragging is set the constraints wait for the drop.
            ganttChartView.IsDuringDragging = true;
            ganttChartView.IsDuringDragDrop = true;
            if (Line != null && IsDependencyRole)
            {
                Line.X2 = 0;
                Line.Y2 = 0;
                Line.Visibility = Visibility.Visible;
            }

            // Bring the dragged task presenter to top (zero Z-index is default), over the other bars:
            DependencyObject element = this;
            while (element != null && !(element is TaskPresenter))
                element = VisualTreeHelper.GetParent(element);
            while (element != null && !(element is ContentPresenter))
                element = VisualTreeHelper.GetParent(element);
            if (element != null)
                Panel.SetZIndex((UIElement)element, ganttChartView.GetNextZIndex());
        }

        /// <summary>
        /// The dragged thumb follows the part of the bar that it changes, so the change reported since the thumb's current
        /// position is added to the current position of that part. The time at the new position comes from GetDateTime, and
        /// the item keeps its dates on working time.
        /// </summary>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (item == null)
                return;

            switch (Role)
            {
                case DragTaskThumbRole.Move:
                    var start = ganttChartView.GetDateTime(item.ComputedBarLeft + e.HorizontalChange);
                    if (start != item.Start)
                        item.RescheduleToStart(start);
                    break;
                case DragTaskThumbRole.Start:
                    var startOnly = ganttChartView.GetDateTime(item.ComputedBarLeft + e.HorizontalChange);
                    if (startOnly > item.Finish)
                        startOnly = item.Finish;
                    if (startOnly != item.Start)
                        item.Start = startOnly;
                    break;
                case DragTaskThumbRole.Finish:
                    var finish = ganttChartView.GetDateTime(item.ComputedBarLeft + item.ComputedBarWidth + e.HorizontalChange);
                    if (finish != item.Finish)
                        item.Finish = finish;
                    break;
                case DragTaskThumbRole.Completion:
                    var completedFinish = ganttChartView.GetDateTime(item.ComputedBarLeft + item.ComputedCompletedBarWidth + e.HorizontalChange);
                    if (completedFinish != item.CompletedFinish)
                        item.CompletedFinish = completedFinish;
                    break;
                default:
                    // A dependency thumb stays in place, so the change runs from the drag start.
                    if (Line != null)
                    {
                        Line.X2 = e.HorizontalChange;
                        Line.Y2 = e.VerticalChange;
                    }
                    break;
            }
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (item == null)
                return;
            var draggedItem = item;
            var view = ganttChartView;
            item = null;
            ganttChartView = null;

            bool hasChanged;
            if (IsDependencyRole)
            {
                if (Line != null)
                    Line.Visibility = Visibility.Collapsed;
                hasChanged = !e.Canceled && CreateDependency(view, draggedItem);
            }
            else
                hasChanged = draggedItem.Start != originalStart || draggedItem.Finish != originalFinish || draggedItem.CompletedFinish != originalCompletedFinish;

            view.IsDuringDragging = false;
            // Constraints held back while dragging are applied now, within the same undo unit.
            if (hasChanged && view.AreTaskDependencyConstraintsEnabled && view.AreTaskDependencyConstraintsDisabledWhileDragging)
                view.EnsureDependencyConstraints();
            view.IsDuringDragDrop = false;
            // The marker closes the linked changes of this drag, so that those of the next drag form another undo unit.
            if (hasChanged)
                view.PushUndoOperation(new GanttChartView.LinkingCompleted());
        }

        private bool CanDrag()
        {
            if (ganttChartView.IsReadOnly)
                return false;
            switch (Role)
            {
                case DragTaskThumbRole.Move:
                    return !item.IsBarReadOnly && !ganttChartView.IsTaskStartReadOnly;
                case DragTaskThumbRole.Start:
                    return !item.IsBarReadOnly && !ganttChartView.IsTaskStartReadOnly && ganttChartView.IsDraggingTaskStartEndsEnabled;
                case DragTaskThumbRole.Finish:
                    return !item.IsBarReadOnly && !ganttChartView.IsTaskFinishReadOnly;
                case DragTaskThumbRole.Completion:
                    return !item.IsBarReadOnly && !ganttChartView.IsTaskCompletionReadOnly;
                case DragTaskThumbRole.StartDependency:
                    return ganttChartView.AllowCreatingStartDependencies && ganttChartView.DependencyCreationValidator != null;
                default:
                    return ganttChartView.DependencyCreationValidator != null;
            }
        }

        /// <summary>
        /// The bar under the mouse gets the dragged item as a new predecessor, when the view's DependencyCreationValidator
        /// allows it. The link ends at the finish of that bar when the drop is on its later half and
        /// AllowCreatingToFinishDependencies is set, and at its start otherwise. The item then draws the new line and raises
        /// CreatingDependencyLine for it.
        /// </summary>
        private bool CreateDependency(GanttChartView view, GanttChartItem predecessor)
        {
            if (view.ContentElement == null || view.ManagedItems == null)
                return false;
            var position = Mouse.GetPosition(view.ContentElement);
            // Milestones have no width, so half a row around the ends of each bar counts too.
            var margin = view.ItemHeight / 2;
            var dependentItem = view.ManagedItems.LastOrDefault(i => i.IsVisible && i.BarVisibility == Visibility.Visible
                && position.Y >= i.ComputedItemTop && position.Y < i.ComputedItemTop + view.ItemHeight
                && position.X >= i.ComputedBarLeft - margin && position.X <= i.ComputedBarLeft + i.ComputedBarWidth + margin);
            var validator = view.DependencyCreationValidator;
            if (dependentItem == null || dependentItem.Predecessors == null || validator == null || !validator(dependentItem, predecessor))
                return false;

            var isFromFinish = Role == DragTaskThumbRole.FinishDependency;
            var isToFinish = view.AllowCreatingToFinishDependencies && position.X > dependentItem.ComputedBarLeft + dependentItem.ComputedBarWidth / 2;
            var dependencyType = isFromFinish ? (isToFinish ? DependencyType.FinishFinish : DependencyType.FinishStart) : (isToFinish ? DependencyType.StartFinish : DependencyType.StartStart);
            dependentItem.Predecessors.Add(new PredecessorItem { Item = predecessor, DependencyType = dependencyType });
            return true;
        }
    }
}
