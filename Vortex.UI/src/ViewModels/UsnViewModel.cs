/*
 * Pages USN journal rows from the SQLite handler with optional action filters for create, delete,
 * rename, data change and close. The selected actions are joined with OR and applied together with
 * the grid's column filters. Changing a filter property resets the unfiltered count and starts a
 * new query through the base class, and every count and page override rebuilds the action clause,
 * so each query reflects the current flags. After each query the shown total is overwritten with
 * the unfiltered journal count, which is read once and cached.
 */
using System.Linq;
using System.Threading.Tasks;
using VortexMFT;
using VortexMFT.SQLite;
using VortexMFT.Util;

namespace Vortex.UI.ViewModels
{
    /// <summary>
    /// ViewModel for USN/Journal data supporting predefined filter queries.
    /// </summary>
    public class UsnViewModel : FilteredDataGridViewModel<VortexMFT.Models.USNEntry>
    {
        /// <summary>
        /// Supplied by the caller and used for every count, page and ordering query; it is assigned
        /// before the constructor starts its first query, which reads it.
        /// </summary>
        private readonly SQLiteHandler _sqliteHandler;
        private bool _filterCreated;
        private bool _filterDeleted;
        private bool _filterRenames;
        private bool _filterDataChanged;
        private bool _filterClose;

        public bool FilterCreated
        {
            get => _filterCreated;
            // On a change this raises PropertyChanged, resets the base's unfiltered count and
            // starts a new query without awaiting it; assigning the same value does nothing, and
            // the other four filter properties behave the same way.
            set { if (_filterCreated != value) { _filterCreated = value; OnPropertyChanged(); ResetUnfilteredCount(); _ = ExecuteQueryAsync(false); } }
        }

        public bool FilterDeleted
        {
            get => _filterDeleted;
            set { if (_filterDeleted != value) { _filterDeleted = value; OnPropertyChanged(); ResetUnfilteredCount(); _ = ExecuteQueryAsync(false); } }
        }

        public bool FilterRenames
        {
            get => _filterRenames;
            set { if (_filterRenames != value) { _filterRenames = value; OnPropertyChanged(); ResetUnfilteredCount(); _ = ExecuteQueryAsync(false); } }
        }

        public bool FilterDataChanged
        {
            get => _filterDataChanged;
            set { if (_filterDataChanged != value) { _filterDataChanged = value; OnPropertyChanged(); ResetUnfilteredCount(); _ = ExecuteQueryAsync(false); } }
        }

        public bool FilterClose
        {
            get => _filterClose;
            set { if (_filterClose != value) { _filterClose = value; OnPropertyChanged(); ResetUnfilteredCount(); _ = ExecuteQueryAsync(false); } }
        }

        /// <summary>
        /// -1 marks that the unfiltered journal count has not been read yet; it is read on the
        /// first query and reused for the life of this instance.
        /// </summary>
        private int _trueTotalCount = -1;

        public UsnViewModel(SQLiteHandler sqliteHandler) : base("USN")
        {
            _sqliteHandler = sqliteHandler;
            // Starts the first page load without awaiting it, so construction returns before any
            // rows arrive.
            _ = ExecuteQueryAsync(false);
        }

        /// <summary>
        /// Returns null when no flag is set, which selects the handler methods without an action
        /// filter. For example, with FilterCreated and FilterClose set the result is
        /// "(u.PrimaryAction = 'FileCreate' OR u.PrimaryAction = 'Close')". The clause is built
        /// only from the fixed strings below.
        /// </summary>
        private string BuildActionWhereClause()
        {
            var conditions = new System.Collections.Generic.List<string>();

            if (_filterCreated) conditions.Add("u.PrimaryAction = 'FileCreate'");
            if (_filterDeleted) conditions.Add("u.PrimaryAction = 'FileDelete'");
            if (_filterRenames) conditions.Add("(u.PrimaryAction = 'RenameOldName' OR u.PrimaryAction = 'RenameNewName')");
            if (_filterDataChanged) conditions.Add("(u.PrimaryAction = 'DataOverwrite' OR u.PrimaryAction = 'DataExtend' OR u.PrimaryAction = 'DataTruncation')");
            if (_filterClose) conditions.Add("u.PrimaryAction = 'Close'");

            if (conditions.Count == 0)
                return null;

            // The outer parentheses keep the OR group together when it is combined with other
            // conditions.
            return "(" + string.Join(" OR ", conditions) + ")";
        }

        protected override async Task ExecuteQueryAsync(bool isSorting = false)
        {
            if (_trueTotalCount == -1)
            {
                // Counted on a worker thread, like the base query's own work.
                _trueTotalCount = await Task.Run(() => _sqliteHandler.GetUsnCount());
            }
            
            // The base query sets its own total first, so overwriting it afterwards keeps the
            // journal-wide count on display whatever filters are active.
            await base.ExecuteQueryAsync(isSorting);
            // Always force the true total count instead of the filtered count
            TotalDatasetCount = _trueTotalCount;
        }

        protected override string BuildOrderByClause(string columnName, bool ascending)
        {
            return _sqliteHandler.BuildUsnOrderByClause(columnName, ascending);
        }

        protected override int GetTotalCount()
        {
            // With any action flag set, this counts only the matching actions; it is the count for
            // the current filter state, not the cached total that is displayed.
            string actionClause = BuildActionWhereClause();
            if (actionClause != null)
                return _sqliteHandler.GetUsnCountWithActionFilter(actionClause);
            // No action filter — just return total count
            return _sqliteHandler.GetUsnCount();
        }

        protected override System.Collections.Generic.IList<VortexMFT.Models.USNEntry> GetPage(int offset, int limit)
        {
            string actionClause = BuildActionWhereClause();
            if (actionClause != null)
                return _sqliteHandler.GetUsnEntriesWithActionFilter(offset, limit, actionClause);
            return _sqliteHandler.GetUsnEntries(offset, limit);
        }

        protected override int GetFilteredCount(System.Collections.Generic.List<Controls.ColumnFilterInfo> filters)
        {
            // Both filter kinds apply here: the column filters are mapped to the handler's
            // ColumnFilter objects, and the action clause, if any, is passed alongside them.
            var sqlFilters = MapFilters(filters);
            string actionClause = BuildActionWhereClause();
            if (actionClause != null)
                return _sqliteHandler.GetFilteredUsnCountWithActionFilter(sqlFilters, actionClause);
            return _sqliteHandler.GetFilteredUsnCount(sqlFilters);
        }

        protected override System.Collections.Generic.IList<VortexMFT.Models.USNEntry> GetFilteredPage(int offset, int limit, System.Collections.Generic.List<Controls.ColumnFilterInfo> filters, string orderBy)
        {
            var sqlFilters = MapFilters(filters);
            string actionClause = BuildActionWhereClause();
            if (actionClause != null)
                return _sqliteHandler.GetFilteredUsnEntriesWithActionFilter(offset, limit, sqlFilters, orderBy, actionClause);
            return _sqliteHandler.GetFilteredUsnEntries(offset, limit, sqlFilters, orderBy);
        }

        private System.Collections.Generic.List<ColumnFilter> MapFilters(System.Collections.Generic.List<Controls.ColumnFilterInfo> filters)
        {
            // A null list maps to an empty list; otherwise each entry copies its column name,
            // search text and mode.
            if (filters == null) return new System.Collections.Generic.List<ColumnFilter>();
            return filters.Select(f => new ColumnFilter
            {
                ColumnName = f.ColumnName,
                SearchText = f.SearchText,
                Mode = f.Mode
            }).ToList();
        }
    }
}
