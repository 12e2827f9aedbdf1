using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents a load chart: a schedule chart whose rows are load chart items (resources) and whose bars are their
    /// allocation items, each as high as its units against MaxDisplayedUnits and filled and stroked by whether its
    /// units are normal (1), over (more) or under (less) the resource's allocation.
    /// </summary>
    public class LoadChartView : ScheduleChartView, ILoadChartView
    {
        public static readonly new DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(ObservableCollection<LoadChartItem>), typeof(LoadChartView), new PropertyMetadata(null, OnItemsChanged));
        // The brushes are set by the default style.
        public static readonly DependencyProperty NormalAllocationBarFillProperty = DependencyProperty.Register("NormalAllocationBarFill", typeof(Brush), typeof(LoadChartView), new PropertyMetadata(null, OnAllocationBarsSourceChanged));
        public static readonly DependencyProperty NormalAllocationBarStrokeProperty = DependencyProperty.Register("NormalAllocationBarStroke", typeof(Brush), typeof(LoadChartView), new PropertyMetadata(null, OnAllocationBarsSourceChanged));
        public static readonly DependencyProperty OverAllocationBarFillProperty = DependencyProperty.Register("OverAllocationBarFill", typeof(Brush), typeof(LoadChartView), new PropertyMetadata(null, OnAllocationBarsSourceChanged));
        public static readonly DependencyProperty OverAllocationBarStrokeProperty = DependencyProperty.Register("OverAllocationBarStroke", typeof(Brush), typeof(LoadChartView), new PropertyMetadata(null, OnAllocationBarsSourceChanged));
        public static readonly DependencyProperty UnderAllocationBarFillProperty = DependencyProperty.Register("UnderAllocationBarFill", typeof(Brush), typeof(LoadChartView), new PropertyMetadata(null, OnAllocationBarsSourceChanged));
        public static readonly DependencyProperty UnderAllocationBarStrokeProperty = DependencyProperty.Register("UnderAllocationBarStroke", typeof(Brush), typeof(LoadChartView), new PropertyMetadata(null, OnAllocationBarsSourceChanged));
        public static readonly DependencyProperty AllocationBarStrokeThicknessProperty = DependencyProperty.Register("AllocationBarStrokeThickness", typeof(double), typeof(LoadChartView), new PropertyMetadata(1d));
        // A full allocation (1) fills half of the row, so over allocations up to the double still show their height.
        public static readonly DependencyProperty MaxDisplayedUnitsProperty = DependencyProperty.Register("MaxDisplayedUnits", typeof(double), typeof(LoadChartView), new PropertyMetadata(2d, OnAllocationBarsSourceChanged));

        static LoadChartView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LoadChartView), new FrameworkPropertyMetadata(typeof(LoadChartView)));
        }

        /// <summary>
        /// Gets or sets the rows of the view; the allocation items of each row are shown as its bars.
        /// </summary>
        public new ObservableCollection<LoadChartItem> Items { get { return (ObservableCollection<LoadChartItem>)GetValue(ItemsProperty); } set { SetValue(ItemsProperty, value); } }
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = d as LoadChartView;
            if (view == null)
                return;
            view.UpdateScheduleChartItems(view.Items, new LoadChartItemCollection());
        }

        /// <summary>
        /// Gets the collection that manages the rows.
        /// </summary>
        public new LoadChartItemCollection ManagedItems { get { return (LoadChartItemCollection)base.ManagedItems; } }

        /// <summary>
        /// As schedule chart items, the rows are those of ManagedItems; rows set here are taken on as a new Items list.
        /// </summary>
        ObservableCollection<ScheduleChartItem> IScheduleChartView.Items
        {
            get { return base.ManagedItems; }
            set { Items = value == null ? null : new ObservableCollection<LoadChartItem>(value.Cast<LoadChartItem>()); }
        }

        public Brush NormalAllocationBarFill { get { return (Brush)GetValue(NormalAllocationBarFillProperty); } set { SetValue(NormalAllocationBarFillProperty, value); } }
        public Brush NormalAllocationBarStroke { get { return (Brush)GetValue(NormalAllocationBarStrokeProperty); } set { SetValue(NormalAllocationBarStrokeProperty, value); } }
        public Brush OverAllocationBarFill { get { return (Brush)GetValue(OverAllocationBarFillProperty); } set { SetValue(OverAllocationBarFillProperty, value); } }
        public Brush OverAllocationBarStroke { get { return (Brush)GetValue(OverAllocationBarStrokeProperty); } set { SetValue(OverAllocationBarStrokeProperty, value); } }
        public Brush UnderAllocationBarFill { get { return (Brush)GetValue(UnderAllocationBarFillProperty); } set { SetValue(UnderAllocationBarFillProperty, value); } }
        public Brush UnderAllocationBarStroke { get { return (Brush)GetValue(UnderAllocationBarStrokeProperty); } set { SetValue(UnderAllocationBarStrokeProperty, value); } }

        /// <summary>
        /// Gets or sets the stroke thickness of all the allocation bars.
        /// </summary>
        public double AllocationBarStrokeThickness { get { return (double)GetValue(AllocationBarStrokeThicknessProperty); } set { SetValue(AllocationBarStrokeThicknessProperty, value); } }

        /// <summary>
        /// Gets or sets the units shown by an allocation bar as high as a row; bars of more units are cut there.
        /// </summary>
        public double MaxDisplayedUnits { get { return (double)GetValue(MaxDisplayedUnitsProperty); } set { SetValue(MaxDisplayedUnitsProperty, value); } }

        private static void OnAllocationBarsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = d as LoadChartView;
            if (view == null)
                return;
            view.UpdateAllocationBars();
        }

        private void UpdateAllocationBars()
        {
            if (ManagedItems == null)
                return;
            foreach (LoadChartItem item in ManagedItems)
                UpdateAllocationBars(item);
        }

        private static void UpdateAllocationBars(LoadChartItem item)
        {
            if (item.GanttChartItems == null)
                return;
            foreach (var allocationItem in item.GanttChartItems)
                allocationItem.UpdateAllocationBar();
        }

        internal override void UpdateRowLayout()
        {
            base.UpdateRowLayout();
            // The bars' heights are parts of the item height.
            UpdateAllocationBars();
        }

        internal override void AttachScheduleChartItem(ScheduleChartItem item)
        {
            base.AttachScheduleChartItem(item);
            var loadChartItem = (LoadChartItem)item;
            loadChartItem.LoadChartView = this;
            UpdateAllocationBars(loadChartItem);
        }

        internal override void DetachScheduleChartItem(ScheduleChartItem item)
        {
            base.DetachScheduleChartItem(item);
            ((LoadChartItem)item).LoadChartView = null;
        }
    }
}
