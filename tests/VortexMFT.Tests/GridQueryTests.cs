/*
 * Tests the handler's filtered grid queries, sort clauses and duplicate reduction on one shared
 * database. GridDatabase seeds a few rows per table, builds the index and generates anomalies
 * once, and xUnit's class fixture hands that one instance to every GridQueryTests test. MftNames
 * checks that the filtered page and the filtered count agree, and returns the names sorted so
 * comparisons ignore query order. The duplicate test builds its own database, because reducing
 * duplicates removes rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VortexMFT.Models;
using VortexMFT.Util;
using Xunit;
using static VortexMFT.Tests.TempDatabase;

namespace VortexMFT.Tests
{
    /// <summary>
    /// A database with a few rows in every table, indexed as the pipeline does.
    /// </summary>
    public sealed class GridDatabase : IDisposable
    {
        public TempDatabase Db { get; } = new TempDatabase();

        public GridDatabase()
        {
            // The sizes are 2048, 100, 5000 and 300 for notepad, report, notes and old; the size
            // filters below rely on them.
            var notepad = Mft(70, @"X:\Users\bob", "notepad.exe", 2048);
            notepad.Created0x10 = new DateTime(2024, 1, 1);
            notepad.SecurityId = 300;
            // notepad.exe and old.exe carry LSN 0, and notepad.exe also has a security ID of its
            // own. The severity test finds anomalies for only these two files.
            notepad.LogfileSequenceNumber = 0;
            var notes = Mft(72, @"X:\Temp", "notes.txt", 5000);
            notes.Created0x10 = new DateTime(2024, 2, 1);
            // notes.txt is the only deleted row, which the Is Deleted filters expect.
            notes.IsDeleted = true;
            // Its folder Y:\from X: contains X: without starting with it, so the Full Path filter
            // X: leaves it out.
            var old = Mft(73, @"Y:\from X:", "old.exe", 300);
            old.Created0x10 = new DateTime(2023, 1, 1);
            old.LogfileSequenceNumber = 0;
            // report.docx has no SI creation time set, which is the NULL case the negated 2024
            // filter must keep.
            Db.Handler.InsertMFTEntries(new List<MFTEntry> { notepad, Mft(71, @"X:\Users\bob", "report.docx", 100), notes, old });

            Db.Handler.InsertUSNEntries(new List<USNEntry>
            {
                new USNEntry { UpdateSequenceNumber = 1, FileReferenceNumber = 1, Name = "a.exe", Ext = "exe", IsFileCreate = true },
                new USNEntry { UpdateSequenceNumber = 2, FileReferenceNumber = 1, Name = "a.exe", Ext = "exe", IsFileDelete = true },
                new USNEntry { UpdateSequenceNumber = 3, FileReferenceNumber = 2, Name = "b.txt", Ext = "txt", IsFileCreate = true },
            });
            Db.Handler.InsertLogfileEntries(new List<LogfileEntry>
            {
                new LogfileEntry { LSN = 1, TransactionId = 7, RedoOperationName = "AddIndexEntryRoot", TargetPath = @"X:\Users" },
                new LogfileEntry { LSN = 2, TransactionId = 8, RedoOperationName = "Noop", TargetPath = @"X:\Temp" },
            });
            // One directory row and one file row, for the IsDirectory true and false filters.
            Db.Handler.InsertI30Entries(new List<I30Entry>
            {
                new I30Entry { FileReferenceNumber = 1, EntryNumber = 1, FileName = "bob", IsDirectory = true, DriveLetter = "X:" },
                new I30Entry { FileReferenceNumber = 2, EntryNumber = 2, FileName = "a.txt", DriveLetter = "X:" },
            });
            // Only the first MAC starts with AA:BB.
            Db.Handler.InsertObjectIdEntries(new List<ObjectIdEntry>
            {
                new ObjectIdEntry { ObjectId = "1", ExtractedMacAddress = "AA:BB:CC:00:00:01" },
                new ObjectIdEntry { ObjectId = "2", ExtractedMacAddress = "00:11:22:33:44:55" },
            });
            Db.Handler.RebuildFtsAndCreateTriggers(false, false);
            // Anomalies are generated once here for the severity test.
            Db.Handler.GenerateAllAnomalies();
        }

        public void Dispose() => Db.Dispose();
    }

    public class GridQueryTests : IClassFixture<GridDatabase>
    {
        private readonly VortexMFT.SQLite.SQLiteHandler _h;

        public GridQueryTests(GridDatabase grid)
        {
            _h = grid.Db.Handler;
        }

        private string[] MftNames(params ColumnFilter[] filters)
        {
            var rows = _h.GetFilteredMftEntries(0, 100, filters);
            Assert.Equal(rows.Count, _h.GetFilteredMftCount(filters));
            return rows.Select(e => e.FileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void MftTextFiltersUseFtsLikeOrTermsAndDriveAnchors()
        {
            // pad.ex matches inside notepad.exe, so a part of a name is enough.
            Assert.Equal(new[] { "notepad.exe" }, MftNames(Filter("File Name", "pad.ex")));
            // The | separates alternatives, matching report or old.
            Assert.Equal(new[] { "old.exe", "report.docx" }, MftNames(Filter("File Name", "report|old")));
            Assert.Equal(new[] { "notepad.exe", "notes.txt", "report.docx" }, MftNames(Filter("Full Path", "X:")));
            // NOT LIKE on a NULL creation time would drop the row without the IS NULL branch.
            Assert.Equal(new[] { "old.exe", "report.docx" }, MftNames(Filter("Created (SI)", "2024", ColumnFilter.FilterMode.Negated)));
        }

        [Fact]
        public void MftComparisonFiltersAndFlags()
        {
            // LessThan is strict: old.exe at exactly 300 is excluded, leaving only report.docx at
            // 100.
            Assert.Equal(new[] { "report.docx" }, MftNames(Filter("File Size (B)", "300", ColumnFilter.FilterMode.LessThan)));
            // The range 200-3000 takes notepad.exe (2048) and old.exe (300); 100 and 5000 fall
            // outside it.
            Assert.Equal(new[] { "notepad.exe", "old.exe" }, MftNames(Filter("File Size (B)", "200-3000", ColumnFilter.FilterMode.InRange)));
            // ExactMatch ignores case here, so NOTES.TXT finds notes.txt.
            Assert.Equal(new[] { "notes.txt" }, MftNames(Filter("File Name", "NOTES.TXT", ColumnFilter.FilterMode.ExactMatch)));
            Assert.Equal(new[] { "notes.txt" }, MftNames(Filter("Is Deleted", "true")));
            // Capitalized False still matches the three live rows.
            Assert.Equal(3, MftNames(Filter("Is Deleted", "False")).Length);
        }

        [Fact]
        public void MftSortAndPaging()
        {
            // An unknown column yields null instead of an ORDER BY clause.
            Assert.Null(_h.BuildMftOrderByClause("No Such Column", true));
            string bySize = _h.BuildMftOrderByClause("File Size (B)", true);
            // Ascending sizes are 100, 300, 2048 and 5000, so arguments 1 and 2 return the second
            // and third rows: old.exe and notepad.exe.
            var page = _h.GetFilteredMftEntries(1, 2, new List<ColumnFilter>(), bySize);
            Assert.Equal(new[] { "old.exe", "notepad.exe" }, page.Select(e => e.FileName));
        }

        [Fact]
        public void UsnActionClauseCombinesWithColumnFilters()
        {
            // The action clause is raw SQL over the USN table under the alias u.
            const string created = "(u.PrimaryAction = 'FileCreate')";
            var filters = new[] { Filter("Extension", "exe") };
            // Rows 1 and 2 are a.exe, and with the create clause only row 1 remains.
            Assert.Equal(1, _h.GetFilteredUsnCountWithActionFilter(filters, created));
            var rows = _h.GetFilteredUsnEntriesWithActionFilter(0, 10, filters, null, created);
            Assert.Equal(1L, Assert.Single(rows).UpdateSequenceNumber);
            // Without column filters, the clause alone counts the two creates, rows 1 and 3.
            Assert.Equal(2, _h.GetUsnCountWithActionFilter(created));
        }

        [Fact]
        public void LogfileI30AndObjectIdFilters()
        {
            // Transaction 7 is the AddIndexEntryRoot record on X:\Users.
            var tx = new[] { Filter("Transaction ID", "7", ColumnFilter.FilterMode.ExactMatch) };
            Assert.Equal(1, _h.GetFilteredLogfileCount(tx));
            Assert.Equal(@"X:\Users", Assert.Single(_h.GetFilteredLogfileEntries(0, 10, tx)).TargetPath);

            var dirs = new[] { Filter("IsDirectory", "true") };
            Assert.Equal(1, _h.GetFilteredI30Count(dirs));
            Assert.Equal("bob", Assert.Single(_h.GetFilteredI30Entries(0, 10, dirs)).FileName);
            // false used as an ExactMatch finds the one file row, a.txt.
            Assert.Equal(1, _h.GetFilteredI30Count(new[] { Filter("IsDirectory", "false", ColumnFilter.FilterMode.ExactMatch) }));

            // A prefix of the first MAC only.
            var mac = new[] { Filter("MAC Address", "AA:BB") };
            Assert.Equal(1, _h.GetFilteredObjectIdCount(mac));
            Assert.Equal("1", Assert.Single(_h.GetFilteredObjectIdEntries(0, 10, mac)).ObjectId);
        }

        [Fact]
        public void AnomaliesSortBySeverityWeightThenNewestFirst()
        {
            var all = new List<ColumnFilter>();
            var down = _h.GetFilteredAnomalyEntries(0, 10, all, _h.BuildAnomalyOrderByClause("Severity", false));
            Assert.Equal(new[] { "Severe notepad.exe", "Severe old.exe", "Low notepad.exe" }, down.Select(a => a.Severity + " " + a.FileName));
            // Ascending reverses the severity weight, but the two Severe rows keep the same order
            // among themselves.
            var up = _h.GetFilteredAnomalyEntries(0, 10, all, _h.BuildAnomalyOrderByClause("Severity", true));
            Assert.Equal(new[] { "Low notepad.exe", "Severe notepad.exe", "Severe old.exe" }, up.Select(a => a.Severity + " " + a.FileName));
            Assert.Equal(2, _h.GetFilteredAnomalyCount(new[] { Filter("Severity", "Severe") }));
        }

        [Fact]
        public void ReducingDuplicatesKeepsOneRowPerPathAndAccessTimeInTheIndex()
        {
            using var db = new TempDatabase();
            var time = new DateTime(2024, 1, 1);
            // Rows 80 and 81 differ only in the letter case of folder and name and share an access
            // time; 82 has another name.
            db.Handler.InsertMFTEntries(new List<MFTEntry>
            {
                Mft(80, @"X:\Users\bob", "Twin.txt", access: time),
                Mft(81, @"X:\users\BOB", "twin.TXT", access: time),
                Mft(82, @"X:\Users\bob", "twin2.txt", access: time),
            });
            // A true second argument reduces duplicates: 81 folds into 80, leaving 2 rows.
            db.Handler.RebuildFtsAndCreateTriggers(false, true);
            Assert.Equal(2, db.Handler.GetMftCount());
            var found = db.Handler.GetFilteredMftEntries(0, 10, new[] { Filter("File Name", "twin") });
            // Entry 80, the first one inserted, is the one kept.
            Assert.Equal(new long[] { 80, 82 }, found.Select(e => e.EntryNumber).OrderBy(n => n));
        }
    }
}
