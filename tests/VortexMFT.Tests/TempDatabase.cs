/*
 * Creates a SQLite database in a uniquely named temp file and initializes it. On dispose it closes
 * the handler and deletes the database file along with any "-wal" and "-shm" side files. Static
 * helpers build MFTEntry rows and ColumnFilter objects for tests.
 */
using System;
using System.IO;
using VortexMFT.Models;
using VortexMFT.SQLite;
using VortexMFT.Util;

namespace VortexMFT.Tests
{
    /// <summary>
    /// A SQLiteHandler on a temporary file, initialized as the pipeline does.
    /// </summary>
    public sealed class TempDatabase : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own file.
        /// </summary>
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
            // The handler is disposed first so the file is closed before deletion; File.Delete
            // does not throw when a side file is absent.
            foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(Path + suffix);
        }

        public static MFTEntry Mft(long entry, string parentPath, string name, long size = 0, DateTime? access = null)
        {
            // Extension drops the leading dot, so "a.txt" gives "txt" and "README" gives "".
            // Without an access value, the time is a fixed base plus one minute per entry number,
            // so entry 5 is five minutes after entry 0.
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
}
