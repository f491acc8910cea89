/*
 * Tests the anomaly rules of GenerateAllAnomalies on small hand-built MFT, USN, object ID and I30
 * rows. Scan rebuilds the index, runs the scan and returns (type, file name) pairs, so each test
 * asserts which files a rule flags and which it leaves alone. The Mft and Usn helpers build rows
 * around the fixed time T and set only the fields a rule looks at. The last test drops a table
 * from a second connection to check that anomalies stored by an earlier scan survive a failing
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VortexMFT.Models;
using Xunit;

namespace VortexMFT.Tests
{
    /// <summary>
    /// SQLiteHandler.GenerateAllAnomalies on rows stored by its own Insert* methods, with the
    /// index built as the pipeline builds it.
    /// </summary>
    public class AnomalyScanTests
    {
        /// <summary>
        /// A fixed UTC reference time. Every MFT row's $FILE_NAME creation time and every USN
        /// timestamp is T, so the rules compare other times against it.
        /// </summary>
        private static readonly DateTime T = new DateTime(2024, 6, 1, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Reads at most 1000 anomalies, far more than any test here produces.
        /// </summary>
        private static List<(string Type, string File)> Scan(TempDatabase db)
        {
            db.Handler.RebuildFtsAndCreateTriggers(false, false);
            db.Handler.GenerateAllAnomalies();
            return db.Handler.GetAnomalyEntries(0, 1000).Select(a => (a.AnomalyType, a.FileName)).ToList();
        }

        /// <summary>
        /// Security ID defaults to 0 and LSN to 1. Tests pass lsn 0 to zero the LSN, or a security
        /// ID that is unique or shared.
        /// </summary>
        private static MFTEntry Mft(long entry, string name, DateTime created, uint securityId = 0, long lsn = 1)
        {
            // Every row sits in X:\Users\bob with size 10, and only the $STANDARD_INFORMATION
            // creation time varies per call.
            var e = TempDatabase.Mft(entry, @"X:\Users\bob", name, 10);
            e.Created0x10 = created;
            e.Created0x30 = T;
            e.SecurityId = securityId;
            e.LogfileSequenceNumber = lsn;
            return e;
        }

        private static USNEntry Usn(long usn, long frn, string name, string folder, Action<USNEntry> reasons)
        {
            // DriveLetter is the folder's first two characters, and Ext is the text after the last
            // dot. For example, X:\Users\bob and a.exe give X: and exe. EntryNumber repeats the
            // file reference.
            var e = new USNEntry
            {
                UpdateSequenceNumber = usn, FileReferenceNumber = frn, EntryNumber = frn, Name = name, DriveLetter = folder.Substring(0, 2),
                Ext = name.Substring(name.LastIndexOf('.') + 1), FullPath = folder + "\\" + name, UpdateTimestamp = T
            };
            // The caller's lambda sets the reason flags, for example IsFileDelete.
            reasons(e);
            return e;
        }

        [Fact]
        public void MftRulesReportStompingUniqueSecurityIdsAndZeroedLsns()
        {
            using var db = new TempDatabase();
            // stomped.exe's SI creation time is two hours after its FN creation time T, while
            // fresh.exe's is only thirty minutes after.
            db.Handler.InsertMFTEntries(new List<MFTEntry>
            {
                Mft(40, "stomped.exe", T.AddHours(2)),
                Mft(41, "fresh.exe", T.AddMinutes(30)),
                Mft(42, "lonely.exe", T, securityId: 300),
                Mft(43, "pair1.dll", T, securityId: 301),
                Mft(44, "pair2.dll", T, securityId: 301),
                Mft(45, "wiped.txt", T, lsn: 0),
                Mft(20, "metadata.txt", T, lsn: 0),
            });
            var found = Scan(db);
            // One file is flagged at two hours and the other is not at thirty minutes, so the
            // rule's threshold lies between the two.
            Assert.Contains(("Timestomping", "stomped.exe"), found);
            Assert.DoesNotContain(("Timestomping", "fresh.exe"), found);
            // Security ID 300 is used once and 301 twice; only the single use is reported.
            Assert.Contains(("Permission Tampering", "lonely.exe"), found);
            Assert.DoesNotContain(found, a => a.File.StartsWith("pair"));
            // Entry 20 also has LSN 0 but is not reported, unlike entry 45.
            Assert.Contains(("MFT Wiping", "wiped.txt"), found);
            Assert.DoesNotContain(("MFT Wiping", "metadata.txt"), found);
        }

        [Fact]
        public void ObjectIdRulesReportForeignMacsAndDistantTimes()
        {
            using var db = new TempDatabase();
            // Five MFT rows, 50 to 54, each get an object ID. Only 54 has the AA:AA:AA:AA:AA:AA
            // MAC, and both 53 and 54 carry a timestamp 30 days after T.
            db.Handler.InsertMFTEntries(Enumerable.Range(50, 5).Select(n => Mft(n, $"f{n}.txt", T)).ToList());
            db.Handler.InsertObjectIdEntries(Enumerable.Range(50, 5).Select(n => new ObjectIdEntry
            {
                ObjectId = "id" + n, TargetEntryNumber = n, TargetFileReferenceNumber = n, DriveLetter = "X:", IsV1Uuid = true,
                ExtractedMacAddress = n == 54 ? "AA:AA:AA:AA:AA:AA" : "00:11:22:33:44:55",
                ExtractedTimestamp = n >= 53 ? T.AddDays(30) : T
            }).ToList());
            // Deleted in the journal: one file under the drive's own MAC, one under a foreign MAC,
            // and the foreign MAC's file reference, under the same USN, on another drive.
            db.Handler.InsertUSNEntries(new[] { 50, 54 }.Select(n => Usn(n, n, $"f{n}.txt", @"X:\Users\bob", e => e.IsFileDelete = true)).ToList());
            db.Handler.InsertUSNEntries(new List<USNEntry> { Usn(54, 54, "f54.txt", @"Y:\Users\bob", e => e.IsFileDelete = true) });
            var found = Scan(db);
            // f54.txt, the only row with that MAC, is named by all three anomaly types.
            Assert.Contains(("Lateral Movement", "f54.txt"), found);
            Assert.Contains(("ObjectId Timestomping", "f54.txt"), found);
            Assert.Contains(("Ghost Dropper", "f54.txt"), found);
            // A distant time, a delete under the drive's own MAC or one on another drive is not
            // reported.
            Assert.Equal(3, found.Count(a => a.Type != "MFT Wiping"));
        }

        [Fact]
        public void I30EntryOfADeletedRecordIsAHiddenFile()
        {
            using var db = new TempDatabase();
            var deleted = Mft(60, "ghost.txt", T);
            deleted.IsDeleted = true;
            // Entry 60 is deleted in the MFT yet still listed in the I30 index, while 61 is live
            // in both.
            db.Handler.InsertMFTEntries(new List<MFTEntry> { deleted, Mft(61, "live.txt", T) });
            db.Handler.InsertI30Entries(new List<I30Entry>
            {
                new I30Entry { EntryNumber = 60, FileReferenceNumber = 60, DriveLetter = "X:", FileName = "ghost.txt" },
                new I30Entry { EntryNumber = 61, FileReferenceNumber = 61, DriveLetter = "X:", FileName = "live.txt" },
            });
            // The whole list is compared, so the live entry and the other rules add nothing here.
            Assert.Equal(new[] { ("Hidden File", "ghost.txt") }, Scan(db));
        }

        [Fact]
        public void UsnSequencesAreReportedInsideTheirWindowOnly()
        {
            using var db = new TempDatabase();
            const string bob = @"X:\Users\bob";
            // Each file reference's events are 100 USN units apart, except e.exe's pair, which is
            // 5000 apart.
            db.Handler.InsertUSNEntries(new List<USNEntry>
            {
                Usn(100, 1, "a.exe", bob, e => e.IsRenameOldName = true),
                Usn(200, 1, "b.exe", bob, e => e.IsRenameNewName = true),
                Usn(300, 1, "b.exe", bob, e => e.IsFileDelete = true),
                Usn(1000, 2, "c.dll", bob, e => e.IsDataOverwrite = true),
                Usn(1100, 2, "c.dll", bob, e => e.IsFileDelete = true),
                Usn(2000, 3, "d.ps1", bob, e => e.IsFileCreate = true),
                Usn(2100, 3, "d.ps1", bob, e => { e.IsFileDelete = true; e.IsClose = true; }),
                Usn(3000, 4, "Security.evtx", @"X:\Windows\System32\winevt\Logs", e => e.IsFileDelete = true),
                // Exactly 5000 units from overwrite to delete: outside the window.
                Usn(10000, 5, "e.exe", bob, e => e.IsDataOverwrite = true),
                Usn(15000, 5, "e.exe", bob, e => e.IsFileDelete = true),
            });
            var found = Scan(db);
            // a.exe is renamed to b.exe at 100 and 200 and deleted at 300; the anomaly names the
            // old name.
            Assert.Contains(("Scrambling Behavior", "a.exe"), found);
            // c.dll is overwritten and then deleted 100 apart, while e.exe's same pair at 5000
            // apart is not reported.
            Assert.Contains(("Shredder Behavior", "c.dll"), found);
            // d.ps1 is created and deleted 100 apart, and its delete also carries a close.
            Assert.Contains(("Ephemeral Dropper", "d.ps1"), found);
            // A single delete of Security.evtx under winevt\Logs is enough to be reported.
            Assert.Contains(("Event Log Clearing", "Security.evtx"), found);
            Assert.DoesNotContain(found, a => a.File == "e.exe");
        }

        [Fact]
        public void ARuleFailingMidScanLeavesTheEarlierAnomalies()
        {
            using var db = new TempDatabase();
            db.Handler.InsertMFTEntries(new List<MFTEntry> { Mft(45, "wiped.txt", T, lsn: 0) });
            // The first scan stores the one anomaly for wiped.txt.
            Assert.Single(Scan(db));

            db.Handler.InsertMFTEntries(new List<MFTEntry> { Mft(46, "wiped2.txt", T, lsn: 0) });
            // A second connection drops I30Index without going through the handler, so the next
            // scan fails.
            using (var other = new global::SQLite.SQLiteConnection(db.Path))
            {
                other.Execute("DROP TABLE I30Index");
            }
            Assert.ThrowsAny<Exception>(() => db.Handler.GenerateAllAnomalies());
            // The total is still 1: the first scan's anomaly remains and wiped2.txt adds none.
            Assert.Equal(1, db.Handler.GetTotalAnomalies());
        }
    }
}
