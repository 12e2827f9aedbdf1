using System.ComponentModel;
using System.Windows;



namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Implements additional events for loaded items in a schedule chart item collection.
    /// </summary>
    public partial class ScheduleChartItemCollection
    {
        /// <summary>
        /// Occurs after any item property changed.
        /// </summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;

        /// <summary>
        /// Raises the ItemPropertyChanged event.
        /// </summary>
        /// <param name="sender">The item whose property changed.</param>
        /// <param name="e">The event data.</param>
        protected virtual void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwards every item property change, including IsHidden after the collection has
            // already updated visibility and rows.
            if (ItemPropertyChanged != null) ItemPropertyChanged(sender, e);
        }
    }
}
