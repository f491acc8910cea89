/*
 * Hosts the navigation frame and sends each menu click to MainWindowViewModel, which handles
 * navigation and data refresh. The constructor sets the view model as DataContext and then gives
 * it the frame, and every handler relies on both. Clear-filters acts on whichever page the frame
 * shows, reached through that page's DataContext.
 */
using System.Windows;
using Vortex.UI.Controls;
using Vortex.UI.ViewModels;

namespace Vortex.UI
{
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel = new MainWindowViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            // This runs after InitializeComponent because MainFrame only exists once the markup is
            // loaded.
            _viewModel.SetFrame(MainFrame);
        }

        private void Welcome_Click(object sender, RoutedEventArgs e) => _viewModel.NavigateToWelcome();
        private void Mft_Click(object sender, RoutedEventArgs e) => _viewModel.NavigateToMFT();
        private void Journal_Click(object sender, RoutedEventArgs e) => _viewModel.NavigateToJournal();
        private void Logfile_Click(object sender, RoutedEventArgs e) => _viewModel.NavigateToLogfile();
        private void I30_Click(object sender, RoutedEventArgs e) => _viewModel.NavigateToI30();
        private void ObjectId_Click(object sender, RoutedEventArgs e) => _viewModel.NavigateToObjectId();
        private void Anomaly_Click(object sender, RoutedEventArgs e) => _viewModel.NavigateToAnomaly();
        private void RefreshData_Click(object sender, RoutedEventArgs e) => _viewModel.RefreshData();
        private void ReloadView_Click(object sender, RoutedEventArgs e) => _viewModel.ReloadCurrentView();
        private void RefreshView_Click(object sender, RoutedEventArgs e) => _viewModel.RefreshCurrentView();

        /// <summary>
        /// Clears the shown view's filters and rebuilds the view, so its header boxes empty too.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            if ((MainFrame.Content as FrameworkElement)?.DataContext is IClearableFilters filters)
            {
                filters.ClearFilters();
                // Clearing comes first, so the reloaded page restores its header boxes from a
                // CurrentFilters list that is already empty.
                _viewModel.ReloadCurrentView();
            }
        }
    }
}
