/*
 * Tests the SQLite-backed grid view models against a temporary database: paging, filtering,
 * sorting, clearing, and the USN created-only filter. Each test seeds rows through the handler's
 * insert methods, rebuilds the index, and builds a view model. It then polls with Until, because
 * results arrive from background work rather than on return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Vortex.UI.Controls;
using Vortex.UI.ViewModels;
using VortexMFT.Models;
using VortexMFT.Tests;
using Xunit;

namespace Vortex.UI.Tests
{
    /// <summary>
    /// The grid view models on a real SQLiteHandler database, joined as MainWindowViewModel joins
    /// them. Their queries run in the background, so each check waits for its result.
    /// </summary>
    public class ViewModelTests
    {
        /// <summary>
        /// Polls every 10 ms and fails the test after 10 seconds. The condition is read on the test
        /// thread while background work changes the view model.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(10)) Assert.Fail("The view model did not reach the expected state.");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Reduces the shown page to file names so tests can compare row order.
        /// </summary>
        private static string[] Names(FilteredDataGridViewModel<MFTEntry> vm) => vm.Entries.Select(e => e.FileName).ToArray();

        private static TempDatabase MftDatabase()
        {
            var db = new TempDatabase();
            // The fourth argument is the file size: 5, 1, 4, 2 and 3. An ascending size sort over
            // the two .exe rows therefore gives two.exe (1) before four.exe (2).
            db.Handler.InsertMFTEntries(new List<MFTEntry>
            {
                TempDatabase.Mft(30, @"X:\a", "one.txt", 5),
                TempDatabase.Mft(31, @"X:\a", "two.exe", 1),
                TempDatabase.Mft(32, @"X:\a", "three.txt", 4),
                TempDatabase.Mft(33, @"X:\a", "four.exe", 2),
                TempDatabase.Mft(34, @"X:\a", "five.txt", 3),
            });
            // The index is built after the inserts. A false second argument keeps duplicate rows,
            // as GridQueryTests shows by setting it true.
            db.Handler.RebuildFtsAndCreateTriggers(false, false);
            return db;
        }

        private static SqliteDataViewModel<MFTEntry> MftViewModel(TempDatabase db)
        {
            var h = db.Handler;
            // Hands over the handler's order-by builder and its plain and filtered count and page
            // queries as delegates.
            return new SqliteDataViewModel<MFTEntry>("MFT", h.BuildMftOrderByClause, h.GetMftCount, h.GetMftEntries,
                h.GetFilteredMftCount, h.GetFilteredMftEntries);
        }

        [Fact]
        public void FirstPageLoadsOnConstructionAndThePagerMoves()
        {
            using var db = MftDatabase();
            var vm = MftViewModel(db);
            // Construction alone starts the first load. The ?. covers Entries before that load has
            // set it.
            Until(() => vm.Entries?.Count == 5);
            Assert.Equal(5, vm.TotalDatasetCount);

            // Newest access first: entries 34 down to 30.
            vm.PageSize = 2;
            // Setting PageSize to 2 triggers a reload, and ceiling(5 / 2) gives the 3 pages
            // checked next.
            Until(() => vm.Entries.Count == 2);
            Assert.Equal(3, vm.TotalPages);
            vm.NextPageCommand.Execute(null);
            // In the newest-first order 34, 33, 32, 31, 30, page 2 holds 32 and 31, which are
            // three.txt and two.exe.
            Until(() => Names(vm).SequenceEqual(new[] { "three.txt", "two.exe" }));
            Assert.Equal(2, vm.CurrentPage);
            vm.LastPageCommand.Execute(null);
            // The last page holds the single leftover row, entry 30.
            Until(() => Names(vm).SequenceEqual(new[] { "one.txt" }));
            Assert.Equal(3, vm.CurrentPage);
        }

        [Fact]
        public void FiltersNarrowTheCountSortOrdersAndClearingRestoresTheFirstPage()
        {
            using var db = MftDatabase();
            var vm = MftViewModel(db);
            Until(() => vm.Entries?.Count == 5);
            // Keeps the unfiltered first page to check later that clearing brings back this same
            // instance.
            var firstPage = vm.Entries;

            // Matches the two .exe rows. TotalEntriesCount follows the filter, while
            // TotalDatasetCount stays at 5.
            vm.ApplyFilters(new[] { new ColumnFilterInfo { ColumnName = "Extension", SearchText = "exe", Mode = 0 } });
            Until(() => vm.TotalEntriesCount == 2 && vm.Entries.Count == 2);
            Assert.Equal(5, vm.TotalDatasetCount);

            // The sort keeps the filter in place, so it orders only the two .exe rows, smallest
            // first.
            vm.ApplySort("File Size (B)", true);
            Until(() => Names(vm).SequenceEqual(new[] { "two.exe", "four.exe" }));

            vm.ClearFilters();
            Until(() => vm.TotalEntriesCount == 5 && vm.Entries.Count == 5);
            // Same checks reference identity rather than equal contents: clearing shows the list
            // loaded for the unfiltered first page.
            Assert.Same(firstPage, vm.Entries);
            // Read through IClearableFilters, the way the grid reads it when restoring its header
            // boxes.
            Assert.Empty(((IClearableFilters)vm).CurrentFilters);
        }

        [Fact]
        public void UsnFilterCreatedLeavesOnlyFileCreateRows()
        {
            using var db = new TempDatabase();
            // Rows 1 and 3 are creates. Rows 2 and 4 are an extend and a delete of the same file
            // as row 1.
            db.Handler.InsertUSNEntries(new List<USNEntry>
            {
                new USNEntry { UpdateSequenceNumber = 1, FileReferenceNumber = 1, Name = "a.txt", IsFileCreate = true },
                new USNEntry { UpdateSequenceNumber = 2, FileReferenceNumber = 1, Name = "a.txt", IsDataExtend = true },
                new USNEntry { UpdateSequenceNumber = 3, FileReferenceNumber = 2, Name = "b.txt", IsFileCreate = true },
                new USNEntry { UpdateSequenceNumber = 4, FileReferenceNumber = 1, Name = "a.txt", IsFileDelete = true },
            });
            db.Handler.RebuildFtsAndCreateTriggers(false, false);
            var vm = new UsnViewModel(db.Handler);
            Until(() => vm.Entries?.Count == 4);

            // FilterCreated narrows the view to the two create rows, whose PrimaryAction is
            // FileCreate.
            vm.FilterCreated = true;
            Until(() => vm.TotalEntriesCount == 2 && vm.Entries.Count == 2);
            Assert.All(vm.Entries, e => Assert.Equal("FileCreate", e.PrimaryAction));
            // The journal's whole count stays the dataset total.
            Until(() => vm.TotalDatasetCount == 4);
        }
    }
}
