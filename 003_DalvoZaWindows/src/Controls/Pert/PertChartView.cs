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
    /// Shows a PERT chart: task events (milestones) placed in rows and columns, and the activities leading to them as links that carry
    /// their content and effort. Items can be dragged to rearrange them; the critical path is found from the links' effort.
    /// </summary>
    public class PertChartView : Control, IPertChartView
    {
        static PertChartView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PertChartView), new FrameworkPropertyMetadata(typeof(PertChartView)));
        }

        /// <summary>
        /// Initializes a new instance with no items.
        /// </summary>
        public PertChartView()
        {
            ManagedItems = new PertChartItemCollection();
            helper = new DiagramViewHelper<PertChartItem>(this, ManagedItems, (item, isManaged) => item.PertChartView = isManaged ? this : null, item => item.UpdateComputedItemPosition(), item => new Rect(item.ComputedItemLeft, item.ComputedItemTop, ItemWidth, ItemHeight));
            ManagedItems.ItemPropertyChanged += ManagedItems_ItemPropertyChanged;
            ManagedItems.CollectionChanged += ManagedItems_CollectionChanged;
        }

        private readonly DiagramViewHelper<PertChartItem> helper;

        /// <summary>
        /// Represents a project activity given to <see cref="GetPertChartItems"/> and <see cref="GetPertCriticalItems"/>.
        /// </summary>
        public interface IActivityItem
        {
            string Content { get; }
            int Indentation { get; }
            IActivityItem Parent { get; }
            DateTime Start { get; }
            DateTime Finish { get; }
            TimeSpan Effort { get; }
            IEnumerable<IActivityItem> Predecessors { get; }
        }

        #region Items
        /// <summary>Identifies the Items dependency property.</summary>
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(ObservableCollection<PertChartItem>), typeof(PertChartView), new PropertyMetadata(null, OnItemsChanged));
        /// <summary>Gets or sets the task events shown in the chart; <see cref="ManagedItems"/> follows them.</summary>
        public ObservableCollection<PertChartItem> Items { get { return (ObservableCollection<PertChartItem>)GetValue(ItemsProperty); } set { SetValue(ItemsProperty, value); } }
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PertChartView)d;
            view.helper.SetItems((ObservableCollection<PertChartItem>)e.OldValue, view.Items, view.IsAsyncPresentationEnabled);
        }

        /// <summary>Gets the items that the view shows, placed in rows and columns.</summary>
        public PertChartItemCollection ManagedItems { get; private set; }

        private void ManagedItems_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = (PertChartItem)sender;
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
        public static readonly DependencyProperty IsAsyncPresentationEnabledProperty = DependencyProperty.Register("IsAsyncPresentationEnabled", typeof(bool), typeof(PertChartView), new PropertyMetadata(true));
        /// <summary>
        /// Gets or sets whether new items are presented in background, after the work in progress; the managed items, and the critical path,
        /// are ready at once either way.
        /// </summary>
        public bool IsAsyncPresentationEnabled { get { return (bool)GetValue(IsAsyncPresentationEnabledProperty); } set { SetValue(IsAsyncPresentationEnabledProperty, value); } }
        #endregion

        #region Appearance
        /// <summary>Identifies the IsTaskEventToolTipVisible dependency property.</summary>
        public static readonly DependencyProperty IsTaskEventToolTipVisibleProperty = DependencyProperty.Register("IsTaskEventToolTipVisible", typeof(bool), typeof(PertChartView), new PropertyMetadata(true));
        /// <summary>Gets or sets whether a task event shows its tool tip (<see cref="ToolTipTemplate"/>).</summary>
        public bool IsTaskEventToolTipVisible { get { return (bool)GetValue(IsTaskEventToolTipVisibleProperty); } set { SetValue(IsTaskEventToolTipVisibleProperty, value); } }

        /// <summary>Identifies the IsDependencyToolTipVisible dependency property.</summary>
        public static readonly DependencyProperty IsDependencyToolTipVisibleProperty = DependencyProperty.Register("IsDependencyToolTipVisible", typeof(bool), typeof(PertChartView), new PropertyMetadata(true));
        /// <summary>Gets or sets whether a link shows its tool tip (<see cref="PredecessorToolTipTemplate"/>).</summary>
        public bool IsDependencyToolTipVisible { get { return (bool)GetValue(IsDependencyToolTipVisibleProperty); } set { SetValue(IsDependencyToolTipVisibleProperty, value); } }

        /// <summary>Identifies the ShapeFill dependency property.</summary>
        public static readonly DependencyProperty ShapeFillProperty = DependencyProperty.Register("ShapeFill", typeof(Brush), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>Gets or sets the fill of the task event shapes.</summary>
        public Brush ShapeFill { get { return (Brush)GetValue(ShapeFillProperty); } set { SetValue(ShapeFillProperty, value); } }

        /// <summary>Identifies the ShapeStroke dependency property.</summary>
        public static readonly DependencyProperty ShapeStrokeProperty = DependencyProperty.Register("ShapeStroke", typeof(Brush), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>Gets or sets the outline of the task event shapes.</summary>
        public Brush ShapeStroke { get { return (Brush)GetValue(ShapeStrokeProperty); } set { SetValue(ShapeStrokeProperty, value); } }

        /// <summary>Identifies the ShapeStrokeThickness dependency property.</summary>
        public static readonly DependencyProperty ShapeStrokeThicknessProperty = DependencyProperty.Register("ShapeStrokeThickness", typeof(double), typeof(PertChartView), new PropertyMetadata(1.0));
        /// <summary>Gets or sets the outline thickness of the task event shapes.</summary>
        public double ShapeStrokeThickness { get { return (double)GetValue(ShapeStrokeThicknessProperty); } set { SetValue(ShapeStrokeThicknessProperty, value); } }

        /// <summary>Identifies the ShapeCornerRadius dependency property.</summary>
        public static readonly DependencyProperty ShapeCornerRadiusProperty = DependencyProperty.Register("ShapeCornerRadius", typeof(double), typeof(PertChartView), new PropertyMetadata(20.0));
        /// <summary>Gets or sets the corner radius of the task event shapes.</summary>
        public double ShapeCornerRadius { get { return (double)GetValue(ShapeCornerRadiusProperty); } set { SetValue(ShapeCornerRadiusProperty, value); } }

        /// <summary>Identifies the TextForeground dependency property.</summary>
        public static readonly DependencyProperty TextForegroundProperty = DependencyProperty.Register("TextForeground", typeof(Brush), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>Gets or sets the foreground of the task event texts.</summary>
        public Brush TextForeground { get { return (Brush)GetValue(TextForegroundProperty); } set { SetValue(TextForegroundProperty, value); } }

        /// <summary>Identifies the TaskEventTemplate dependency property.</summary>
        public static readonly DependencyProperty TaskEventTemplateProperty = DependencyProperty.Register("TaskEventTemplate", typeof(DataTemplate), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>Gets or sets the template of a task event; the default one shows a <see cref="TaskEventPresenter"/>.</summary>
        public DataTemplate TaskEventTemplate { get { return (DataTemplate)GetValue(TaskEventTemplateProperty); } set { SetValue(TaskEventTemplateProperty, value); } }

        /// <summary>Identifies the DependencyLineStroke dependency property.</summary>
        public static readonly DependencyProperty DependencyLineStrokeProperty = DependencyProperty.Register("DependencyLineStroke", typeof(Brush), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>Gets or sets the stroke of the link lines.</summary>
        public Brush DependencyLineStroke { get { return (Brush)GetValue(DependencyLineStrokeProperty); } set { SetValue(DependencyLineStrokeProperty, value); } }

        /// <summary>Identifies the DependencyLineStrokeThickness dependency property.</summary>
        public static readonly DependencyProperty DependencyLineStrokeThicknessProperty = DependencyProperty.Register("DependencyLineStrokeThickness", typeof(double), typeof(PertChartView), new PropertyMetadata(1.0));
        /// <summary>Gets or sets the thickness of the link lines.</summary>
        public double DependencyLineStrokeThickness { get { return (double)GetValue(DependencyLineStrokeThicknessProperty); } set { SetValue(DependencyLineStrokeThicknessProperty, value); } }

        /// <summary>Identifies the DependencyTextForeground dependency property.</summary>
        public static readonly DependencyProperty DependencyTextForegroundProperty = DependencyProperty.Register("DependencyTextForeground", typeof(Brush), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>Gets or sets the foreground of the link texts.</summary>
        public Brush DependencyTextForeground { get { return (Brush)GetValue(DependencyTextForegroundProperty); } set { SetValue(DependencyTextForegroundProperty, value); } }

        /// <summary>Identifies the DependencyLineTemplate dependency property.</summary>
        public static readonly DependencyProperty DependencyLineTemplateProperty = DependencyProperty.Register("DependencyLineTemplate", typeof(DataTemplate), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>
        /// Gets or sets the template of a link, drawn in chart coordinates from its <see cref="PredecessorItem.ComputedDependencyLineStart"/>
        /// to its <see cref="PredecessorItem.ComputedDependencyLineFinish"/>.
        /// </summary>
        public DataTemplate DependencyLineTemplate { get { return (DataTemplate)GetValue(DependencyLineTemplateProperty); } set { SetValue(DependencyLineTemplateProperty, value); } }

        /// <summary>Identifies the ToolTipTemplate dependency property.</summary>
        public static readonly DependencyProperty ToolTipTemplateProperty = DependencyProperty.Register("ToolTipTemplate", typeof(DataTemplate), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>Gets or sets the template of a task event's tool tip.</summary>
        public DataTemplate ToolTipTemplate { get { return (DataTemplate)GetValue(ToolTipTemplateProperty); } set { SetValue(ToolTipTemplateProperty, value); } }

        /// <summary>Identifies the PredecessorToolTipTemplate dependency property.</summary>
        public static readonly DependencyProperty PredecessorToolTipTemplateProperty = DependencyProperty.Register("PredecessorToolTipTemplate", typeof(DataTemplate), typeof(PertChartView), new PropertyMetadata(null));
        /// <summary>Gets or sets the template of a link's tool tip.</summary>
        public DataTemplate PredecessorToolTipTemplate { get { return (DataTemplate)GetValue(PredecessorToolTipTemplateProperty); } set { SetValue(PredecessorToolTipTemplateProperty, value); } }

        /// <summary>Identifies the ChartMargin dependency property.</summary>
        public static readonly DependencyProperty ChartMarginProperty = DependencyProperty.Register("ChartMargin", typeof(Thickness), typeof(PertChartView), new PropertyMetadata(new Thickness(16)));
        /// <summary>Gets or sets the space around the chart content, shown and exported with it.</summary>
        public Thickness ChartMargin { get { return (Thickness)GetValue(ChartMarginProperty); } set { SetValue(ChartMarginProperty, value); } }

        /// <summary>Identifies the ShapeWidth dependency property.</summary>
        public static readonly DependencyProperty ShapeWidthProperty = DependencyProperty.Register("ShapeWidth", typeof(double), typeof(PertChartView), new PropertyMetadata(100.0));
        /// <summary>Gets or sets the width of a task event shape, centered in its item.</summary>
        public double ShapeWidth { get { return (double)GetValue(ShapeWidthProperty); } set { SetValue(ShapeWidthProperty, value); } }

        /// <summary>Identifies the ShapeHeight dependency property.</summary>
        public static readonly DependencyProperty ShapeHeightProperty = DependencyProperty.Register("ShapeHeight", typeof(double), typeof(PertChartView), new PropertyMetadata(40.0));
        /// <summary>Gets or sets the height of a task event shape, centered in its item.</summary>
        public double ShapeHeight { get { return (double)GetValue(ShapeHeightProperty); } set { SetValue(ShapeHeightProperty, value); } }
        #endregion

        #region Layout
        /// <summary>Identifies the ItemWidth dependency property.</summary>
        public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register("ItemWidth", typeof(double), typeof(PertChartView), new PropertyMetadata(100.0, OnItemSizeChanged));
        /// <summary>Gets or sets the width of an item.</summary>
        public double ItemWidth { get { return (double)GetValue(ItemWidthProperty); } set { SetValue(ItemWidthProperty, value); } }

        /// <summary>Identifies the ItemHeight dependency property.</summary>
        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(PertChartView), new PropertyMetadata(40.0, OnItemSizeChanged));
        /// <summary>Gets or sets the height of an item.</summary>
        public double ItemHeight { get { return (double)GetValue(ItemHeightProperty); } set { SetValue(ItemHeightProperty, value); } }

        /// <summary>Identifies the DependencyTextBlockWidth dependency property.</summary>
        public static readonly DependencyProperty DependencyTextBlockWidthProperty = DependencyProperty.Register("DependencyTextBlockWidth", typeof(double), typeof(PertChartView), new PropertyMetadata(100.0, OnItemSizeChanged));
        /// <summary>Gets or sets the width of the link text shown between two columns, which is the space between them.</summary>
        public double DependencyTextBlockWidth { get { return (double)GetValue(DependencyTextBlockWidthProperty); } set { SetValue(DependencyTextBlockWidthProperty, value); } }

        /// <summary>Identifies the AspectRatio dependency property.</summary>
        public static readonly DependencyProperty AspectRatioProperty = DependencyProperty.Register("AspectRatio", typeof(double), typeof(PertChartView), new PropertyMetadata(2.0, OnItemSizeChanged));
        /// <summary>Gets or sets the ratio of the space between columns to the space between rows.</summary>
        public double AspectRatio { get { return (double)GetValue(AspectRatioProperty); } set { SetValue(AspectRatioProperty, value); } }

        private static void OnItemSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PertChartView)d).helper.UpdateItemPositions();
        }

        /// <summary>Identifies the SnapRearrangedItemsToGuidelines dependency property.</summary>
        public static readonly DependencyProperty SnapRearrangedItemsToGuidelinesProperty = DependencyProperty.Register("SnapRearrangedItemsToGuidelines", typeof(bool), typeof(PertChartView), new PropertyMetadata(false));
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

        /// <summary>Scrolls the item to the middle of the view, as far as the chart allows.</summary>
        public void ScrollTo(PertChartItem item)
        {
            helper.ScrollTo(item, ChartMargin);
        }

        /// <summary>
        /// Raises <see cref="ItemActivated"/> or <see cref="PredecessorItemActivated"/> when an item or a link is double clicked.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var element = e.OriginalSource as FrameworkElement;
            if (element == null)
                return;
            var item = element.DataContext as PertChartItem;
            if (item != null && ItemActivated != null)
                ItemActivated(this, new ItemActivatedEventArgs(item));
            var predecessorItem = element.DataContext as PredecessorItem;
            if (predecessorItem != null && PredecessorItemActivated != null)
                PredecessorItemActivated(this, new PredecessorItemActivatedEventArgs(predecessorItem));
        }

        /// <summary>Occurs when a task event is activated by double click.</summary>
        public event ItemActivatedEventHandler ItemActivated;
        /// <summary>Occurs when a link (activity) is activated by double click.</summary>
        public event PredecessorItemActivatedEventHandler PredecessorItemActivated;
        #endregion

        #region Export and print
        /// <summary>Gets the size of the whole chart with its margin.</summary>
        public Size GetExportSize()
        {
            return helper.GetExportSize(ChartMargin);
        }

        /// <summary>Renders the whole chart with its margin.</summary>
        public BitmapSource GetExportBitmapSource()
        {
            return helper.GetExportBitmapSource(GetExportSize());
        }

        /// <summary>Renders the whole chart cut into pages of the given size, indexed by vertical and then horizontal page.</summary>
        public BitmapSource[,] GetExportBitmapSources(Size pageSize)
        {
            return helper.GetExportBitmapSources(GetExportSize(), pageSize);
        }

        /// <summary>Runs the action once the items are presented and laid out, to export the chart from it.</summary>
        public void Export(Delegate action)
        {
            helper.Export(action);
        }

        /// <summary>Prints the chart, asking for a printer first.</summary>
        public void Print()
        {
            Print(GetType().Name);
        }

        /// <summary>Prints the chart under the given document name, asking for a printer first.</summary>
        public void Print(string documentName)
        {
            helper.Print(GetExportSize(), documentName);
        }
        #endregion

        #region Critical path
        /// <summary>
        /// The longest paths from the task events with no predecessor to those with no successor, over the links' effort.
        /// </summary>
        private LongestPaths<PertChartItem> GetLongestPaths()
        {
            var managedItems = new HashSet<PertChartItem>(ManagedItems);
            return new LongestPaths<PertChartItem>(ManagedItems, item => GetManagedPredecessors(item, managedItems).Select(p => new KeyValuePair<PertChartItem, TimeSpan>(p.Item, p.Effort)), item => TimeSpan.Zero);
        }

        private static IEnumerable<PredecessorItem> GetManagedPredecessors(PertChartItem item, HashSet<PertChartItem> managedItems)
        {
            return item.Predecessors == null ? Enumerable.Empty<PredecessorItem>() : item.Predecessors.Where(p => p.Item != null && managedItems.Contains(p.Item));
        }

        /// <summary>Tells whether the task event lies on the critical path.</summary>
        public bool IsCritical(PertChartItem item)
        {
            return ManagedItems.Contains(item) && GetLongestPaths().IsCritical(item);
        }

        /// <summary>Tells whether the link lies on the critical path.</summary>
        public bool IsCritical(PredecessorItem item)
        {
            return GetCriticalDependencies().Contains(item);
        }

        /// <summary>Gets the task events on the critical path: the longest paths, over the links' effort, from the start events to the finish events.</summary>
        public IEnumerable<PertChartItem> GetCriticalItems()
        {
            var longestPaths = GetLongestPaths();
            return ManagedItems.Where(longestPaths.IsCritical).ToList();
        }

        /// <summary>Gets the links on the critical path.</summary>
        public IEnumerable<PredecessorItem> GetCriticalDependencies()
        {
            var longestPaths = GetLongestPaths();
            var managedItems = new HashSet<PertChartItem>(ManagedItems);
            return ManagedItems.SelectMany(item => GetManagedPredecessors(item, managedItems).Where(p => longestPaths.IsCritical(p.Item, p.Effort, item))).ToList();
        }
        #endregion

        #region Project activities
        private static List<Activity> GetActivities(IEnumerable<IActivityItem> activities)
        {
            return ActivityNetwork.Read(activities, a => new Activity { Source = a, Content = a.Content, Indentation = a.Indentation, Start = a.Start, Finish = a.Finish, Effort = a.Effort }, a => a.Parent, a => a.Predecessors);
        }

        /// <summary>
        /// Creates the PERT chart items of project activities, with the hierarchy cut at maxIndentation (an activity within it stands for
        /// those below it). Each activity is a link, carrying its content, effort and activity item (in Tag), to a task event named by
        /// completedContentTemplate ("{Content}" is replaced by the activity content). The link starts at the start event for an activity with
        /// no predecessor, at its predecessor's completion event when it has one and starts at the next working time after that predecessor's
        /// finish, and otherwise at an event named by startingContentTemplate that links named linkContent join from each predecessor's
        /// completion event. The completion events of the activities with no successor are linked to the finish event.
        /// </summary>
        public static ObservableCollection<PertChartItem> GetPertChartItems(IEnumerable<IActivityItem> activities, Func<DateTime, DateTime> nextWorkingTime, int maxIndentation, string startContent, string finishContent, string linkContent, string completedContentTemplate, string startingContentTemplate)
        {
            var items = new ObservableCollection<PertChartItem>();
            var startItem = new PertChartItem { Content = startContent };
            items.Add(startItem);
            var completionItems = new Dictionary<Activity, PertChartItem>();
            var shownActivities = ActivityNetwork.Select(GetActivities(activities), maxIndentation);
            foreach (var activity in shownActivities)
            {
                PertChartItem startingItem;
                if (activity.Predecessors.Count == 0)
                    startingItem = startItem;
                else if (activity.Predecessors.Count == 1 && activity.Start <= nextWorkingTime(activity.Predecessors[0].Finish))
                    startingItem = completionItems[activity.Predecessors[0]];
                else
                {
                    startingItem = new PertChartItem { Content = startingContentTemplate.Replace("{Content}", activity.Content) };
                    foreach (var predecessor in activity.Predecessors)
                        startingItem.Predecessors.Add(new PredecessorItem { Item = completionItems[predecessor], Content = linkContent });
                    items.Add(startingItem);
                }
                var completionItem = new PertChartItem { Content = completedContentTemplate.Replace("{Content}", activity.Content) };
                completionItem.Predecessors.Add(new PredecessorItem { Item = startingItem, Content = activity.Content, Effort = activity.Effort, Tag = activity.Source });
                items.Add(completionItem);
                completionItems.Add(activity, completionItem);
            }
            var finishItem = new PertChartItem { Content = finishContent };
            var predecessors = new HashSet<Activity>(shownActivities.SelectMany(a => a.Predecessors));
            foreach (var activity in shownActivities.Where(a => !predecessors.Contains(a)))
                finishItem.Predecessors.Add(new PredecessorItem { Item = completionItems[activity], Content = linkContent });
            items.Add(finishItem);
            return items;
        }

        /// <summary>
        /// Releases the activity items that the PERT chart items created by <see cref="GetPertChartItems"/> refer to.
        /// </summary>
        public static void DisposePertChartItems(ObservableCollection<PertChartItem> pertChartItems)
        {
            foreach (var item in pertChartItems)
            {
                item.Tag = null;
                foreach (var predecessorItem in item.Predecessors)
                    predecessorItem.Tag = null;
            }
        }

        /// <summary>
        /// Gets the items whose activities lie on the critical path of the project: the longest paths, over the activities' effort, through
        /// their dependencies. Only activities with no children are on it; each follows what its ancestors follow too.
        /// </summary>
        public static IEnumerable<TItem> GetPertCriticalItems<TItem, TActivity>(IEnumerable<TItem> items, Func<TItem, TActivity> getActivity) where TActivity : IActivityItem
        {
            var itemList = items.ToList();
            var shownActivities = ActivityNetwork.Select(GetActivities(itemList.Select(i => (IActivityItem)getActivity(i))), int.MaxValue);
            var longestPaths = new LongestPaths<Activity>(shownActivities, a => a.Predecessors.Select(p => new KeyValuePair<Activity, TimeSpan>(p, TimeSpan.Zero)), a => a.Effort);
            var criticalActivities = new HashSet<object>(shownActivities.Where(longestPaths.IsCritical).Select(a => a.Source));
            return itemList.Where(i => criticalActivities.Contains(getActivity(i))).ToList();
        }
        #endregion
    }
}
