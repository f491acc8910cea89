/*
 * Each test opens its own TempDatabase, writes rows through the handler and reads them back
 * through its count and filter queries or a direct SQLite connection. One test checks filtering of
 * MFT rows through the full-text index; the other checks that security, log and journal rows with
 * equal keys on different drives stay separate.
 */
using System;
using System.Collections.Generic;
using VortexMFT.Models;
using VortexMFT.Util;
using Xunit;

namespace VortexMFT.Tests
{
    public class SqliteHandlerTests
    {
        [Fact]
        public void StoredMftRowsAreCountedAndFilteredThroughTheFtsIndex()
        {
            using var db = new TempDatabase();
            db.Handler.InsertMFTEntries(new List<MFTEntry>
            {
                TempDatabase.Mft(30, @"X:\Users\bob", "notepad.exe", 2048),
                TempDatabase.Mft(31, @"X:\Users\bob", "report.docx", 100),
                TempDatabase.Mft(32, @"X:\Temp", "notes.txt", 5000),
            });
            // The filter queries below run after this rebuild, with rows already inserted.
            db.Handler.RebuildFtsAndCreateTriggers(false, false);

            Assert.Equal(3, db.Handler.GetMftCount());
            // "note" matches notes.txt and notepad.exe but not report.docx; Assert.Equal also
            // checks the order the handler returns.
            var byName = db.Handler.GetFilteredMftEntries(0, 10, new[] { TempDatabase.Filter("File Name", "note") });
            Assert.Equal(new[] { "notes.txt", "notepad.exe" }, byName.ConvertAll(e => e.FileName));
            // Sizes 5000 and 2048 are above 1000, while 100 is not.
            var bigger = db.Handler.GetFilteredMftEntries(0, 10, new[] { TempDatabase.Filter("File Size (B)", "1000", ColumnFilter.FilterMode.GreaterThan) });
            Assert.Equal(new[] { "notes.txt", "notepad.exe" }, bigger.ConvertAll(e => e.FileName));
            // FullPath joins the parent path and the file name.
            Assert.Equal(@"X:\Temp\notes.txt", bigger[0].FullPath);
        }

        [Fact]
        public void SecurityLogAndJournalRowsAreKeptPerDrive()
        {
            using var db = new TempDatabase();
            // Entry 30 appears on both drives, so rows are told apart by drive letter.
            var files = new List<MFTEntry> { TempDatabase.Mft(30, @"X:\", "x.txt"), TempDatabase.Mft(30, @"Y:\", "y1.txt"), TempDatabase.Mft(31, @"Y:\", "y2.txt") };
            files[1].DriveLetter = files[2].DriveLetter = "Y:";
            files.ForEach(f => f.SecurityId = 256);
            db.Handler.InsertMFTEntries(files);
            db.Handler.InsertSDHEntries(new List<SDHEntry>
            {
                new SDHEntry { SecurityId = 256, DriveLetter = "X:", TrustTier = "AdminOwned" },
                new SDHEntry { SecurityId = 256, DriveLetter = "Y:", TrustTier = "UserOwned" },
            });
            using var read = new global::SQLite.SQLiteConnection(db.Path);
            // Security ID 256 is used by one X: file and two Y: files, so UsageCount is counted
            // per drive: 1 and 2.
            Assert.Equal(1, read.ExecuteScalar<int>("SELECT UsageCount FROM SDHIndex WHERE DriveLetter = ?", "X:"));
            Assert.Equal(2, read.ExecuteScalar<int>("SELECT UsageCount FROM SDHIndex WHERE DriveLetter = ?", "Y:"));

            // The same LSN on two drives stays as two rows, and likewise the same USN below.
            db.Handler.InsertLogfileEntries(new List<LogfileEntry> { new LogfileEntry { LSN = 4096, DriveLetter = "X:" }, new LogfileEntry { LSN = 4096, DriveLetter = "Y:" } });
            Assert.Equal(2, db.Handler.GetLogfileCount());
            db.Handler.InsertUSNEntries(new List<USNEntry> { new USNEntry { UpdateSequenceNumber = 4096, DriveLetter = "X:" }, new USNEntry { UpdateSequenceNumber = 4096, DriveLetter = "Y:" } });
            Assert.Equal(2, db.Handler.GetUsnCount());
        }
    }
}
