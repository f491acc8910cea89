/*
 * A generic base view model pages through a data set, optionally filtered and sorted, and exposes
 * the current page as Entries for a grid. Subclasses supply the counts and page fetches.
 * ApplyFilters and ApplySort go through ExecuteQueryAsync, which recounts the matches and then
 * loads a page. Page and page-size changes go through UpdatePageAsync. Both paths swap in a new
 * shared cancellation token source so a superseded request stops before writing its page, run the
 * data calls on the thread pool, and raise IsQuerying only if the work outlasts 200 ms.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System;
using Vortex.UI.Controls;
using System.Windows;

namespace Vortex.UI.ViewModels
{
    // T: The data model type
    public abstract class FilteredDataGridViewModel<T> : FrameworkViewModel, IClearableFilters
    {
        // --- Data Properties ---
        private IList<T> _entries;
        /// <summary>
        /// Cached first page of unfiltered, unsorted data, filled by UpdatePageAsyncInternal.
        /// ClearFilters shows it directly, and ExecuteQueryAsync skips querying when this exact
        /// instance is already in Entries.
        /// </summary>
        private IList<T> _unfilteredEntries;

        /// <summary>
        /// -1 means the total is not known yet. ExecuteQueryAsync then calls GetTotalCount, and
        /// until then UpdatePageAsync returns early, so page changes before the first query load
        /// nothing.
        /// </summary>
        private int _unfilteredEntriesCount = -1;

        // --- Core State Properties ---
        public List<ColumnFilterInfo> CurrentFilters { get; set; } = new List<ColumnFilterInfo>();

        /// <summary>
        /// Pages are 1-based. Offsets are computed as (page - 1) * PageSize.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 250; // Default page size
        private bool _isQuerying;
        /// <summary>
        /// Shared by both query paths. Each new request cancels and disposes the previous source,
        /// which marks older requests as stale.
        /// </summary>
        private CancellationTokenSource _filterCancellationTokenSource;
        // Guards the delayed busy flag against the query's own finally block.
        private readonly object _busyLock = new object();

        // --- Abstract methods to be implemented by your model-specific class ---
        protected abstract string BuildOrderByClause(string columnName, bool ascending);
        /// <summary>
        /// These data calls are invoked inside Task.Run, so implementations run off the UI thread.
        /// </summary>
        protected abstract int GetTotalCount();
        protected abstract IList<T> GetPage(int offset, int limit);
        protected abstract int GetFilteredCount(List<ColumnFilterInfo> filters);
        protected abstract IList<T> GetFilteredPage(int offset, int limit, List<ColumnFilterInfo> filters, string orderBy);
        // --------------------------------------------------------------------

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                // The page fetch is started without being awaited, so the setter returns before
                // the new page arrives.
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                    // NOTE: Page changes always use the latest CurrentFilters/CurrentSortOrderBy
                    UpdatePageAsync();
                }
            }
        }

        public int PageSize
        {
            get => _pageSize;
            set
            {
                if (_pageSize != value)
                {
                    _pageSize = value;
                    OnPropertyChanged(nameof(PageSize));
                    OnPropertyChanged(nameof(TotalPages));
                    // If current page is now too high, set to last valid page
                    if (CurrentPage > TotalPages && TotalPages > 0) CurrentPage = TotalPages;
                    else UpdatePageAsync();
                }
            }
        }

        public int TotalPages
        {
            get
            {
                // With no entries this reports one page, so page counters never show zero.
                // Example: 501 entries at size 250 gives ceil(2.004) = 3. Math.Max keeps a zero
                // size from dividing by zero.
                if (TotalEntriesCount <= 0) return 1;
                return (int)Math.Ceiling((double)TotalEntriesCount / Math.Max(1, PageSize));
            }
        }

        private int _totalEntriesCount;
        public int TotalEntriesCount
        {
            get => _totalEntriesCount;
            set
            {
                if (_totalEntriesCount != value)
                {
                    _totalEntriesCount = value;
                    OnPropertyChanged(nameof(TotalEntriesCount));
                    OnPropertyChanged(nameof(TotalPages));
                }
            }
        }

        /// <summary>
        /// Size of the whole unfiltered data set, whereas TotalEntriesCount is the number of rows
        /// matching the current filters.
        /// </summary>
        private int _totalDatasetCount;
        public int TotalDatasetCount
        {
            get => _totalDatasetCount;
            set
            {
                if (_totalDatasetCount != value)
                {
                    _totalDatasetCount = value;
                    OnPropertyChanged(nameof(TotalDatasetCount));
                }
            }
        }

        // Stores the ORDER BY clause built for the current sort
        protected string CurrentSortOrderBy { get; set; } = null;

        public bool IsQuerying
        {
            get => _isQuerying;
            set
            {
                if (_isQuerying != value)
                {
                    _isQuerying = value;
                    OnPropertyChanged(nameof(IsQuerying));
                    OnPropertyChanged(nameof(IsNotLoading));
                }
            }
        }

        public bool IsNotLoading => !IsQuerying;

        public System.Windows.Input.ICommand NextPageCommand { get; }
        public System.Windows.Input.ICommand PrevPageCommand { get; }
        public System.Windows.Input.ICommand Next5PagesCommand { get; }
        public System.Windows.Input.ICommand Prev5PagesCommand { get; }
        public System.Windows.Input.ICommand FirstPageCommand { get; }
        public System.Windows.Input.ICommand LastPageCommand { get; }

        /// <summary>
        /// Each command keeps the page within 1..TotalPages, and every assignment goes through the
        /// CurrentPage setter, which ignores an unchanged value. Example: on page 8 of 10, Next5
        /// sets min(13, 10) = 10.
        /// </summary>
        protected FilteredDataGridViewModel(string name) : base(name)
        {
            NextPageCommand = new SimpleRelayCommand(
                execute: _ => { if (CurrentPage < TotalPages) CurrentPage++; });

            PrevPageCommand = new SimpleRelayCommand(
                execute: _ => { if (CurrentPage > 1) CurrentPage--; });

            Next5PagesCommand = new SimpleRelayCommand(
                execute: _ => CurrentPage = Math.Min(CurrentPage + 5, TotalPages));

            Prev5PagesCommand = new SimpleRelayCommand(
                execute: _ => CurrentPage = Math.Max(CurrentPage - 5, 1));

            FirstPageCommand = new SimpleRelayCommand(
                execute: _ => CurrentPage = 1);

            LastPageCommand = new SimpleRelayCommand(
                execute: _ => CurrentPage = TotalPages);
        }

        public IList<T> Entries
        {
            get => _entries;
            set
            {
                if (_entries != value)
                {
                    _entries = value;
                    OnPropertyChanged(nameof(Entries));
                }
            }
        }

        /// <summary>
        /// Called by the DataGrid when the user applies new filters.
        /// </summary>
        public virtual async void ApplyFilters(IEnumerable<ColumnFilterInfo> filters)
        {
            // A null sequence becomes an empty list. ToList takes a snapshot, so later changes to
            // the caller's sequence do not affect the query.
            CurrentFilters = filters?.ToList() ?? new List<ColumnFilterInfo>();
            await ExecuteQueryAsync();
        }

        public void ClearFilters()
        {
            CurrentSortOrderBy = null;
            CurrentFilters = new List<ColumnFilterInfo>();
            // Cancels any running request and clears the busy flag at once.
            _filterCancellationTokenSource?.Cancel();
            IsQuerying = false;
            if(_unfilteredEntries != null)
            {
                TotalEntriesCount = _unfilteredEntriesCount;
                // Setting the page starts an UpdatePageAsync fetch. The ApplyFilters call below
                // replaces its token, so that fetch's page is dropped.
                if(_currentPage != 1) CurrentPage = 1; // Reset to first page
                // Shows the cached first page immediately. ExecuteQueryAsync then finds it
                // displayed with no filter or sort and returns without querying.
                Entries = _unfilteredEntries;
            }
            ApplyFilters(CurrentFilters);
        }

        protected void ResetUnfilteredCount()
        {
            // Forces the next ExecuteQueryAsync to recount the total and stops the cached page
            // from being reused.
            _unfilteredEntriesCount = -1;
            _unfilteredEntries = null;
        }

        /// <summary>
        /// Called by the DataGrid when the user requests a sort.
        /// </summary>
        public virtual async void ApplySort(string columnName, bool ascending)
        {
            // The built clause is stored. Any non-empty clause routes later counts and pages
            // through the filtered calls.
            CurrentSortOrderBy = BuildOrderByClause(columnName, ascending);
            await ExecuteQueryAsync(isSorting: true);
        }

        protected virtual async Task ExecuteQueryAsync(bool isSorting = false)
        {
            // The field points to the new source before the old one is cancelled, so a stale
            // request sees cancellation while newer code sees the new token.
            var previousTokenSource = _filterCancellationTokenSource;
            _filterCancellationTokenSource = new CancellationTokenSource();
            var token = _filterCancellationTokenSource.Token;

            previousTokenSource?.Cancel();
            previousTokenSource?.Dispose();

            bool isCompleted = false;
            // Delayed busy indicator. A query finishing in, say, 50 ms never shows loading.
            _ = Task.Run(async() =>
            {
                try
                {
                    await Task.Delay(200, token);
                    // isCompleted is set in the finally block below, under the same lock, so a
                    // query that finished within the delay leaves IsQuerying untouched.
                    lock (_busyLock)
                    {
                        if (token.IsCancellationRequested || isCompleted)
                            return;
                        this.IsQuerying = true;
                    }
                }
                catch(TaskCanceledException)
                {
                }
            });

            // Filter and sort state is read once, before any await, for this request.
            bool hasFilters = CurrentFilters != null && CurrentFilters.Any();
            bool hasSort = !string.IsNullOrEmpty(CurrentSortOrderBy);

            try
            {
                if (token.IsCancellationRequested) return;
                var filterList = CurrentFilters;

                // Get total unfiltered count (FAST, runs on background thread)
                if (_unfilteredEntriesCount == -1)
                {
                    // Runs only while the total is unknown. Passing the token to Task.Run only
                    // prevents the call from starting if the request is already cancelled.
                    var totalUnfilteredCount = await Task.Run(() => GetTotalCount(), token);
                    _unfilteredEntriesCount = totalUnfilteredCount;
                }
                TotalDatasetCount = _unfilteredEntriesCount;

                int totalMatchesCount;
                if(!hasFilters && !hasSort)
                {
                    // if the dataset is not filtered, or aggregated, the exact
                    // matches are whatever the dataset is.
                    // With no filter and no sort, if the cached first page is already on display,
                    // no query is needed.
                    if (_unfilteredEntries != null && Entries == _unfilteredEntries)
                        { this.IsQuerying = false; return; }
                
                    // With no filter and no sort, the match count is the cached total.
                    totalMatchesCount = _unfilteredEntriesCount;
                }
                else
                {
                    // A sort alone, without filters, still counts through GetFilteredCount.
                    totalMatchesCount = await Task.Run(() => GetFilteredCount(filterList), token);
                }
                if (token.IsCancellationRequested) return;

                TotalEntriesCount = totalMatchesCount;
                // Moving to page 1 triggers UpdatePageAsync through the setter, which cancels this
                // token and loads the page. This request's finally therefore leaves IsQuerying to
                // that newer call.
                if (_currentPage != 1)
                {
                    CurrentPage = 1;
                    return;
                }

                await UpdatePageAsyncInternal(token, hasFilters, hasSort);
            }
            catch(TaskCanceledException)
            {
                // Cancellation from Task.Run or the delay simply abandons this request.
                return;
            }
            finally
            {
                lock (_busyLock)
                {
                    // Marked under the lock so the delayed task cannot raise the busy flag
                    // afterwards. Only an uncancelled request clears the flag, because a cancelled
                    // one has been replaced by a newer request that owns it.
                    isCompleted = true;
                    if(!token.IsCancellationRequested)
                        this.IsQuerying = false;
                }
            }
        }

        /// <summary>
        /// Fetches the current page of data based on the existing filters and sort order.
        /// </summary>
        private async Task UpdatePageAsync()
        {
            // No page is loaded until a full query has counted the data set.
            if (_unfilteredEntriesCount == -1)
                return;

            var previousTokenSource = _filterCancellationTokenSource;
            _filterCancellationTokenSource = new CancellationTokenSource();
            var token = _filterCancellationTokenSource.Token;
            previousTokenSource?.Cancel();
            previousTokenSource?.Dispose();

            bool isCompleted = false;
            
            _ = Task.Run(async() =>
            {
                try
                {
                    await Task.Delay(200, token);
                    lock (_busyLock)
                    {
                        if (token.IsCancellationRequested || isCompleted)
                            return;
                        this.IsQuerying = true;
                    }
                }
                catch(TaskCanceledException)
                {
                }
            });

            try
            {
                
                // Reads the latest filters and sort, so paging keeps the current query.
                bool hasFilters = CurrentFilters != null && CurrentFilters.Any();
                bool hasSort = !string.IsNullOrEmpty(CurrentSortOrderBy);

                await UpdatePageAsyncInternal(token, hasFilters, hasSort);
            }
            catch(TaskCanceledException)
            {
                return;
            }
            finally
            {
                lock (_busyLock)
                {
                    isCompleted = true;
                    if(!token.IsCancellationRequested)
                        this.IsQuerying = false;
                }
            }
       }

        private async Task UpdatePageAsyncInternal(CancellationToken token, bool hasFilters, bool hasSort)
        {
            // Clamping writes the field rather than the property, so it does not start another
            // fetch; the notification below still updates the UI. Example: TotalPages 3 and page 5
            // becomes page 3.
            if (_currentPage < 1) _currentPage = 1;
            if (_currentPage > TotalPages && TotalPages > 0) _currentPage = TotalPages; // Ensure current page is within bounds
            OnPropertyChanged(nameof(CurrentPage)); // Notify UI if page was clamped

            // Example: page 3 at size 250 gives offset 500 and limit 250.
            int offset = (_currentPage - 1) * PageSize;
            int limit = PageSize;

            if (!hasFilters && !hasSort)
            {
                IList<T> page = await Task.Run(() => GetPage(offset, limit), token);
                if (token.IsCancellationRequested) return;
                // A new collection is created each time, so the reference check in the Entries
                // setter always raises a change.
                var pageEntries = new System.Collections.ObjectModel.ObservableCollection<T>(page);
                Entries = pageEntries; // Use the faster WPF list immediately
                // Only page 1 with no filter or sort is cached, together with its count.
                // ClearFilters and ExecuteQueryAsync compare Entries to this instance by
                // reference.
                if (_currentPage == 1)
                {
                    _unfilteredEntriesCount = TotalEntriesCount;
                    _unfilteredEntries = pageEntries;
                }
            }
            else
            {
                // Copied into locals so the background call uses this request's filters and sort,
                // even if they are replaced during the await.
                var filters = CurrentFilters;
                var orderBy = CurrentSortOrderBy;
                
                // Pass sort order to data access layer
                IList<T> page = await Task.Run(() =>
                    GetFilteredPage(offset, limit, filters, orderBy), token);

                // A stale request drops its page rather than overwriting results from a newer one.
                if (token.IsCancellationRequested) return;
                Entries = new System.Collections.ObjectModel.ObservableCollection<T>(page); // Use the faster WPF list immediately
            }
        }
    }
}
