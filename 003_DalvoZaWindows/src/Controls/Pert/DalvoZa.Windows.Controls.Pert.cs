/*
 * Declares two parallel families of contracts for WPF scheduling charts, a network diagram and a
 * PERT chart, plus the delegates their activation events use. In each family, an item interface
 * exposes its content and a sequence of predecessor entries, and each entry points back to another
 * item through its Item property, so the dependency graph can be walked using interfaces alone.
 * Each view interface holds a settable observable collection of concrete items, styling brushes,
 * sizes and templates, and tooltip switches. The views also offer scrolling, export and printing,
 * and critical-path queries over both items and dependencies.
 */
namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Only IPertChartView.ItemActivated uses this handler; the network diagram view raises its own
    /// NetworkItemActivatedEventHandler instead.
    /// </summary>
    public delegate void ItemActivatedEventHandler(object sender, ItemActivatedEventArgs e);

    /// <summary>
    /// A network diagram item carries its own schedule: early and late start and finish dates,
    /// effort, slack and a milestone flag.
    /// </summary>
    public interface INetworkDiagramItem
    {
        object Content { get; }
        System.DateTime EarlyStart { get; }
        System.DateTime EarlyFinish { get; }
        System.DateTime LateStart { get; }
        System.DateTime LateFinish { get; }
        System.TimeSpan Effort { get; }
        bool IsMilestone { get; }
        /// <summary>
        /// Nothing here derives Slack from the start and finish dates; it is exposed as a separate
        /// value.
        /// </summary>
        System.TimeSpan Slack { get; }
        System.Collections.Generic.IEnumerable<INetworkPredecessorItem> Predecessors { get; }
        object AssignmentsContent { get; }
    }

    public interface INetworkDiagramView
    {
        /// <summary>
        /// Items is a settable ObservableCollection of the concrete item class; ManagedItems is
        /// read-only and uses a separate collection type.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<NetworkDiagramItem> Items { get; set; }
        NetworkDiagramItemCollection ManagedItems { get; }
        bool IsTaskToolTipVisible { get; set; }
        bool IsDependencyToolTipVisible { get; set; }
        System.Windows.Media.Brush ShapeFill { get; set; }
        System.Windows.Media.Brush ShapeStroke { get; set; }
        double ShapeStrokeThickness { get; set; }
        System.Windows.DataTemplate TaskTemplate { get; set; }
        System.Windows.Media.Brush DependencyLineStroke { get; set; }
        double DependencyLineStrokeThickness { get; set; }
        System.Windows.DataTemplate DependencyLineTemplate { get; set; }
        double MinDependencyLineLength { get; set; }
        System.Windows.Thickness DiagramMargin { get; set; }
        System.Windows.DataTemplate ToolTipTemplate { get; set; }
        System.Windows.DataTemplate PredecessorToolTipTemplate { get; set; }
        double ItemWidth { get; set; }
        double ItemHeight { get; set; }
        double AspectRatio { get; set; }
        double ShapeWidth { get; set; }
        double ShapeHeight { get; set; }
        /// <summary>
        /// Handlers for item and predecessor activation take separate delegate types, so each can
        /// carry its own event-args class.
        /// </summary>
        event NetworkItemActivatedEventHandler ItemActivated;
        event NetworkPredecessorItemActivatedEventHandler PredecessorItemActivated;
        event System.ComponentModel.PropertyChangedEventHandler ItemPropertyChanged;
        event System.Collections.Specialized.NotifyCollectionChangedEventHandler ItemCollectionChanged;

        void ScrollTo(NetworkDiagramItem item);
        System.Windows.Size GetExportSize();
        System.Windows.Media.Imaging.BitmapSource GetExportBitmapSource();
        /// <summary>
        /// Unlike the single-bitmap overload above, this takes a page size and returns a
        /// two-dimensional array of bitmaps.
        /// </summary>
        System.Windows.Media.Imaging.BitmapSource[,] GetExportBitmapSources(System.Windows.Size pageSize);
        /// <summary>
        /// Because the parameter is System.Delegate, the signature of the passed action is not
        /// checked at compile time.
        /// </summary>
        void Export(System.Delegate action);
        void Print();
        void Print(string documentName);

        /// <summary>
        /// IsCritical is overloaded for items and for dependency entries, matching the two
        /// GetCritical queries below.
        /// </summary>
        bool IsCritical(NetworkDiagramItem item);
        bool IsCritical(NetworkPredecessorItem item);
        System.Collections.Generic.IEnumerable<NetworkDiagramItem> GetCriticalItems();
        System.Collections.Generic.IEnumerable<NetworkPredecessorItem> GetCriticalDependencies();
    }

    public interface INetworkPredecessorItem
    {
        INetworkDiagramItem Item { get; }
    }

    /// <summary>
    /// A PERT chart item has no dates or effort of its own, only content and predecessors, in
    /// contrast to INetworkDiagramItem.
    /// </summary>
    public interface IPertChartItem
    {
        object Content { get; }
        System.Collections.Generic.IEnumerable<IPredecessorItem> Predecessors { get; }
    }

    /// <summary>
    /// This mirrors INetworkDiagramView but adds corner radius, text foregrounds and a dependency
    /// text block width. It also names its tooltip switch for task events.
    /// </summary>
    public interface IPertChartView
    {
        System.Collections.ObjectModel.ObservableCollection<PertChartItem> Items { get; set; }
        PertChartItemCollection ManagedItems { get; }
        bool IsTaskEventToolTipVisible { get; set; }
        bool IsDependencyToolTipVisible { get; set; }
        System.Windows.Media.Brush ShapeFill { get; set; }
        System.Windows.Media.Brush ShapeStroke { get; set; }
        double ShapeStrokeThickness { get; set; }
        double ShapeCornerRadius { get; set; }
        System.Windows.Media.Brush TextForeground { get; set; }
        System.Windows.DataTemplate TaskEventTemplate { get; set; }
        System.Windows.Media.Brush DependencyLineStroke { get; set; }
        double DependencyLineStrokeThickness { get; set; }
        System.Windows.Media.Brush DependencyTextForeground { get; set; }
        System.Windows.DataTemplate DependencyLineTemplate { get; set; }
        double DependencyTextBlockWidth { get; set; }
        System.Windows.Thickness ChartMargin { get; set; }
        System.Windows.DataTemplate ToolTipTemplate { get; set; }
        System.Windows.DataTemplate PredecessorToolTipTemplate { get; set; }
        double ItemWidth { get; set; }
        double ItemHeight { get; set; }
        double AspectRatio { get; set; }
        double ShapeWidth { get; set; }
        double ShapeHeight { get; set; }
        event ItemActivatedEventHandler ItemActivated;
        event PredecessorItemActivatedEventHandler PredecessorItemActivated;
        event System.ComponentModel.PropertyChangedEventHandler ItemPropertyChanged;
        event System.Collections.Specialized.NotifyCollectionChangedEventHandler ItemCollectionChanged;

        void ScrollTo(PertChartItem item);
        System.Windows.Size GetExportSize();
        System.Windows.Media.Imaging.BitmapSource GetExportBitmapSource();
        System.Windows.Media.Imaging.BitmapSource[,] GetExportBitmapSources(System.Windows.Size pageSize);
        void Export(System.Delegate action);
        void Print();
        void Print(string documentName);

        bool IsCritical(PredecessorItem item);
        bool IsCritical(PertChartItem item);
        System.Collections.Generic.IEnumerable<PredecessorItem> GetCriticalDependencies();
        System.Collections.Generic.IEnumerable<PertChartItem> GetCriticalItems();
    }

    /// <summary>
    /// Effort and Content sit on the dependency entry here. In a PERT chart the duration belongs to
    /// the link between two items, whereas a network item holds its own Effort.
    /// </summary>
    public interface IPredecessorItem
    {
        IPertChartItem Item { get; }
        object Content { get; }
        System.TimeSpan Effort { get; }
    }

    /// <summary>
    /// These handlers serve the network diagram view's two events and the PERT chart view's
    /// predecessor event.
    /// </summary>
    public delegate void NetworkItemActivatedEventHandler(object sender, NetworkItemActivatedEventArgs e);
    public delegate void NetworkPredecessorItemActivatedEventHandler(object sender, NetworkPredecessorItemActivatedEventArgs e);
    public delegate void PredecessorItemActivatedEventHandler(object sender, PredecessorItemActivatedEventArgs e);
}
