namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents the collection of load chart items managed by a load chart view. The rows keep
    /// their indexes, hierarchy, visibility and display rows as schedule chart rows do.
    /// </summary>
    public class LoadChartItemCollection : ScheduleChartItemCollection
    {
    }
}
