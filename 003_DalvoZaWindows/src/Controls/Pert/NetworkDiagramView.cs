namespace DalvoZa.Windows.Controls.Pert
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Shows a network diagram: task boxes with their early and late start and finish, effort and slack, placed in rows and columns, and
    /// the dependency lines between them. Items can be dragged to rearrange them; the critical path is found from the items' slack.
    /// </summary>
    public class NetworkDiagramView : Control, INetworkDiagramView
    {
        static NetworkDiagramView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NetworkDiagramView), new FrameworkPropertyMetadata(typeof(NetworkDiagramView)));
        }

        /// <summary>
        /// Initializes a new instance with no items.
        /// </summary>
        public NetworkDiagramView()
        {
            ManagedItems = new NetworkDiagramItemCollection();
            helper = new DiagramViewHelper<NetworkDiagramItem>(this, ManagedItems, (item, isManaged) => item.NetworkDiagramView = isManaged ? this : null, item => item.UpdateComputedItemPosition(), item => new Rect(item.ComputedItemLeft, item.ComputedItemTop, ItemWidth, ItemHeight));
            ManagedItems.ItemPropertyChanged += ManagedItems_ItemPropertyChanged;
            ManagedItems.CollectionChanged += ManagedItems_CollectionChanged;
        }

        private readonly DiagramViewHelper<NetworkDiagramItem> helper;

        /// <summary>
        /// Represents a project activity given to <see cref="GetNetworkDiagramItems"/>.
        /// </summary>
        public interface IActivityItem
        {
            string Content { get; }
            int Indentation { get; }
            IActivityItem Parent { get; }
            DateTime Start { get; }
            TimeSpan Effort { get; }
            bool IsMilestone { get; }
            IEnumerable<IActivityItem> Predecessors { get; }
            string AssignmentsContent { get; }
        }

        #region Items
        /// <summary>Identifies the Items dependency property.</summary>
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(ObservableCollection<NetworkDiagramItem>), typeof(NetworkDiagramView), new PropertyMetadata(null, OnItemsChanged));
        /// <summary>Gets or sets the tasks shown in the diagram; <see cref="ManagedItems"/> follows them.</summary>
        public ObservableCollection<NetworkDiagramItem> Items { get { return (ObservableCollection<NetworkDiagramItem>)GetValue(ItemsProperty); } set { SetValue(ItemsProperty, value); } }
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (NetworkDiagramView)d;
            view.helper.SetItems((ObservableCollection<NetworkDiagramItem>)e.OldValue, view.Items, view.IsAsyncPresentationEnabled);
        }

        /// <summary>Gets the items that the view shows, placed in rows and columns.</summary>
        public NetworkDiagramItemCollection ManagedItems { get; private set; }

        private void ManagedItems_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = (NetworkDiagramItem)sender;
            // An item given back to automatic placement is placed again among the others; a set index, as while dragging, is the
            // item's own.
            if ((e.PropertyName == "DisplayedRowIndex" && double.IsNaN(item.DisplayedRowIndex)) || (e.PropertyName == "DisplayedColumnIndex" && double.IsNaN(item.DisplayedColumnIndex)))
                ManagedItems.ResetPositionedItems();
            helper.OnItemPropertyChanged(e.PropertyName);
            if (ItemPropertyChanged != null)
                ItemPropertyChanged(sender, e);
        }

        private void ManagedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ItemCollectionChanged != null)
                ItemCollectionChanged(sender, e);
        }

        /// <summary>Occurs when a property of a managed item changes.</summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;
        /// <summary>Occurs when items are added to or removed from <see cref="ManagedItems"/>.</summary>
        public event NotifyCollectionChangedEventHandler ItemCollectionChanged;

        /// <summary>Identifies the IsAsyncPresentationEnabled dependency property.</summary>
        public static readonly DependencyProperty IsAsyncPresentationEnabledProperty = DependencyProperty.Register("IsAsyncPresentationEnabled", typeof(bool), typeof(NetworkDiagramView), new PropertyMetadata(true));
        /// <summary>
        /// Gets or sets whether new items are presented in background, after the work in progress; the managed items, and the critical path,
        /// are ready at once either way.
        /// </summary>
        public bool IsAsyncPresentationEnabled { get { return (bool)GetValue(IsAsyncPresentationEnabledProperty); } set { SetValue(IsAsyncPresentationEnabledProperty, value); } }
        #endregion

        #region Appearance
        /// <summary>Identifies the IsTaskToolTipVisible dependency property.</summary>
        public static readonly DependencyProperty IsTaskToolTipVisibleProperty = DependencyProperty.Register("IsTaskToolTipVisible", typeof(bool), typeof(NetworkDiagramView), new PropertyMetadata(true));
        /// <summary>Gets or sets whether a task shows its tool tip (<see cref="ToolTipTemplate"/>).</summary>
        public bool IsTaskToolTipVisible { get { return (bool)GetValue(IsTaskToolTipVisibleProperty); } set { SetValue(IsTaskToolTipVisibleProperty, value); } }

        /// <summary>Identifies the IsDependencyToolTipVisible dependency property.</summary>
        public static readonly DependencyProperty IsDependencyToolTipVisibleProperty = DependencyProperty.Register("IsDependencyToolTipVisible", typeof(bool), typeof(NetworkDiagramView), new PropertyMetadata(true));
        /// <summary>Gets or sets whether a dependency line shows its tool tip (<see cref="PredecessorToolTipTemplate"/>).</summary>
        public bool IsDependencyToolTipVisible { get { return (bool)GetValue(IsDependencyToolTipVisibleProperty); } set { SetValue(IsDependencyToolTipVisibleProperty, value); } }

        /// <summary>Identifies the ShapeFill dependency property.</summary>
        public static readonly DependencyProperty ShapeFillProperty = DependencyProperty.Register("ShapeFill", typeof(Brush), typeof(NetworkDiagramView), new PropertyMetadata(null));
        /// <summary>Gets or sets the fill of the task boxes.</summary>
        public Brush ShapeFill { get { return (Brush)GetValue(ShapeFillProperty); } set { SetValue(ShapeFillProperty, value); } }

        /// <summary>Identifies the ShapeStroke dependency property.</summary>
        public static readonly DependencyProperty ShapeStrokeProperty = DependencyProperty.Register("ShapeStroke", typeof(Brush), typeof(NetworkDiagramView), new PropertyMetadata(null));
        /// <summary>Gets or sets the outline of the task boxes.</summary>
        public Brush ShapeStroke { get { return (Brush)GetValue(ShapeStrokeProperty); } set { SetValue(ShapeStrokeProperty, value); } }

        /// <summary>Identifies the ShapeStrokeThickness dependency property.</summary>
        public static readonly DependencyProperty ShapeStrokeThicknessProperty = DependencyProperty.Register("ShapeStrokeThickness", typeof(double), typeof(NetworkDiagramView), new PropertyMetadata(1.0));
        /// <summary>Gets or sets the outline thickness of the task boxes.</summary>
        public double ShapeStrokeThickness { get { return (double)GetValue(ShapeStrokeThicknessProperty); } set { SetValue(ShapeStrokeThicknessProperty, value); } }

        /// <summary>Identifies the TaskTemplate dependency property.</summary>
        public static readonly DependencyProperty TaskTemplateProperty = DependencyProperty.Register("TaskTemplate", typeof(DataTemplate), typeof(NetworkDiagramView), new PropertyMetadata(null));
        /// <summary>Gets or sets the template of a task; the default one shows a <see cref="NetworkTaskPresenter"/>.</summary>
        public DataTemplate TaskTemplate { get { return (DataTemplate)GetValue(TaskTemplateProperty); } set { SetValue(TaskTemplateProperty, value); } }

        /// <summary>Identifies the DependencyLineStroke dependency property.</summary>
        public static readonly DependencyProperty DependencyLineStrokeProperty = DependencyProperty.Register("DependencyLineStroke", typeof(Brush), typeof(NetworkDiagramView), new PropertyMetadata(null));
        /// <summary>Gets or sets the stroke of the dependency lines.</summary>
        public Brush DependencyLineStroke { get { return (Brush)GetValue(DependencyLineStrokeProperty); } set { SetValue(DependencyLineStrokeProperty, value); } }

        /// <summary>Identifies the DependencyLineStrokeThickness dependency property.</summary>
        public static readonly DependencyProperty DependencyLineStrokeThicknessProperty = DependencyProperty.Register("DependencyLineStrokeThickness", typeof(double), typeof(NetworkDiagramView), new PropertyMetadata(1.0));
        /// <summary>Gets or sets the thickness of the dependency lines.</summary>
        public double DependencyLineStrokeThickness { get { return (double)GetValue(DependencyLineStrokeThicknessProperty); } set { SetValue(DependencyLineStrokeThicknessProperty, value); } }

        /// <summary>Identifies the DependencyLineTemplate dependency property.</summary>
        public static readonly DependencyProperty DependencyLineTemplateProperty = DependencyProperty.Register("DependencyLineTemplate", typeof(DataTemplate), typeof(NetworkDiagramView), new PropertyMetadata(null));
        /// <summary>
        /// Gets or sets the template of a dependency line, drawn in diagram coordinates from its
        /// <see cref="NetworkPredecessorItem.ComputedDependencyLineStart"/> to its <see cref="NetworkPredecessorItem.ComputedDependencyLineFinish"/>.
        /// </summary>
        public DataTemplate DependencyLineTemplate { get { return (DataTemplate)GetValue(DependencyLineTemplateProperty); } set { SetValue(DependencyLineTemplateProperty, value); } }

        /// <summary>Identifies the ToolTipTemplate dependency property.</summary>
        public static readonly DependencyProperty ToolTipTemplateProperty = DependencyProperty.Register("ToolTipTemplate", typeof(DataTemplate), typeof(NetworkDiagramView), new PropertyMetadata(null));
        /// <summary>Gets or sets the template of a task's tool tip.</summary>
        public DataTemplate ToolTipTemplate { get { return (DataTemplate)GetValue(ToolTipTemplateProperty); } set { SetValue(ToolTipTemplateProperty, value); } }

        /// <summary>Identifies the PredecessorToolTipTemplate dependency property.</summary>
        public static readonly DependencyProperty PredecessorToolTipTemplateProperty = DependencyProperty.Register("PredecessorToolTipTemplate", typeof(DataTemplate), typeof(NetworkDiagramView), new PropertyMetadata(null));
        /// <summary>Gets or sets the template of a dependency line's tool tip.</summary>
        public DataTemplate PredecessorToolTipTemplate { get { return (DataTemplate)GetValue(PredecessorToolTipTemplateProperty); } set { SetValue(PredecessorToolTipTemplateProperty, value); } }

        /// <summary>Identifies the DiagramMargin dependency property.</summary>
        public static readonly DependencyProperty DiagramMarginProperty = DependencyProperty.Register("DiagramMargin", typeof(Thickness), typeof(NetworkDiagramView), new PropertyMetadata(new Thickness(16)));
        /// <summary>Gets or sets the space around the diagram content, shown and exported with it.</summary>
        public Thickness DiagramMargin { get { return (Thickness)GetValue(DiagramMarginProperty); } set { SetValue(DiagramMarginProperty, value); } }

        /// <summary>Identifies the ShapeWidth dependency property.</summary>
        public static readonly DependencyProperty ShapeWidthProperty = DependencyProperty.Register("ShapeWidth", typeof(double), typeof(NetworkDiagramView), new PropertyMetadata(180.0));
        /// <summary>Gets or sets the width of a task box, centered in its item.</summary>
        public double ShapeWidth { get { return (double)GetValue(ShapeWidthProperty); } set { SetValue(ShapeWidthProperty, value); } }

        /// <summary>Identifies the ShapeHeight dependency property.</summary>
        public static readonly DependencyProperty ShapeHeightProperty = DependencyProperty.Register("ShapeHeight", typeof(double), typeof(NetworkDiagramView), new PropertyMetadata(100.0));
        /// <summary>Gets or sets the height of a task box, centered in its item.</summary>
        public double ShapeHeight { get { return (double)GetValue(ShapeHeightProperty); } set { SetValue(ShapeHeightProperty, value); } }
        #endregion

        #region Layout
        /// <summary>Identifies the ItemWidth dependency property.</summary>
        public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register("ItemWidth", typeof(double), typeof(NetworkDiagramView), new PropertyMetadata(180.0, OnItemSizeChanged));
        /// <summary>Gets or sets the width of an item.</summary>
        public double ItemWidth { get { return (double)GetValue(ItemWidthProperty); } set { SetValue(ItemWidthProperty, value); } }

        /// <summary>Identifies the ItemHeight dependency property.</summary>
        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(NetworkDiagramView), new PropertyMetadata(100.0, OnItemSizeChanged));
        /// <summary>Gets or sets the height of an item.</summary>
        public double ItemHeight { get { return (double)GetValue(ItemHeightProperty); } set { SetValue(ItemHeightProperty, value); } }

        /// <summary>Identifies the MinDependencyLineLength dependency property.</summary>
        public static readonly DependencyProperty MinDependencyLineLengthProperty = DependencyProperty.Register("MinDependencyLineLength", typeof(double), typeof(NetworkDiagramView), new PropertyMetadata(40.0, OnItemSizeChanged));
        /// <summary>Gets or sets the space between two columns, which is the length of a dependency line between them.</summary>
        public double MinDependencyLineLength { get { return (double)GetValue(MinDependencyLineLengthProperty); } set { SetValue(MinDependencyLineLengthProperty, value); } }

        /// <summary>Identifies the AspectRatio dependency property.</summary>
        public static readonly DependencyProperty AspectRatioProperty = DependencyProperty.Register("AspectRatio", typeof(double), typeof(NetworkDiagramView), new PropertyMetadata(2.0, OnItemSizeChanged));
        /// <summary>Gets or sets the ratio of the space between columns to the space between rows.</summary>
        public double AspectRatio { get { return (double)GetValue(AspectRatioProperty); } set { SetValue(AspectRatioProperty, value); } }

        private static void OnItemSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NetworkDiagramView)d).helper.UpdateItemPositions();
        }

        /// <summary>Identifies the SnapRearrangedItemsToGuidelines dependency property.</summary>
        public static readonly DependencyProperty SnapRearrangedItemsToGuidelinesProperty = DependencyProperty.Register("SnapRearrangedItemsToGuidelines", typeof(bool), typeof(NetworkDiagramView), new PropertyMetadata(false));
        /// <summary>Gets or sets whether a dragged item snaps to a twentieth of a row and of a column.</summary>
        public bool SnapRearrangedItemsToGuidelines { get { return (bool)GetValue(SnapRearrangedItemsToGuidelinesProperty); } set { SetValue(SnapRearrangedItemsToGuidelinesProperty, value); } }
        #endregion

        #region Template, scrolling and activation
        /// <summary>
        /// Takes the template parts and presents the managed items in them.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            helper.ApplyTemplate(GetTemplateChild("ScrollViewer") as ScrollViewer, GetTemplateChild("ContentElement") as FrameworkElement, GetTemplateChild("DependencyLinesControl") as ItemsControl, GetTemplateChild("ItemsControl") as ItemsControl, IsAsyncPresentationEnabled);
        }

        internal ScrollViewer ScrollViewer { get { return helper.ScrollViewer; } }
        internal ScrollContentPresenter ScrollContentPresenter { get { return helper.ScrollContentPresenter; } }
        internal int GetNextZIndex() { return helper.GetNextZIndex(); }

        /// <summary>Scrolls the item to the middle of the view, as far as the diagram allows.</summary>
        public void ScrollTo(NetworkDiagramItem item)
        {
            helper.ScrollTo(item, DiagramMargin);
        }

        /// <summary>
        /// Raises <see cref="ItemActivated"/> or <see cref="PredecessorItemActivated"/> when a task or a dependency line is double clicked.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var element = e.OriginalSource as FrameworkElement;
            if (element == null)
                return;
            var item = element.DataContext as NetworkDiagramItem;
            if (item != null && ItemActivated != null)
                ItemActivated(this, new NetworkItemActivatedEventArgs(item));
            var predecessorItem = element.DataContext as NetworkPredecessorItem;
            if (predecessorItem != null && PredecessorItemActivated != null)
                PredecessorItemActivated(this, new NetworkPredecessorItemActivatedEventArgs(predecessorItem));
        }

        /// <summary>Occurs when a task is activated by double click.</summary>
        public event NetworkItemActivatedEventHandler ItemActivated;
        /// <summary>Occurs when a dependency line is activated by double click.</summary>
        public event NetworkPredecessorItemActivatedEventHandler PredecessorItemActivated;
        #endregion

        #region Export and print
        /// <summary>Gets the size of the whole diagram with its margin.</summary>
        public Size GetExportSize()
        {
            return helper.GetExportSize(DiagramMargin);
        }

        /// <summary>Renders the whole diagram with its margin.</summary>
        public BitmapSource GetExportBitmapSource()
        {
            return helper.GetExportBitmapSource(GetExportSize());
        }

        /// <summary>Renders the whole diagram cut into pages of the given size, indexed by vertical and then horizontal page.</summary>
        public BitmapSource[,] GetExportBitmapSources(Size pageSize)
        {
            return helper.GetExportBitmapSources(GetExportSize(), pageSize);
        }

        /// <summary>Runs the action once the items are presented and laid out, to export the diagram from it.</summary>
        public void Export(Delegate action)
        {
            helper.Export(action);
        }

        /// <summary>Prints the diagram, asking for a printer first.</summary>
        public void Print()
        {
            Print(GetType().Name);
        }

        /// <summary>Prints the diagram under the given document name, asking for a printer first.</summary>
        public void Print(string documentName)
        {
            helper.Print(GetExportSize(), documentName);
        }
        #endregion

        #region Critical path
        /// <summary>Tells whether the task lies on the critical path.</summary>
        public bool IsCritical(NetworkDiagramItem item)
        {
            return GetCriticalItems().Contains(item);
        }

        /// <summary>Tells whether the dependency lies on the critical path.</summary>
        public bool IsCritical(NetworkPredecessorItem item)
        {
            return GetCriticalDependencies().Contains(item);
        }

        /// <summary>Gets the tasks on the critical path: those with no slack.</summary>
        public IEnumerable<NetworkDiagramItem> GetCriticalItems()
        {
            return ManagedItems.Where(item => item.Slack <= TimeSpan.Zero).ToList();
        }

        /// <summary>
        /// Gets the dependencies on the critical path: those between two tasks with no slack where the predecessor finishes last among the
        /// successor's predecessors, so that it sets the successor's early start.
        /// </summary>
        public IEnumerable<NetworkPredecessorItem> GetCriticalDependencies()
        {
            var criticalItems = new HashSet<NetworkDiagramItem>(GetCriticalItems());
            return criticalItems.Where(item => item.Predecessors != null).SelectMany(item => item.Predecessors.Where(p => p.Item != null && criticalItems.Contains(p.Item) && p.Item.EarlyFinish == item.Predecessors.Where(o => o.Item != null).Max(o => o.Item.EarlyFinish))).ToList();
        }
        #endregion

        #region Project activities
        /// <summary>
        /// Creates the network diagram items of project activities, with the hierarchy cut at maxIndentation (an activity within it stands
        /// for those below it): a start item, an item per activity, carrying its activity item in Tag, and a finish item. The early dates come
        /// from a forward pass over the dependencies and the late dates and slack from a backward pass, both in the working time that the
        /// delegates give; the start item precedes the activities with no predecessor and the finish item follows those with no successor.
        /// </summary>
        public static ObservableCollection<NetworkDiagramItem> GetNetworkDiagramItems(IEnumerable<IActivityItem> activities, Func<DateTime, DateTime> nextWorkingTime, Func<DateTime, DateTime> previousWorkingTime, Func<DateTime, TimeSpan, DateTime> getFinish, Func<DateTime, DateTime, TimeSpan> getEffort, int maxIndentation, string startContent, string finishContent)
        {
            var shownActivities = ActivityNetwork.Select(ActivityNetwork.Read(activities, a => new Activity { Source = a, Content = a.Content, Indentation = a.Indentation, Start = a.Start, Effort = a.Effort, IsMilestone = a.IsMilestone, AssignmentsContent = a.AssignmentsContent }, a => a.Parent, a => a.Predecessors), maxIndentation);
            DateTime start, finish;
            ActivityNetwork.Schedule(shownActivities, nextWorkingTime, previousWorkingTime, getFinish, getEffort, out start, out finish);
            var items = new ObservableCollection<NetworkDiagramItem>();
            var startItem = new NetworkDiagramItem { Content = startContent, EarlyStart = start, EarlyFinish = start, LateStart = start, LateFinish = start, IsMilestone = true };
            items.Add(startItem);
            var activityItems = new Dictionary<Activity, NetworkDiagramItem>();
            foreach (var activity in shownActivities)
            {
                var item = new NetworkDiagramItem { Content = activity.Content, EarlyStart = activity.EarlyStart, EarlyFinish = activity.EarlyFinish, LateStart = activity.LateStart, LateFinish = activity.LateFinish, Effort = activity.Effort, IsMilestone = activity.IsMilestone, Slack = activity.Slack, AssignmentsContent = activity.AssignmentsContent, Tag = activity.Source };
                if (activity.Predecessors.Count == 0)
                    item.Predecessors.Add(new NetworkPredecessorItem { Item = startItem });
                foreach (var predecessor in activity.Predecessors)
                    item.Predecessors.Add(new NetworkPredecessorItem { Item = activityItems[predecessor] });
                items.Add(item);
                activityItems.Add(activity, item);
            }
            var finishItem = new NetworkDiagramItem { Content = finishContent, EarlyStart = finish, EarlyFinish = finish, LateStart = finish, LateFinish = finish, IsMilestone = true };
            var predecessors = new HashSet<Activity>(shownActivities.SelectMany(a => a.Predecessors));
            foreach (var activity in shownActivities.Where(a => !predecessors.Contains(a)))
                finishItem.Predecessors.Add(new NetworkPredecessorItem { Item = activityItems[activity] });
            items.Add(finishItem);
            return items;
        }

        /// <summary>
        /// Releases the activity items that the network diagram items created by <see cref="GetNetworkDiagramItems"/> refer to.
        /// </summary>
        public static void DisposeNetworkDiagramItems(ObservableCollection<NetworkDiagramItem> networkDiagramItems)
        {
            foreach (var item in networkDiagramItems)
                item.Tag = null;
        }
        #endregion
    }
}
