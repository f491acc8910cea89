/*
 * Shows the main window once the base startup handling has run.
 */
using System.Windows;

namespace Vortex.UI
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
