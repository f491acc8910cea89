using System.Windows.Controls;
using Vortex.UI.ViewModels;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class ObjIDView : Page
    {
        public ObjIDView()
        {
            InitializeComponent();
            ObjIdEntriesDataGrid.FiltersChanged += (s, e) => (DataContext as FilteredDataGridViewModel<ObjectIdEntry>)?.ApplyFilters(e);
            ObjIdEntriesDataGrid.SortingChanged += (s, e) => (DataContext as FilteredDataGridViewModel<ObjectIdEntry>)?.ApplySort(e.ColumnName, e.Ascending);
            Loaded += (s, e) => ObjIdEntriesDataGrid.RestoreFilterUi();
        }
    }
}
