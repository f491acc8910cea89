using System.Windows.Controls;
using Vortex.UI.ViewModels;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class I30View : Page
    {
        public I30View()
        {
            InitializeComponent();
            I30EntriesDataGrid.FiltersChanged += (s, e) => (DataContext as FilteredDataGridViewModel<I30Entry>)?.ApplyFilters(e);
            I30EntriesDataGrid.SortingChanged += (s, e) => (DataContext as FilteredDataGridViewModel<I30Entry>)?.ApplySort(e.ColumnName, e.Ascending);
            Loaded += (s, e) => I30EntriesDataGrid.RestoreFilterUi();
        }
    }
}
