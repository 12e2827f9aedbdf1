using System.Windows;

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
        public LoadChartItem LoadChartItem { get; internal set; }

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
        }
    }
}
