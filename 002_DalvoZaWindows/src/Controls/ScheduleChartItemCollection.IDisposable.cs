using System;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Eventually calls ClearManagedItems.
    /// </summary>
    public partial class ScheduleChartItemCollection : IDisposable
    {
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="dispose">The value indicating whether the managed resources must be released.</param>
        protected virtual void Dispose(bool dispose)
        {
            // Runs whether or not dispose is set: detaches handlers from every managed item and
            // resets its Index, leaving the items in the collection.
            ClearManagedItems();
        }
    }
}
