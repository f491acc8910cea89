/*
 * Code-behind that passes the anomaly grid's filter and sort changes to the page's view model. The
 * view model is the DataContext cast to FilteredDataGridViewModel of AnomalyEntry; if the cast
 * fails, the change is dropped.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Vortex.UI.Controls;
using Vortex.UI.ViewModels;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class AnomalyView : Page
    {
        public AnomalyView()
        {
            InitializeComponent();
            AnomalyEntriesDataGrid.FiltersChanged += AnomalyEntriesDataGrid_FiltersChanged;
            AnomalyEntriesDataGrid.SortingChanged += AnomalyEntriesDataGrid_SortingChanged;
            // The filter UI is restored on each Loaded event, after InitializeComponent has built
            // the grid.
            Loaded += (s, e) => AnomalyEntriesDataGrid.RestoreFilterUi();
        }
        private void AnomalyEntriesDataGrid_SortingChanged(object sender,
            SortingChangedEventArgs e)
        {
            var vm = DataContext
                as FilteredDataGridViewModel<AnomalyEntry>;
            // A null DataContext or one of another type gives null here, so the sort request is
            // ignored.
            if (vm == null) return;
            vm.ApplySort(e.ColumnName, e.Ascending);
        }
        private void AnomalyEntriesDataGrid_FiltersChanged(object sender,
            List<ColumnFilterInfo> e)
        {
            var vm = DataContext
                as FilteredDataGridViewModel<AnomalyEntry>;
            if (vm == null) return;
            vm.ApplyFilters(e);
        }
    }
}
