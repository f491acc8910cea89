using System.Windows.Controls;
using Vortex.UI.Controls;
using Vortex.UI.ViewModels;

namespace Vortex.UI.Views
{
    /// <summary>
    /// The code-behind the data pages share: the grid's filter and sort changes go to the page's
    /// FilteredDataGridViewModel of T, and the grid's filter boxes are restored each time the page
    /// is shown.
    /// </summary>
    internal static class DataGridPage
    {
        public static void Connect<T>(Page page, VortexDataGridControl grid)
        {
            grid.FiltersChanged += (s, e) => (page.DataContext as FilteredDataGridViewModel<T>)?.ApplyFilters(e);
            grid.SortingChanged += (s, e) => (page.DataContext as FilteredDataGridViewModel<T>)?.ApplySort(e.ColumnName, e.Ascending);
            page.Loaded += (s, e) => grid.RestoreFilterUi();
        }
    }
}
