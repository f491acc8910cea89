/*
 * Runs DatabaseManager end to end on the shared NTFS image fixture, then reopens MFTPlusDB.db with
 * a separate SQLiteHandler to check what was stored. Run follows the pipeline order: prepare,
 * initialize, parse, map paths, store, and finalize with duplicate reduction. It also requires at
 * least one anomaly. Another test drops a table before storing, checking that the failed write
 * stops finalization with only the WritingLocalDatabase step reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VortexMFT.Core;
using VortexMFT.Data;
using VortexMFT.Models;
using VortexMFT.Services;
using VortexMFT.SQLite;
using Xunit;

namespace VortexMFT.Tests
{
    /// <summary>
    /// The steps Start() runs after detection, on the image, through DatabaseManager.
    /// </summary>
    [Collection("image")]
    public class DatabaseManagerTests
    {
        private readonly NtfsImage _image;

        public DatabaseManagerTests(NtfsImage image)
        {
            _image = image;
        }

        private SQLiteHandler Run(bool parseOnlyMFT)
        {
            // The manager is disposed before a second handler opens the same file for reading.
            using (var manager = new DatabaseManager())
            {
                manager.PrepareEnvironment();
                manager.Initialize(parseOnlyMFT);
                var data = _image.Parse(parseOnlyMFT: parseOnlyMFT);
                new EnrichmentService().ApplyPathMappings(data);
                manager.StoreData(NtfsImage.Drive, data);
                manager.FinalizeDatabaseProcessing(true);
                Assert.True(manager.GetTotalAnomalies() > 0);
            }
            var handler = new SQLiteHandler(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFTPlusDB.db"));
            handler.Initialize(false);
            return handler;
        }

        [Fact]
        public void FullRunStoresEveryTableAndReportsADownloadedBinaryInSystem32()
        {
            using var handler = Run(parseOnlyMFT: false);
            Assert.True(handler.GetMftCount() > 0);
            // The image yields three journal records, one logfile record and two object IDs.
            Assert.Equal(3, handler.GetUsnCount());
            Assert.Equal(1, handler.GetLogfileCount());
            Assert.True(handler.GetI30Count() > 0);
            Assert.Equal(2, handler.GetObjectIdCount());
            // Single fails unless exactly one anomaly has this description.
            var drop = handler.GetAnomalyEntries(0, 1000).Single(a => a.Description == "Downloaded binary in System32");
            Assert.Equal(@"X:\Windows\System32\evil.exe", drop.FullPath);
        }

        [Fact]
        public void ABatchThatFailsToWriteStopsTheRunBeforeTheIndexes()
        {
            var steps = new List<string>();
            using var manager = new DatabaseManager { OnProgress = steps.Add };
            manager.PrepareEnvironment();
            manager.Initialize();
            // Dropping SDHIndex from a second connection makes the SDH batch's write fail.
            using (var other = new global::SQLite.SQLiteConnection(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFTPlusDB.db")))
            {
                other.Execute("DROP TABLE SDHIndex");
            }
            // Only an SDH row is stored, so the dropped table is the one being written.
            manager.StoreData(NtfsImage.Drive, new ExtractedDriveData { SdhEntries = new List<SDHEntry> { new SDHEntry { SecurityId = 256, DriveLetter = "X:" } } });
            // The failure surfaces from FinalizeDatabaseProcessing, since StoreData returned
            // normally.
            Assert.Throws<InvalidOperationException>(() => manager.FinalizeDatabaseProcessing());
            // Only the first progress step was reported, so no index step ran.
            Assert.Equal(new[] { "WritingLocalDatabase" }, steps);
        }

        [Fact]
        public void ParseOnlyMftRunEndsWithTheMftRulesAnomalies()
        {
            using var handler = Run(parseOnlyMFT: true);
            // A parse-only run leaves the journal table empty.
            Assert.Equal(0, handler.GetUsnCount());
            var types = handler.GetAnomalyEntries(0, 1000).Select(a => a.Description).ToList();
            Assert.Contains("Downloaded binary in System32", types);
            Assert.Contains("Zeroed LSN on active file", types);
        }
    }
}
