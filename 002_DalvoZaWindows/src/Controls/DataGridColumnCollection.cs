/*
 * Keeps DataGridColumn objects in an ObservableCollection, so adding, removing or moving columns
 * raises collection change notifications to listeners.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation.Peers;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Provides a collection of  DataGrid columns.
    /// </summary>
    public class DataGridColumnCollection : ObservableCollection<DataGridColumn>
    {
        public DataGridColumnCollection()
        {
        }
    }
}
