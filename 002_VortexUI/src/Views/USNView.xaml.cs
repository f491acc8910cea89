using System.Windows.Controls;
using Vortex.UI.ViewModels;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class USNView : Page
    {
        public USNView()
        {
            InitializeComponent();
            UsnEntriesDataGrid.FiltersChanged += (s, e) => (DataContext as FilteredDataGridViewModel<USNEntry>)?.ApplyFilters(e);
            UsnEntriesDataGrid.SortingChanged += (s, e) => (DataContext as FilteredDataGridViewModel<USNEntry>)?.ApplySort(e.ColumnName, e.Ascending);
            Loaded += (s, e) => UsnEntriesDataGrid.RestoreFilterUi();
        }
    }
}
