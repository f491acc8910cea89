using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using Vortex.UI.ViewModels;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class MFTView : Page
    {
        public MFTView()
        {
            InitializeComponent();
            MftEntriesDataGrid.FiltersChanged += (s, e) => (DataContext as FilteredDataGridViewModel<MFTEntry>)?.ApplyFilters(e);
            MftEntriesDataGrid.SortingChanged += (s, e) => (DataContext as FilteredDataGridViewModel<MFTEntry>)?.ApplySort(e.ColumnName, e.Ascending);
            Loaded += (s, e) => MftEntriesDataGrid.RestoreFilterUi();
        }

        /// <summary>
        /// Opens the details' lookup link in the default browser.
        /// </summary>
        private void Lookup_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
