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
            db.Handler.RebuildFtsAndCreateTriggers(false, false);

            Assert.Equal(3, db.Handler.GetMftCount());
            var byName = db.Handler.GetFilteredMftEntries(0, 10, new[] { TempDatabase.Filter("File Name", "note") });
            Assert.Equal(new[] { "notes.txt", "notepad.exe" }, byName.ConvertAll(e => e.FileName));
            var bigger = db.Handler.GetFilteredMftEntries(0, 10, new[] { TempDatabase.Filter("File Size (B)", "1000", ColumnFilter.FilterMode.GreaterThan) });
            Assert.Equal(new[] { "notes.txt", "notepad.exe" }, bigger.ConvertAll(e => e.FileName));
            Assert.Equal(@"X:\Temp\notes.txt", bigger[0].FullPath);
        }
    }
}
