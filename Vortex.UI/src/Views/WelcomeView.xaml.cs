/*
 * A welcome page whose start button asks the main window's view model to start all traces, but
 * only when that view model is its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Vortex.UI.ViewModels;

namespace Vortex.UI.Views
{
    public partial class WelcomeView : Page
    {
        public WelcomeView()
        {
            InitializeComponent();
        }

        private void StartAnalysis_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as MainWindowViewModel)?.StartAllTraces();
        }
    }
}
