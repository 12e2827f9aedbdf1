namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents the method that handles the item activated event.
    /// </summary>
    public delegate void ItemActivatedEventHandler(object sender, ItemActivatedEventArgs e);

    /// <summary>
    /// Provides data for the item activated event.
    /// </summary>
    public class ItemActivatedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Initializes a new instance for the specified activated item.
        /// </summary>
        public ItemActivatedEventArgs(GanttChartItem item)
        {
            Item = item;
        }

        /// <summary>
        /// Gets the activated item.
        /// </summary>
        public GanttChartItem Item { get; private set; }
    }
}
