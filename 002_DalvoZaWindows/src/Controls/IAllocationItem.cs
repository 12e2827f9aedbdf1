namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the interface of an allocation item, a gantt chart item shown as a resource load bar of a load chart item.
    /// </summary>
    public interface IAllocationItem : IGanttChartItem
    {
    }
}
