using System;
using System.Collections.Generic;
using System.IO;
using VortexMFT.Models;
using VortexMFT.SQLite;
using VortexMFT.Util;
using Xunit;

namespace VortexMFT.Tests
{
    /// <summary>
    /// A SQLiteHandler on a temporary file, initialized as the pipeline does.
    /// </summary>
    public sealed class TempDatabase : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vortex-" + Guid.NewGuid().ToString("N") + ".db");
        public SQLiteHandler Handler { get; }

        public TempDatabase(bool parseOnlyMFT = false)
        {
            Handler = new SQLiteHandler(Path);
            Handler.Initialize(parseOnlyMFT);
        }

        public void Dispose()
        {
            Handler.Dispose();
            foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(Path + suffix);
        }

        public static MFTEntry Mft(long entry, string parentPath, string name, long size = 0, DateTime? access = null)
        {
            return new MFTEntry
            {
                EntryNumber = entry, ParentPath = parentPath, FileName = name, DriveLetter = "X:",
                Extension = System.IO.Path.GetExtension(name).TrimStart('.'), FileSize = size,
                LastAccess0x10 = access ?? new DateTime(2024, 1, 1).AddMinutes(entry),
                LogfileSequenceNumber = 1
            };
        }

        public static ColumnFilter Filter(string column, string text, int mode = ColumnFilter.FilterMode.Text)
        {
            return new ColumnFilter { ColumnName = column, SearchText = text, Mode = mode };
        }
    }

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
