using System.Windows;

namespace DalvoZa.Example
{
    /// <summary>
    /// The example application: it opens the main window at start.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
