using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VortexMFT.Util;
using Vortex.UI.Controls;

namespace Vortex.UI.ViewModels
{
    /// <summary>
    /// A FilteredDataGridViewModel subclass backed by a SQLite query function.
    /// Used for MFT, Logfile, I30, ObjectId and Anomaly tabs that query SQLite as the source of truth.
    /// </summary>
    public class SqliteDataViewModel<T> : FilteredDataGridViewModel<T>
    {
        /// <summary>
        /// Each delegate may be null. A null delegate or null result yields an empty string, 0 or
        /// an empty list instead.
        /// </summary>
        private readonly Func<string, bool, string> _buildOrderBy;
        private readonly Func<int> _getTotalCount;
        private readonly Func<int, int, IList<T>> _getPage;
        private readonly Func<List<ColumnFilter>, int> _getFilteredCount;
        private readonly Func<int, int, List<ColumnFilter>, string, IList<T>> _getFilteredPage;

        /// <summary>
        /// Creates a new SQLite-backed DataGrid view model.
        /// </summary>
        /// <param name="name">Display name of the dataset.</param>
        /// <param name="buildOrderBy">Function to build an ORDER BY clause from column name + direction.</param>
        /// <param name="getTotalCount">Function to get total record count.</param>
        /// <param name="getPage">Function to get a page of records (offset, limit) -> IList.</param>
        /// <param name="getFilteredCount">Function to get count of filtered records.</param>
        /// <param name="getFilteredPage">Function to get filtered page of records (offset, limit, filters, orderBy).</param>
        public SqliteDataViewModel(
            string name,
            Func<string, bool, string> buildOrderBy,
            Func<int> getTotalCount,
            Func<int, int, IList<T>> getPage,
            Func<List<ColumnFilter>, int> getFilteredCount,
            Func<int, int, List<ColumnFilter>, string, IList<T>> getFilteredPage)
            : base(name)
        {
            _buildOrderBy = buildOrderBy;
            _getTotalCount = getTotalCount;
            _getPage = getPage;
            _getFilteredCount = getFilteredCount;
            _getFilteredPage = getFilteredPage;

            // Immediately load page 1
            _ = ExecuteQueryAsync(false);
        }

        protected override string BuildOrderByClause(string columnName, bool ascending)
        {
            return _buildOrderBy?.Invoke(columnName, ascending) ?? string.Empty;
        }

        protected override int GetTotalCount()
        {
            return _getTotalCount?.Invoke() ?? 0;
        }

        protected override IList<T> GetPage(int offset, int limit)
        {
            return _getPage?.Invoke(offset, limit) ?? new List<T>();
        }

        protected override int GetFilteredCount(List<ColumnFilterInfo> filters)
        {
            var sqlFilters = MapFilters(filters);
            return _getFilteredCount?.Invoke(sqlFilters) ?? 0;
        }

        protected override IList<T> GetFilteredPage(int offset, int limit, List<ColumnFilterInfo> filters, string orderBy)
        {
            var sqlFilters = MapFilters(filters);
            return _getFilteredPage?.Invoke(offset, limit, sqlFilters, orderBy) ?? new List<T>();
        }

        /// <summary>
        /// Copies each ColumnFilterInfo into the ColumnFilter type the handler takes. A null list
        /// becomes an empty list, so the handler never receives null.
        /// </summary>
        private List<ColumnFilter> MapFilters(List<ColumnFilterInfo> filters)
        {
            if (filters == null) return new List<ColumnFilter>();
            return filters.Select(f => new ColumnFilter
            {
                ColumnName = f.ColumnName,
                SearchText = f.SearchText,
                Mode = f.Mode
            }).ToList();
        }
    }
}
