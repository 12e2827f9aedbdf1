namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Decides whether a dependency on <paramref name="item"/> may be added to the predecessors of <paramref name="dependentItem"/>.
    /// </summary>
    public delegate bool DependencyCreationValidator(GanttChartItem dependentItem, GanttChartItem item);
}
