using System.Collections.Generic;

namespace Vortex.UI.Controls
{
    /// <summary>
    /// A grid's view model that keeps the active column filters; the grid restores its header
    /// filters from CurrentFilters when its DataContext changes.
    /// </summary>
    public interface IClearableFilters
    {
        List<ColumnFilterInfo> CurrentFilters { get; }

        void ClearFilters();
    }
}
