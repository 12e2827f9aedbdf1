namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the interface of a gantt chart item, through which predecessor items and schedule chart items refer to their tasks.
    /// </summary>
    public interface IGanttChartItem
    {
    }
}
