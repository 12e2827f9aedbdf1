using System;
using System.Windows;
using System.Windows.Media;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents a resource load bar of a load chart item: the time span of an allocation and the
    /// resource units it uses.
    /// </summary>
    public class AllocationItem : GanttChartItem, IAllocationItem
    {
        /// <summary>
        /// Gets the load chart item that shows this allocation.
        /// </summary>
        public LoadChartItem LoadChartItem { get { return loadChartItem; } internal set { loadChartItem = value; UpdateAllocationBar(); } }
        private LoadChartItem loadChartItem;

        public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register("Units", typeof(double), typeof(AllocationItem), new PropertyMetadata(1.0, OnUnitsChanged));
        /// <summary>
        /// Gets or sets the allocated units relative to the resource quantity (1 means fully allocated).
        /// </summary>
        public double Units { get { return (double)GetValue(UnitsProperty); } set { SetValue(UnitsProperty, value); } }
        private static void OnUnitsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as AllocationItem;
            if (item == null)
                return;
            item.OnPropertyChanged("Units");
            item.UpdateAllocationBar();
        }

        /// <summary>
        /// Height of the bar, rising from the bottom of its row: the row's item height for MaxDisplayedUnits or more.
        /// </summary>
        public double ComputedBarHeight { get { return (double)GetValue(ComputedBarHeightProperty); } private set { SetValue(ComputedBarHeightProperty, value); } }
        public static readonly DependencyProperty ComputedBarHeightProperty = DependencyProperty.Register("ComputedBarHeight", typeof(double), typeof(AllocationItem), new PropertyMetadata(0.0));
        public Brush ComputedBarFill { get { return (Brush)GetValue(ComputedBarFillProperty); } private set { SetValue(ComputedBarFillProperty, value); } }
        public static readonly DependencyProperty ComputedBarFillProperty = DependencyProperty.Register("ComputedBarFill", typeof(Brush), typeof(AllocationItem), new PropertyMetadata(null));
        public Brush ComputedBarStroke { get { return (Brush)GetValue(ComputedBarStrokeProperty); } private set { SetValue(ComputedBarStrokeProperty, value); } }
        public static readonly DependencyProperty ComputedBarStrokeProperty = DependencyProperty.Register("ComputedBarStroke", typeof(Brush), typeof(AllocationItem), new PropertyMetadata(null));

        /// <summary>
        /// Computes the bar from the units and the settings of the load chart view that shows the item: more than 1 unit
        /// is an over allocation, less an under allocation. An item outside a view keeps its values.
        /// </summary>
        internal void UpdateAllocationBar()
        {
            var view = loadChartItem != null ? loadChartItem.LoadChartView : null;
            if (view == null)
                return;
            var units = Units;
            ComputedBarFill = units > 1 ? view.OverAllocationBarFill : units < 1 ? view.UnderAllocationBarFill : view.NormalAllocationBarFill;
            ComputedBarStroke = units > 1 ? view.OverAllocationBarStroke : units < 1 ? view.UnderAllocationBarStroke : view.NormalAllocationBarStroke;
            ComputedBarHeight = view.MaxDisplayedUnits > 0 ? view.ItemHeight * Math.Min(1, Math.Max(0, units / view.MaxDisplayedUnits)) : 0;
        }
    }
}
