using System.Windows.Controls;
using Vortex.UI.ViewModels;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class LogfileView : Page
    {
        public LogfileView()
        {
            InitializeComponent();
            LogfileEntriesDataGrid.FiltersChanged += (s, e) => (DataContext as FilteredDataGridViewModel<LogfileEntry>)?.ApplyFilters(e);
            LogfileEntriesDataGrid.SortingChanged += (s, e) => (DataContext as FilteredDataGridViewModel<LogfileEntry>)?.ApplySort(e.ColumnName, e.Ascending);
            Loaded += (s, e) => LogfileEntriesDataGrid.RestoreFilterUi();
        }
    }
}
