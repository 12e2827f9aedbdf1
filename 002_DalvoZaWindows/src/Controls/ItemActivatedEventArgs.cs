namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents the method that handles the item activated event.
    /// </summary>
    public delegate void ItemActivatedEventHandler(object sender, ItemActivatedEventArgs e);
}
