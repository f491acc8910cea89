/*
 * Stores parsed NTFS records in one SQLite file and serves them back as filtered, sorted pages.
 * The records are MFT entries, USN journal records, log file records, I30 directory entries, SDH
 * security entries and object IDs. The expected order is: construct, call Initialize to open the
 * single writer connection and build the schema with the full-text sync triggers dropped,
 * bulk-load through the Insert methods, call RebuildFtsAndCreateTriggers to fill the FTS5 indexes
 * and restore the triggers, then run GenerateAllAnomalies, whose SQL rules fill the Anomalies
 * table. Every read opens its own short-lived connection, while the writer field also serves as
 * the marker that Initialize has run. The filtered reads map grid column names to database columns
 * and turn each filter into either part of one FTS5 MATCH string or bound LIKE, numeric and
 * equality conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;
using SQLite;
using SQLitePCL;
using VortexMFT.Models;
using VortexMFT.Util;

namespace VortexMFT.SQLite
{
    /// <summary>
    /// Each writing call wraps its work in a transaction on the one shared writer connection. Each
    /// read call opens a separate connection, so reads do not queue behind the writer. One instance
    /// is tied to one database path for its whole life.
    /// </summary>
    public class SQLiteHandler : IDisposable
    {
        /// <summary>
        /// Static flag shared by every handler in the process: 0 means the SQLitePCL provider has
        /// not been set yet, and 1 means it has. It is written only through
        /// Interlocked.CompareExchange in the constructor, so no plain assignment can race with it.
        /// </summary>
        private static int _providerInitialized;
        /// <summary>
        /// Path of the database file, fixed at construction. Initialize creates its folder if
        /// needed and opens the writer on it, and OpenReadConnection opens every reader on the same
        /// path, so all of them share one database.
        /// </summary>
        private readonly string databasePath = null;
        /// <summary>
        /// The writer connection. It is null until Initialize opens it and null again after
        /// Dispose. Nearly every public method tests it first and treats null as "not initialized",
        /// returning an empty result, returning quietly or throwing, depending on the method.
        /// </summary>
        private SQLiteConnection connection = null;

        /// <summary>
        /// Rebuilds the Anomalies table from scratch in one transaction. Any failing rule rolls
        /// back the delete too, so the previous results stay in place and the exception reaches the
        /// caller. A parse-only-MFT database has only the MFT rules' tables, so only those run.
        /// </summary>
        public void GenerateAllAnomalies(bool parseOnlyMFT = false)
        {
            // Without Initialize there is nothing to write to. The call returns quietly and leaves
            // any earlier results in place, unlike the MFT, USN, log file and I30 inserts, which
            // throw in the same situation.
            if (connection == null) return;
            
            // One transaction spans the delete, every rule and the USN working tables. Readers on
            // their own connections therefore keep seeing the previous Anomalies rows until
            // Commit, and never see a half-built set.
            connection.BeginTransaction();
            try
            {
                // Clearing first makes a rerun replace the results instead of adding a second copy
                // of each anomaly. The Anomalies table has no key that would stop duplicate rows
                // on its own.
                connection.Execute("DELETE FROM Anomalies");
                // The MFT rules run in both modes because Initialize creates MFT and MftFts
                // whatever parseOnlyMFT is set to.
                GenerateMftAnomalies();
                if (!parseOnlyMFT)
                {
                    // ObjectIdIndex, I30Index and USN are created only for a full parse. In a
                    // parse-only database these statements would fail on the missing tables, and
                    // the catch would roll the whole run back.
                    GenerateGeneralAnomalies();
                    GenerateUsnAnomalies();
                }
                // Commit happens once, after the last rule, so readers move from the old complete
                // set straight to the new complete set.
                connection.Commit();
            }
            catch
            {
                // Rollback undoes the delete, the rows already inserted and the temporary tables
                // created so far. The bare throw then passes the original exception and stack
                // trace to the caller.
                connection.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Four rules over object IDs and the directory index. The first three share the same
        /// subquery, which picks one baseline MAC per drive, so any change to how the baseline is
        /// chosen has to be made in all three. Each statement appends rows independently, so one
        /// file can appear under several anomaly types.
        /// </summary>
        private void GenerateGeneralAnomalies()
        {
            // Lateral Movement: the MAC address most often seen in V1 object IDs on a drive is
            // taken as the local one. Any other MAC on a live file is reported. NOT IN with LIMIT
            // 1 excludes exactly one MAC per drive, and on a tie the choice among equal counts is
            // not fixed.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'ObjectIdIndex', M.EntryNumber, M.DriveLetter, O.ExtractedTimestamp, 'ObjId_Timestamp',
                        M.FileName, M.Extension, M.FullPath,
                        'Lateral Movement',
                        'Foreign MAC detected in V1 UUID',
                        'MAC=' || O.ExtractedMacAddress,
                        'High', 3
                    FROM ObjectIdIndex O
                    JOIN MFT M ON O.TargetEntryNumber = M.EntryNumber AND O.DriveLetter = M.DriveLetter
                    WHERE O.IsV1Uuid = 1 AND O.ExtractedMacAddress != '' AND M.IsDeleted = 0
                      AND O.ExtractedMacAddress NOT IN (
                          SELECT ExtractedMacAddress FROM ObjectIdIndex
                          WHERE IsV1Uuid = 1 AND ExtractedMacAddress != '' AND DriveLetter = O.DriveLetter
                          GROUP BY ExtractedMacAddress ORDER BY COUNT(*) DESC LIMIT 1
                      )", "Lateral Movement");

            // 604800 seconds is 7 days. The object ID time and the MFT creation time must differ
            // by more than a week, and only object IDs carrying a non-baseline MAC are checked.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'ObjectIdIndex', M.EntryNumber, M.DriveLetter, M.Created0x10, '0x10_Created',
                        M.FileName, M.Extension, M.FullPath,
                        'ObjectId Timestomping',
                        'ObjId timestamp differs from MFT',
                        'DeltaHours=' || (ABS(O.ExtractedTimestamp_Epoch - M.Created0x10_Epoch) / 3600),
                        'High', 3
                    FROM ObjectIdIndex O
                    JOIN MFT M ON O.TargetEntryNumber = M.EntryNumber AND O.DriveLetter = M.DriveLetter
                    WHERE O.IsV1Uuid = 1 AND O.ExtractedTimestamp_Epoch IS NOT NULL AND M.Created0x10_Epoch IS NOT NULL AND M.IsDeleted = 0
                      AND ABS(O.ExtractedTimestamp_Epoch - M.Created0x10_Epoch) > 604800
                      AND O.ExtractedMacAddress NOT IN (
                          SELECT ExtractedMacAddress FROM ObjectIdIndex
                          WHERE IsV1Uuid = 1 AND ExtractedMacAddress != '' AND DriveLetter = O.DriveLetter
                          GROUP BY ExtractedMacAddress ORDER BY COUNT(*) DESC LIMIT 1
                      )", "ObjectId Timestomping");

            // Ghost Dropper links object IDs to journal deletes of the same file reference number
            // on the same drive. Only a MAC other than the drive's baseline counts, as in Lateral
            // Movement.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'ObjectIdIndex', U.EntryNumber, O.DriveLetter, U.UpdateTimestamp, 'USN_Delete',
                        U.Name, U.Ext, '',
                        'Ghost Dropper',
                        'File with foreign MAC dropped then deleted',
                        'MAC=' || O.ExtractedMacAddress,
                        'High', 3
                    FROM ObjectIdIndex O
                    JOIN USN U ON O.TargetFileReferenceNumber = U.FileReferenceNumber AND U.DriveLetter = O.DriveLetter
                    WHERE O.IsV1Uuid = 1 AND U.IsFileDelete = 1
                      AND O.ExtractedMacAddress NOT IN (
                          SELECT ExtractedMacAddress FROM ObjectIdIndex
                          WHERE IsV1Uuid = 1 AND ExtractedMacAddress != '' AND DriveLetter = O.DriveLetter
                          GROUP BY ExtractedMacAddress ORDER BY COUNT(*) DESC LIMIT 1
                      )", "Ghost Dropper");

            // Hidden File means the directory index still lists a non-slack entry whose MFT record
            // is marked deleted. Names starting "~$" are skipped.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'I30Index', i.EntryNumber, m.DriveLetter, i.CreationTime, 'I30_Created',
                        i.FileName, m.Extension, COALESCE(i.FullPath, ''),
                        'Hidden File',
                        'I30 index active but MFT deleted',
                        NULL,
                        'High', 3
                    FROM I30Index i
                    JOIN MFT m ON i.EntryNumber = m.EntryNumber AND i.DriveLetter = m.DriveLetter
                    WHERE i.IsSlackEntry = 0
                      AND m.IsDeleted = 1
                      AND i.FileName NOT LIKE '~$%'", "I30 Ghost Entries");
        }

        /// <summary>
        /// Runs one statement on the writer connection. Any failure goes to the caller, so the
        /// enclosing transaction in GenerateAllAnomalies rolls back.
        /// </summary>
        private void RunBlock(string sql, string label)
        {
            // Execute returns the number of changed rows, which is dropped. A rule that matches
            // nothing adds no rows and is not treated as an error.
            connection.Execute(sql);
        }

        /// <summary>
        /// Counts on the writer connection itself, whereas GetAnomalyCount counts the same table
        /// through a separate read connection. Both give 0 before Initialize.
        /// </summary>
        public int GetTotalAnomalies()
        {
            if (connection == null) return 0;
            return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM Anomalies");
        }
        /// <summary>
        /// Eight rules that read only MFT and its index. Three of them select rows through MftFts,
        /// so they find nothing until RebuildFtsAndCreateTriggers has filled that index. The time
        /// rules subtract the _Epoch columns, and rows with a NULL epoch drop out, either through
        /// IS NOT NULL or because arithmetic on NULL yields NULL.
        /// </summary>
        private void GenerateMftAnomalies()
        {
            // Between 3600 and 2592000 seconds means a creation time in $STANDARD_INFORMATION that
            // is 1 hour to 30 days later than the one in $FILE_NAME. BETWEEN includes both ends.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Severity, SeverityWeight)
                    SELECT
                        'MFT', EntryNumber, DriveLetter, Created0x10, '0x10_Created',
                        FileName, Extension, FullPath,
                        'Timestomping',
                        'SI Timestamp newer than FN (Advanced Stomping)',
                        'Mid', 2
                    FROM MFT
                    WHERE IsDeleted = 0
                      AND Created0x10_Epoch IS NOT NULL AND Created0x30_Epoch IS NOT NULL
                      AND Extension COLLATE NOCASE IN ('exe', 'dll', 'sys', 'bat', 'ps1')
                      AND (Created0x10_Epoch - Created0x30_Epoch) BETWEEN 3600 AND 2592000", "Timestomping");

            // GROUP BY with HAVING COUNT(*) = 1 keeps only SecurityIds used by exactly one active
            // executable-type file. Each group has one row, so the columns come from that file.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'MFT', EntryNumber, DriveLetter, Created0x10, '0x10_Created',
                        FileName, Extension, FullPath,
                        'Permission Tampering',
                        'Unique SecurityId detected',
                        'SecurityId=' || SecurityId,
                        'Low', 1
                    FROM MFT
                    WHERE SecurityId != 0 AND IsDeleted = 0
                      AND Extension COLLATE NOCASE IN ('exe', 'dll', 'sys', 'bat', 'ps1', 'vbs', 'scr')
                    GROUP BY SecurityId
                    HAVING COUNT(*) = 1", "Security");

            // The CASE has to mirror the WHERE: the first branch is a creation time in
            // $STANDARD_INFORMATION more than 30 days after the one in $FILE_NAME. Every other
            // matching row is the "predates" branch with a zero fraction.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Severity, SeverityWeight)
                    SELECT
                        'MFT', EntryNumber, DriveLetter, Created0x10, '0x10_Created',
                        FileName, Extension, FullPath,
                        'Extreme Timestomping',
                        CASE 
                            WHEN Created0x10_Epoch > (Created0x30_Epoch + 2592000) THEN '0x10 Creation is >1 Month NEWER than 0x30'
                            ELSE '0x10 Creation predates 0x30 by >1 Month with zeroed fractions'
                        END,
                        'High', 3
                    FROM MFT
                    WHERE IsDeleted = 0
                      AND Created0x10_Epoch IS NOT NULL AND Created0x30_Epoch IS NOT NULL
                      AND Extension COLLATE NOCASE IN ('exe', 'dll')
                      AND (
                          (Created0x10_Epoch > Created0x30_Epoch + 2592000)
                          OR 
                          ((Created0x30_Epoch - Created0x10_Epoch) > 2592000 AND Created0x10 LIKE '%.0000000')
                      )", "Extreme Timestomping");

            // The cross join pairs each $UsnJrnl record with the record for entry 5 on its own
            // drive. A hit means the journal was created more than 30 days after the volume root.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'MFT', mft.EntryNumber, mft.DriveLetter, mft.Created0x10, '0x10_Created',
                        mft.FileName, mft.Extension, mft.FullPath,
                        'Journal Tampering',
                        'Journal anomalous vs volume root',
                        NULL,
                        'Severe', 4
                    FROM MFT mft, MFT root
                    WHERE mft.FileName LIKE '%$UsnJrnl%'
                      AND root.EntryNumber = 5 AND root.DriveLetter = mft.DriveLetter
                      AND (mft.Created0x10_Epoch - root.Created0x10_Epoch) > 2592000", "Journal Erasure");

            // Entries 0 to 27 are excluded, so metadata records with a zero LSN are not reported.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'MFT', EntryNumber, DriveLetter, Created0x10, '0x10_Created',
                        FileName, Extension, FullPath,
                        'MFT Wiping',
                        'Zeroed LSN on active file',
                        NULL,
                        'Severe', 4
                    FROM MFT
                    WHERE IsDeleted = 0
                      AND LogfileSequenceNumber = 0
                      AND FileSize > 0
                      AND EntryNumber > 27", "MFT Record Wipe");

            // The MATCH uses quoted phrases, so the path tokens "Windows System32" or "Windows
            // SysWOW64" must appear in sequence. MftFts is keyed by the MFT rowid, so the MFT
            // row's own rowid is what is compared, not its EntryNumber.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'MFT', EntryNumber, DriveLetter, Created0x10, '0x10_Created',
                        FileName, Extension, FullPath,
                        'Suspicious Drop',
                        'Downloaded binary in System32',
                        SUBSTR(ZoneIdContents, 1, 100),
                        'High', 3
                    FROM MFT
                    WHERE IsDeleted = 0
                      AND ZoneIdContents LIKE '%Zone%'
                      AND Extension COLLATE NOCASE IN ('exe', 'dll')
                      AND rowid IN (SELECT rowid FROM MftFts WHERE FullPath MATCH '""\Windows\System32"" OR ""\Windows\SysWOW64""')", "SysFiles Zone");

            // 31536000 seconds is 365 days. The file was created more than a year after its last
            // modification time, which is the pattern a copied-in old binary leaves.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'MFT', EntryNumber, DriveLetter, Created0x10, '0x10_Created',
                        FileName, Extension, FullPath,
                        'Suspicious Drop',
                        'Old binary dropped in System32',
                        NULL,
                        'Mid', 2
                    FROM MFT
                    WHERE IsDeleted = 0
                      AND rowid IN (SELECT rowid FROM MftFts WHERE FullPath MATCH '""\Windows\System32"" OR ""\Windows\SysWOW64""')
                      AND Extension COLLATE NOCASE IN ('exe', 'dll')
                      AND Created0x10_Epoch IS NOT NULL 
                      AND LastModified0x10_Epoch IS NOT NULL
                      AND (Created0x10_Epoch - LastModified0x10_Epoch) > 31536000", "SysFiles Time");

            // Reported only for System32 or SysWOW64 records above entry 100000 whose slot has
            // been reused at least 110 times.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'MFT', EntryNumber, DriveLetter, Created0x10, '0x10_Created',
                        FileName, Extension, FullPath,
                        'MFT Slot Reuse',
                        'High record reuse in System32',
                        'SeqNum=' || SequenceNumber,
                        'Mid', 2
                    FROM MFT
                    WHERE IsDeleted = 0
                      AND rowid IN (SELECT rowid FROM MftFts WHERE FullPath MATCH '""\Windows\System32"" OR ""\Windows\SysWOW64""')
                      AND EntryNumber > 100000
                      AND SequenceNumber >= 110", "SysFiles Slot");
        }

        /// <summary>
        /// Copies each kind of journal record from USN into its own temporary table and indexes
        /// those tables. It then runs fifteen rules that follow one file by FileReferenceNumber in
        /// USN order, and drops the tables again. Most windows compare USN values, not times: a
        /// window of 5000 from a first record at 120000 accepts a later record at 124999 but not at
        /// 125000.
        /// </summary>
        private void GenerateUsnAnomalies()
        {
            // Any working tables left by an earlier run are dropped first, so CREATE ... IF NOT
            // EXISTS below always copies the current USN data.
            RunBlock("DROP TABLE IF EXISTS UsnRenameOld", "Cleanup UsnRenameOld");
            RunBlock("DROP TABLE IF EXISTS UsnRenameNew", "Cleanup UsnRenameNew");
            RunBlock("DROP TABLE IF EXISTS UsnDeletes", "Cleanup UsnDeletes");
            RunBlock("DROP TABLE IF EXISTS UsnOverwrites", "Cleanup UsnOverwrites");
            RunBlock("DROP TABLE IF EXISTS UsnCreates", "Cleanup UsnCreates");

            // Each working table holds one USN record type. The indexes on (FileReferenceNumber,
            // UpdateSequenceNumber) back the ordered self-joins below.
            RunBlock("CREATE TEMP TABLE IF NOT EXISTS UsnRenameOld AS SELECT * FROM USN WHERE IsRenameOldName = 1", "Temp UsnRenameOld");
            // Old-name and new-name records of a rename are kept apart. A rule can then require
            // the new-name record to come after the old-name record of the same file.
            RunBlock("CREATE TEMP TABLE IF NOT EXISTS UsnRenameNew AS SELECT * FROM USN WHERE IsRenameNewName = 1", "Temp UsnRenameNew");
            // Deletes feed the rename-delete, overwrite-delete and shredder rules as the final
            // step, and are the rows reported by the hard-delete rule.
            RunBlock("CREATE TEMP TABLE IF NOT EXISTS UsnDeletes AS SELECT * FROM USN WHERE IsFileDelete = 1", "Temp UsnDeletes");
            // Overwrites and truncations share one table, so every rule that reads UsnOverwrites
            // treats a truncation the same as an overwrite.
            RunBlock("CREATE TEMP TABLE IF NOT EXISTS UsnOverwrites AS SELECT * FROM USN WHERE IsDataOverwrite = 1 OR IsDataTruncation = 1", "Temp UsnOverwrites");
            // Creates feed the driver-drop, hard-delete and archive rules, and the ADS rule uses
            // them as an exclusion.
            RunBlock("CREATE TEMP TABLE IF NOT EXISTS UsnCreates AS SELECT * FROM USN WHERE IsFileCreate = 1", "Temp UsnCreates");

            RunBlock("CREATE INDEX IF NOT EXISTS idx_usnold_frn_seq ON UsnRenameOld(FileReferenceNumber, UpdateSequenceNumber)", "Index UsnRenameOld");
            RunBlock("CREATE INDEX IF NOT EXISTS idx_usnnew_frn_seq ON UsnRenameNew(FileReferenceNumber, UpdateSequenceNumber)", "Index UsnRenameNew");
            RunBlock("CREATE INDEX IF NOT EXISTS idx_usndel_frn_seq ON UsnDeletes(FileReferenceNumber, UpdateSequenceNumber)", "Index UsnDeletes");
            RunBlock("CREATE INDEX IF NOT EXISTS idx_usnovr_frn_seq ON UsnOverwrites(FileReferenceNumber, UpdateSequenceNumber)", "Index UsnOverwrites");
            RunBlock("CREATE INDEX IF NOT EXISTS idx_usncre_frn_seq ON UsnCreates(FileReferenceNumber, UpdateSequenceNumber)", "Index UsnCreates");

            // USN numbers give the order: old name, then new name, then delete. The whole sequence
            // must span fewer than 5000 USN units from the first record. DriveLetter is '' for
            // every USN rule.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u1.UpdateTimestamp, 'USN_Rename',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'Scrambling Behavior',
                        'Rapid rename followed by deletion',
                        NULL,
                        'High', 3
                    FROM UsnRenameOld u1
                    JOIN UsnRenameNew u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    JOIN UsnDeletes u3 ON u1.FileReferenceNumber = u3.FileReferenceNumber AND u3.UpdateSequenceNumber > u2.UpdateSequenceNumber
                    WHERE (u3.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 5000
                      AND u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'sys', 'bat', 'ps1', 'vbs', 'scr')
                      AND u1.FullPath NOT LIKE '_:\%\SoftwareDistribution\%'
                      AND u1.FullPath NOT LIKE '_:\%\WinSxS\%'", "Rapid Rename-Delete");

            // An overwrite or truncation must be followed by a delete of the same file within 5000
            // USN units.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u1.UpdateTimestamp, 'USN_Overwrite',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'Shredder Behavior',
                        'Payload zero-byte overwritten before delete',
                        NULL,
                        'High', 3
                    FROM UsnOverwrites u1
                    JOIN UsnDeletes u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    WHERE (u2.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 5000
                      AND u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'sys', 'bat', 'ps1', 'vbs')", "Zero-Byte Overwrite");

            // A .sys file created under AppData or Temp and then deleted or given new security
            // within 5000 USN units. Ext = 'sys' here is case-sensitive.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u1.UpdateTimestamp, 'USN_Create',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'BYOVD Activity',
                        'Driver file dropped in user directory',
                        NULL,
                        'Severe', 4
                    FROM UsnCreates u1
                    JOIN USN u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    WHERE u1.Ext = 'sys'
                      AND (u1.FullPath LIKE '_:\%\AppData\%' OR u1.FullPath LIKE '_:\%\Temp\%')
                      AND (u2.IsFileDelete = 1 OR u2.IsSecurityChange = 1)
                      AND (u2.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 5000", "BYOVD");

            // The new name lies in $Recycle.Bin, followed by a close or security change. The
            // timestamp reported is that of the third record.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u3.UpdateTimestamp, 'USN_Update',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'User deleted to Recycle Bin',
                        'File moved to Recycle Bin via Explorer',
                        NULL,
                        'Info', 0
                    FROM UsnRenameOld u1
                    JOIN UsnRenameNew u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    JOIN USN u3 ON u1.FileReferenceNumber = u3.FileReferenceNumber AND u3.UpdateSequenceNumber > u2.UpdateSequenceNumber
                    WHERE u2.FullPath LIKE '_:\%\$Recycle.Bin\%'
                      AND (u3.IsClose = 1 OR u3.IsSecurityChange = 1)
                      AND (u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'txt') OR u2.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'txt'))
                      AND (u3.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 5000", "Recycle Bin Deletion");

            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u1.UpdateTimestamp, 'USN_Update',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'Ephemeral Dropper',
                        'Executable hard-deleted shortly after creation',
                        NULL,
                        'High', 3
                    FROM UsnDeletes u1
                    WHERE u1.IsClose = 1
                      AND u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'sys', 'ps1', 'bat', 'vbs')
                      AND NOT (u1.FullPath LIKE '_:\%\$Recycle.Bin\%' AND (u1.Name LIKE '$I%' OR u1.Name LIKE '$R%'))
                      AND NOT EXISTS (
                          SELECT 1 FROM UsnRenameOld u2
                          WHERE u2.FileReferenceNumber = u1.FileReferenceNumber
                            AND u2.UpdateSequenceNumber < u1.UpdateSequenceNumber
                      )
                      AND EXISTS (
                          SELECT 1 FROM UsnCreates u3
                          WHERE u3.FileReferenceNumber = u1.FileReferenceNumber
                            AND u3.UpdateSequenceNumber < u1.UpdateSequenceNumber
                      )", "Script Hard Deletion");

            // Overwrite, then a basic-info change, then a close, which is the sequence an Explorer
            // copy leaves. Development and AppData Microsoft paths are skipped.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u3.UpdateTimestamp, 'USN_Update',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'Overwrite by User',
                        'Explorer synced Modified date via copy/paste',
                        NULL,
                        'Info', 0
                    FROM UsnOverwrites u1
                    JOIN USN u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    JOIN USN u3 ON u1.FileReferenceNumber = u3.FileReferenceNumber AND u3.UpdateSequenceNumber > u2.UpdateSequenceNumber
                    WHERE u2.IsBasicInfoChange = 1
                      AND u3.IsClose = 1
                      AND u1.Ext COLLATE NOCASE IN ('exe', 'ps1', 'bat', 'vbs')
                      AND u1.FullPath NOT LIKE '_:\%\source\repos\%'
                      AND u1.FullPath NOT LIKE '_:\%\AppData\Local\Microsoft\%'
                      AND (u3.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 5000", "User File Overwrite");

            // Truncation, then overwrite, then close, with no basic-info change in between. A
            // basic-info change would instead match the user-copy rule above.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u3.UpdateTimestamp, 'USN_Update',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'In-Place Hijack',
                        'In-place raw overwrite of executable',
                        NULL,
                        'High', 3
                    FROM USN u1
                    JOIN UsnOverwrites u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    JOIN USN u3 ON u1.FileReferenceNumber = u3.FileReferenceNumber AND u3.UpdateSequenceNumber > u2.UpdateSequenceNumber
                    WHERE u1.IsDataTruncation = 1
                      AND u3.IsClose = 1
                      AND u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'sys', 'ps1', 'bat', 'vbs')
                      AND (u3.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 5000
                      AND NOT (u1.FullPath LIKE '_:\%\$Recycle.Bin\%' AND (u1.Name LIKE '$I%' OR u1.Name LIKE '$R%'))
                      AND NOT EXISTS (
                          SELECT 1 FROM USN u4
                          WHERE u4.FileReferenceNumber = u1.FileReferenceNumber
                            AND u4.IsBasicInfoChange = 1
                            AND u4.UpdateSequenceNumber BETWEEN u1.UpdateSequenceNumber AND u3.UpdateSequenceNumber
                      )", "Script Raw Overwrite");

            // The u1 to u2 join has no file condition: any earlier delete, or Recycle Bin
            // rename-out, at the same path as a later rename-in of a different file counts. The
            // window here is 10000 USN units.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u2.EntryNumber, '', u3.UpdateTimestamp, 'USN_Update',
                        u2.Name, u2.Ext, COALESCE(u2.FullPath, ''),
                        'Replace by User',
                        'File replaced via moving in Explorer',
                        NULL,
                        'Info', 0
                    FROM USN u1
                    JOIN UsnRenameOld u2 ON u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    JOIN UsnRenameNew u3 ON u2.FileReferenceNumber = u3.FileReferenceNumber AND u3.UpdateSequenceNumber > u2.UpdateSequenceNumber
                    WHERE (u1.IsRenameOldName = 1 AND u1.FullPath LIKE '_:\%\$Recycle.Bin\%' OR u1.IsFileDelete = 1)
                      AND u3.FullPath = u1.FullPath AND u1.FileReferenceNumber != u2.FileReferenceNumber
                      AND (u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'txt') OR u2.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'txt') OR u3.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'txt'))
                      AND (u3.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 10000", "User File Replacement");

            // A rename followed by a basic-info or EA change is treated as done through Explorer.
            // The Automated Rename rule below is its complement.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u2.EntryNumber, '', u3.UpdateTimestamp, 'USN_Update',
                        u2.Name, u2.Ext, COALESCE(u2.FullPath, ''),
                        'Rename by User',
                        'File renamed via Explorer',
                        'Changed ' || u1.Name || ' to ' || u2.Name,
                        'Info', 0
                    FROM UsnRenameOld u1
                    JOIN UsnRenameNew u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    JOIN USN u3 ON u1.FileReferenceNumber = u3.FileReferenceNumber AND u3.UpdateSequenceNumber > u2.UpdateSequenceNumber
                    WHERE (u3.IsBasicInfoChange = 1 OR u3.IsEAChange = 1)
                      AND (u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'txt') OR u2.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'txt'))
                      AND (u3.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 5000", "User File Rename");

            // A rename followed by a close with no basic-info or EA change in between. Common
            // install, download and build paths are excluded.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u3.UpdateTimestamp, 'USN_Update',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'Automated Rename',
                        'File renamed without Explorer interaction',
                        'Changed ' || u1.Name || ' to ' || u2.Name,
                        'Low', 1
                    FROM UsnRenameOld u1
                    JOIN UsnRenameNew u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    JOIN USN u3 ON u1.FileReferenceNumber = u3.FileReferenceNumber AND u3.UpdateSequenceNumber > u2.UpdateSequenceNumber
                    WHERE u3.IsClose = 1
                      AND (u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'vbs') OR u2.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'vbs'))
                      AND (u3.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 5000
                      AND u1.FullPath NOT LIKE '_:\%\Downloads\%' AND u1.FullPath NOT LIKE '_:\%\Games\%' AND u1.FullPath NOT LIKE '_:\%\source\repos\%' AND u1.FullPath NOT LIKE '_:\%\AppData\Local\Temp\%'
                      AND u1.FullPath NOT LIKE '_:\%\Program Files\%' AND u1.FullPath NOT LIKE '_:\%\Windows\SoftwareDistribution\%' AND u1.FullPath NOT LIKE '_:\%\Windows\WinSxS\%'
                      AND NOT EXISTS (
                          SELECT 1 FROM USN u4
                          WHERE u4.FileReferenceNumber = u1.FileReferenceNumber
                            AND (u4.IsBasicInfoChange = 1 OR u4.IsEAChange = 1)
                            AND u4.UpdateSequenceNumber BETWEEN u1.UpdateSequenceNumber AND u3.UpdateSequenceNumber
                      )", "Script Rename");

            // Overwrite, then rename, then delete within 10000 USN units; archive extensions are
            // included.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u3.UpdateTimestamp, 'USN_Delete',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'File Shredder',
                        'Overwrite, rename, and delete in rapid succession',
                        NULL,
                        'Severe', 4
                    FROM UsnOverwrites u1
                    JOIN UsnRenameNew u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                    JOIN UsnDeletes u3 ON u1.FileReferenceNumber = u3.FileReferenceNumber AND u3.UpdateSequenceNumber > u2.UpdateSequenceNumber
                    WHERE (u3.UpdateSequenceNumber - u1.UpdateSequenceNumber) < 10000
                      AND u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'bat', 'zip', 'rar')", "File Shredder");

            // A named-stream write on a file that was not created within the previous 5000 USN
            // units.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u1.UpdateTimestamp, 'USN_ADS',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'ADS Staging',
                        'ADS data extended or overwritten on script/executable',
                        NULL,
                        'High', 3
                    FROM USN u1
                    WHERE (u1.IsNamedDataExtend = 1 OR u1.IsNamedDataOverwrite = 1)
                      AND u1.Ext COLLATE NOCASE IN ('exe', 'dll', 'ps1', 'vbs', 'bat')
                      AND u1.IsFileCreate = 0
                      AND NOT EXISTS (
                          SELECT 1 FROM UsnCreates u2
                          WHERE u2.FileReferenceNumber = u1.FileReferenceNumber
                            AND u2.UpdateSequenceNumber < u1.UpdateSequenceNumber
                            AND (u1.UpdateSequenceNumber - u2.UpdateSequenceNumber) < 5000
                      )", "ADS Payload Staging");

            // Deletes or truncations of .evtx files under winevt\Logs. Names starting "Archive-"
            // are excluded.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u1.UpdateTimestamp, 'USN_LogClear',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'Event Log Clearing',
                        'EVTX file deleted or truncated',
                        NULL,
                        'Severe', 4
                    FROM USN u1
                    WHERE (u1.IsFileDelete = 1 OR u1.IsDataTruncation = 1)
                      AND u1.Ext COLLATE NOCASE = 'evtx'
                      AND u1.FullPath LIKE '_:\%\System32\winevt\Logs\%'
                      AND u1.Name NOT LIKE 'Archive-%'", "Event Log Clearing");

            // More than 20 rename-new records sharing exactly the same timestamp text. That text
            // has whole-second resolution, so this counts renames within one second across all
            // files.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u1.UpdateTimestamp, 'USN_Rename',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'Mass Extension Tampering',
                        'Mass document extension renaming detected',
                        'New Ext=' || u2.Ext,
                        'Severe', 4
                    FROM UsnRenameOld u1
                    JOIN UsnRenameNew u2 ON u1.FileReferenceNumber = u2.FileReferenceNumber AND u2.UpdateSequenceNumber > u1.UpdateSequenceNumber
                      WHERE u1.Ext COLLATE NOCASE IN ('doc', 'docx', 'pdf', 'xls', 'xlsx', 'jpg', 'png', 'txt')
                          AND u1.Ext != u2.Ext
                          AND (
                              SELECT COUNT(*) 
                              FROM UsnRenameNew u3 
                              WHERE u3.UpdateTimestamp = u2.UpdateTimestamp
                          ) > 20", "Ransomware Mass Extension Tampering");

            // Creates under the local Temp folder whose path looks like a 7-Zip, zip or RAR
            // extraction folder. In LIKE, '_' matches any single character.
            RunBlock(@"
                    INSERT INTO Anomalies
                        (SourceTable, EntryNumber, DriveLetter, TimeStamp, TimeStampType,
                         FileName, Ext, FullPath, AnomalyType, Description, Other, Severity, SeverityWeight)
                    SELECT
                        'USN', u1.EntryNumber, '', u1.UpdateTimestamp, 'USN_Create',
                        u1.Name, u1.Ext, COALESCE(u1.FullPath, ''),
                        'Archive opened',
                        'File interaction within an archive temporary directory',
                        NULL,
                        'Info', 0
                    FROM UsnCreates u1
                    WHERE u1.FullPath LIKE '_:\%\AppData\Local\Temp\%'
                      AND (u1.FullPath LIKE '%7z%.tmp%' OR u1.FullPath LIKE '%Temp%_%.zip%' OR u1.FullPath LIKE '%Rar$%')", "Archive Opened");

            // The working tables are dropped at the end so they do not outlive the run.
            RunBlock("DROP TABLE IF EXISTS UsnRenameOld", "Cleanup");
            RunBlock("DROP TABLE IF EXISTS UsnRenameNew", "Cleanup");
            RunBlock("DROP TABLE IF EXISTS UsnDeletes", "Cleanup");
            RunBlock("DROP TABLE IF EXISTS UsnOverwrites", "Cleanup");
            RunBlock("DROP TABLE IF EXISTS UsnCreates", "Cleanup");
        }

        /// <summary>
        /// Only records the path and registers the SQLite provider. No file is touched until
        /// Initialize is called.
        /// </summary>
        public SQLiteHandler(string databasePath)
        {
            // Stored once here and never changed, so every connection this instance opens points
            // at the same file.
            this.databasePath = databasePath;
            // The SQLite provider is process-wide, so only the first handler ever built sets it.
            // CompareExchange flips 0 to 1 atomically, which means concurrent constructors still
            // register it only once.
            if (Interlocked.CompareExchange(ref _providerInitialized, 1, 0) == 0)
            {
                // The winsqlite3 provider binds SQLitePCL to the SQLite library that ships with
                // Windows. It has to be set before the first connection or raw call is made.
                SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_winsqlite3());
            }
        }

        private static void BindText(sqlite3_stmt stmt, int index, string value)
        {
            // NULL text is stored as an empty string, so text columns filled through this helper
            // are never SQL NULL.
            raw.sqlite3_bind_text(stmt, index, value ?? string.Empty);
        }

        /// <summary>
        /// These bind helpers use SQLite's 1-based parameter indexes, so index 1 is the first ? in
        /// the prepared statement text.
        /// </summary>
        private static void BindInt(sqlite3_stmt stmt, int index, int value)
        {
            raw.sqlite3_bind_int(stmt, index, value);
        }

        private static void BindInt64(sqlite3_stmt stmt, int index, long value)
        {
            raw.sqlite3_bind_int64(stmt, index, value);
        }

        private static void BindDouble(sqlite3_stmt stmt, int index, double value)
        {
            raw.sqlite3_bind_double(stmt, index, value);
        }

        /// <summary>
        /// Null gives SQL NULL here rather than an empty value. The rules' IS NOT NULL tests and
        /// arithmetic therefore skip entries that have no such time.
        /// </summary>
        private static void BindEpoch(sqlite3_stmt stmt, int index, DateTime? value)
        {
            if (value.HasValue)
            {
                // A DateTime of kind Unspecified or Local is converted using the local UTC offset,
                // and a Utc value is used as is. The result is whole Unix seconds, and the
                // fraction is dropped.
                long epoch = new DateTimeOffset(value.Value).ToUnixTimeSeconds();
                BindInt64(stmt, index, epoch);
            }
            else
            {
                raw.sqlite3_bind_null(stmt, index);
            }
        }

        /// <summary>
        /// Writes the fixed 19-character form "yyyy-MM-dd HH:mm:ss" without a culture lookup. For
        /// example, 2021-03-05 07:08:09.123 becomes "2021-03-05 07:08:09", dropping the fraction.
        /// Because the text is zero-padded, string order matches time order.
        /// </summary>
        private static void BindDateTime(sqlite3_stmt stmt, int index, DateTime? value)
        {
            if (value.HasValue)
            {
                DateTime dt = value.Value;
                var buf = new char[19];
                // Four digits are always written, with leading zeros, so year 987 gives "0987".
                // DateTime years run from 1 to 9999, so the first digit never exceeds 9.
                int y = dt.Year;
                buf[0] = (char)('0' + y / 1000);
                buf[1] = (char)('0' + (y / 100) % 10);
                buf[2] = (char)('0' + (y / 10) % 10);
                buf[3] = (char)('0' + y % 10);
                buf[4] = '-';
                // Month, day, hour, minute and second take two digits each. For example, month 3
                // gives '0' followed by '3'.
                int m = dt.Month;
                buf[5] = (char)('0' + m / 10);
                buf[6] = (char)('0' + m % 10);
                buf[7] = '-';
                int d = dt.Day;
                buf[8] = (char)('0' + d / 10);
                buf[9] = (char)('0' + d % 10);
                buf[10] = ' ';
                // Hour is the 0 to 23 clock value, so 7 pm is written as "19".
                int h = dt.Hour;
                buf[11] = (char)('0' + h / 10);
                buf[12] = (char)('0' + h % 10);
                buf[13] = ':';
                int mi = dt.Minute;
                buf[14] = (char)('0' + mi / 10);
                buf[15] = (char)('0' + mi % 10);
                buf[16] = ':';
                int s = dt.Second;
                buf[17] = (char)('0' + s / 10);
                buf[18] = (char)('0' + s % 10);

                // The digits come from the DateTime's own fields, with no time zone conversion
                // whatever its Kind.
                raw.sqlite3_bind_text(stmt, index, new string(buf));
            }
            else
            {
                // SQLite sorts NULL below any text. Missing times therefore come first under ASC
                // and last under the default DESC orders used by the grid queries.
                raw.sqlite3_bind_null(stmt, index);
            }
        }

        /// <summary>
        /// Closes the writer only, because read connections never outlive the call that opened
        /// them. Setting the field to null makes a second Dispose do nothing and sends later calls
        /// down their "not initialized" paths.
        /// </summary>
        public void Dispose()
        {
            if (connection != null)
            {
                connection.Close();
                connection.Dispose();
                connection = null;
            }
        }

        /// <summary>
        /// Bulk-loads MFT entries in one transaction through the raw SQLitePCL API, binding each
        /// field by position. It runs between Initialize and RebuildFtsAndCreateTriggers: the FTS
        /// triggers are absent at that point, so MftFts is not updated here and must be rebuilt
        /// afterwards.
        /// </summary>
        public void InsertMFTEntries(List<MFTEntry> entries)
        {
            // Unlike the SDH and object-ID inserts, which return quietly, this load throws when
            // Initialize has not run.
            if (connection == null)
                throw new InvalidOperationException("Database connection is not open.");

            try
            {
                // Every row goes through one prepared statement inside a single transaction. Reset
                // re-arms the statement for the next row without preparing it again.
                connection.BeginTransaction();
                
                // INSERT OR REPLACE on the primary key (EntryNumber, DriveLetter) makes a reloaded
                // entry overwrite the earlier row, which receives a new rowid.
                string query = @"
                    INSERT OR REPLACE INTO MFT 
                    (EntryNumber, SequenceNumber, ParentEntryNumber, ParentSequenceNumber, 
                     ParentPath, FileName, Extension, FileSize, FileSizeKB, FileSizeMB, IsDirectory, SILessThanFN,
                     SiFlags, SiFlagsText, Created0x10, Created0x30, LastModified0x10, LastModified0x30,
                     LastRecordChange0x10, LastRecordChange0x30, LastAccess0x10, LastAccess0x30,
                     UpdateSequenceNumber, LogfileSequenceNumber, ZoneIdContents, SecurityId, HasNullDacl, IsDeleted, DriveLetter,
                     Created0x10_Epoch, Created0x30_Epoch, LastModified0x10_Epoch)
                    VALUES 
                    (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                
                // The raw handle belongs to the same connection that sqlite-net uses. Statements
                // prepared on it therefore run inside the transaction begun above.
                sqlite3 dbHandle = connection.Handle;
                // sqlite3_prepare_v2 compiles the text once for the whole list. Any result other
                // than SQLITE_OK means no statement exists, and the else branch throws.
                if (raw.sqlite3_prepare_v2(dbHandle, query, out sqlite3_stmt stmt) == raw.SQLITE_OK)
                {
                    // An empty list binds nothing, and the transaction still commits with no rows.
                    foreach (var entry in entries)
                    {
                        // The 32 indexes follow the column list of the INSERT in order. Inserting
                        // a column anywhere but at the end means renumbering every later bind.
                        BindInt64(stmt, 1, entry.EntryNumber);
                        BindInt64(stmt, 2, entry.SequenceNumber);
                        BindInt64(stmt, 3, entry.ParentEntryNumber);
                        BindInt64(stmt, 4, entry.ParentSequenceNumber);
                        BindText(stmt, 5, entry.ParentPath);
                        // FullPath is not bound here: the table computes it from ParentPath and
                        // FileName. Those two values therefore decide what path searches, the
                        // System32 rules and the duplicate removal see.
                        BindText(stmt, 6, entry.FileName);
                        BindText(stmt, 7, entry.Extension);
                        BindInt64(stmt, 8, entry.FileSize);
                        // The derived sizes use binary units, so 1536 bytes gives 1.5 KB and
                        // 1048576 bytes gives 1.0 MB.
                        BindDouble(stmt, 9, entry.FileSize / 1024.0);
                        BindDouble(stmt, 10, entry.FileSize / 1048576.0);
                        // Flags are stored as 0 or 1. These are the values that the rules and the
                        // true/false filter mapping compare against.
                        BindInt(stmt, 11, entry.IsDirectory ? 1 : 0);
                        BindInt(stmt, 12, entry.SILessThanFN ? 1 : 0);
                        BindInt64(stmt, 13, entry.SiFlags);
                        BindText(stmt, 14, entry.SiFlagsText);
                        // The text time columns take the fixed "yyyy-MM-dd HH:mm:ss" form, with
                        // NULL for a missing time.
                        BindDateTime(stmt, 15, entry.Created0x10);
                        BindDateTime(stmt, 16, entry.Created0x30);
                        BindDateTime(stmt, 17, entry.LastModified0x10);
                        BindDateTime(stmt, 18, entry.LastModified0x30);
                        BindDateTime(stmt, 19, entry.LastRecordChange0x10);
                        BindDateTime(stmt, 20, entry.LastRecordChange0x30);
                        BindDateTime(stmt, 21, entry.LastAccess0x10);
                        BindDateTime(stmt, 22, entry.LastAccess0x30);
                        BindInt64(stmt, 23, entry.UpdateSequenceNumber);
                        // LogfileSequenceNumber is the value the MFT Wiping rule tests for 0.
                        BindInt64(stmt, 24, entry.LogfileSequenceNumber);
                        BindText(stmt, 25, entry.ZoneIdContents);
                        // SecurityId feeds the Permission Tampering rule and the usage counts
                        // computed after an SDH load.
                        BindInt64(stmt, 26, entry.SecurityId);
                        BindInt(stmt, 27, entry.HasNullDacl ? 1 : 0);
                        BindInt(stmt, 28, entry.IsDeleted ? 1 : 0);
                        // DriveLetter is half of the primary key, so the same entry number on two
                        // drives gives two separate rows.
                        BindText(stmt, 29, entry.DriveLetter);
                        // Each epoch column holds the same instant as its text column, in seconds,
                        // so the anomaly rules can subtract times directly.
                        BindEpoch(stmt, 30, entry.Created0x10);
                        BindEpoch(stmt, 31, entry.Created0x30);
                        BindEpoch(stmt, 32, entry.LastModified0x10);

                        // sqlite3_step runs the insert with the values bound for this entry.
                        raw.sqlite3_step(stmt);
                        // Reset lets the statement run again but keeps the previous bindings.
                        // Every one of the 32 parameters is bound again for the next entry, so no
                        // value carries over from one row to the next.
                        raw.sqlite3_reset(stmt);
                    }
                    // Finalize frees the prepared statement before the commit that follows.
                    raw.sqlite3_finalize(stmt);
                }
                else
                {
                    // The throw lands in the catch below, which rolls back the transaction begun
                    // above, so nothing from this call is kept.
                    throw new Exception($"Failed to prepare SQL statement. Error Code: {raw.sqlite3_errcode(dbHandle)}");
                }
                
                // Rows become visible to read connections only at this commit.
                connection.Commit();
            }
            catch
            {
                // Rollback discards every row of this call, and the bare throw passes the original
                // exception on unchanged.
                connection.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Loads journal records with the same prepared-statement pattern as InsertMFTEntries,
        /// using 38 parameters. The key (UpdateSequenceNumber, DriveLetter) makes a reloaded record
        /// replace its earlier row. The journal FTS triggers are dropped at this point, so UsnFts
        /// is filled later by the rebuild.
        /// </summary>
        public void InsertUSNEntries(List<USNEntry> entries)
        {
            if (connection == null)
                throw new InvalidOperationException("Database connection is not open.");

            try
            {
                connection.BeginTransaction();
                
                string query = @"
                    INSERT OR REPLACE INTO USN 
                    (UpdateSequenceNumber, EntryNumber, SequenceNumber, ParentEntryNumber, ParentSequenceNumber,
                     FullPath, ParentPath, Name, Ext, UpdateTimestamp, ReasonHex, UpdateReasons,
                     FileReferenceNumber, ParentFileReferenceNumber, FileAttributes, 
                     IsDataOverwrite, IsDataExtend, IsDataTruncation,
                     IsNamedDataOverwrite, IsNamedDataExtend, IsNamedDataTruncation,
                     IsFileCreate, IsFileDelete, IsEAChange, IsSecurityChange,
                     IsRenameOldName, IsRenameNewName, IsIndexableChange, IsBasicInfoChange,
                     IsHardLinkChange, IsCompressionChange, IsEncryptionChange,
                     IsObjectIdChange, IsReparsePointChange, IsStreamChange, IsClose,
                     UpdateTimestamp_Epoch, DriveLetter)
                    VALUES 
                    (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

                sqlite3_stmt stmt;
                if (raw.sqlite3_prepare_v2(connection.Handle, query, out stmt) == raw.SQLITE_OK)
                {
                    foreach (var entry in entries)
                    {
                        // Positions 1 to 38 must match the column list order above.
                        BindInt64(stmt, 1, entry.UpdateSequenceNumber);
                        BindInt64(stmt, 2, entry.EntryNumber);
                        BindInt64(stmt, 3, entry.SequenceNumber);
                        BindInt64(stmt, 4, entry.ParentEntryNumber);
                        BindInt64(stmt, 5, entry.ParentSequenceNumber);
                        BindText(stmt, 6, entry.FullPath);
                        BindText(stmt, 7, entry.ParentPath);
                        BindText(stmt, 8, entry.Name);
                        BindText(stmt, 9, entry.Ext);
                        // UpdateTimestamp is bound twice: as text here and as epoch seconds at
                        // position 37.
                        BindDateTime(stmt, 10, entry.UpdateTimestamp);
                        BindText(stmt, 11, entry.ReasonHex);
                        BindText(stmt, 12, entry.UpdateReasons);
                        // FileReferenceNumber is the key every USN rule joins on to follow one
                        // file across its records.
                        BindInt64(stmt, 13, entry.FileReferenceNumber);
                        BindInt64(stmt, 14, entry.ParentFileReferenceNumber);
                        BindInt64(stmt, 15, entry.FileAttributes);
                        // Each reason flag goes in as 0 or 1. The generated PrimaryAction column
                        // is computed from these flags and is never bound.
                        BindInt(stmt, 16, entry.IsDataOverwrite ? 1 : 0);
                        BindInt(stmt, 17, entry.IsDataExtend ? 1 : 0);
                        BindInt(stmt, 18, entry.IsDataTruncation ? 1 : 0);
                        BindInt(stmt, 19, entry.IsNamedDataOverwrite ? 1 : 0);
                        BindInt(stmt, 20, entry.IsNamedDataExtend ? 1 : 0);
                        BindInt(stmt, 21, entry.IsNamedDataTruncation ? 1 : 0);
                        BindInt(stmt, 22, entry.IsFileCreate ? 1 : 0);
                        BindInt(stmt, 23, entry.IsFileDelete ? 1 : 0);
                        BindInt(stmt, 24, entry.IsEAChange ? 1 : 0);
                        BindInt(stmt, 25, entry.IsSecurityChange ? 1 : 0);
                        BindInt(stmt, 26, entry.IsRenameOldName ? 1 : 0);
                        BindInt(stmt, 27, entry.IsRenameNewName ? 1 : 0);
                        BindInt(stmt, 28, entry.IsIndexableChange ? 1 : 0);
                        BindInt(stmt, 29, entry.IsBasicInfoChange ? 1 : 0);
                        BindInt(stmt, 30, entry.IsHardLinkChange ? 1 : 0);
                        BindInt(stmt, 31, entry.IsCompressionChange ? 1 : 0);
                        BindInt(stmt, 32, entry.IsEncryptionChange ? 1 : 0);
                        BindInt(stmt, 33, entry.IsObjectIdChange ? 1 : 0);
                        BindInt(stmt, 34, entry.IsReparsePointChange ? 1 : 0);
                        BindInt(stmt, 35, entry.IsStreamChange ? 1 : 0);
                        BindInt(stmt, 36, entry.IsClose ? 1 : 0);
                        BindEpoch(stmt, 37, entry.UpdateTimestamp);
                        BindText(stmt, 38, entry.DriveLetter);
                        
                        raw.sqlite3_step(stmt);
                        // As in the MFT load, every parameter is bound again before the next step,
                        // so the bindings kept by reset never leak into another row.
                        raw.sqlite3_reset(stmt);
                    }
                    raw.sqlite3_finalize(stmt);
                }
                connection.Commit();
            }
            catch
            {
                connection.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Loads log file records with the same prepared-statement pattern. The key (LSN,
        /// DriveLetter) makes a repeated LSN on one drive replace the earlier row.
        /// </summary>
        public void InsertLogfileEntries(List<LogfileEntry> entries)
        {
            if (connection == null)
                throw new InvalidOperationException("Database connection is not open.");

            try
            {
                connection.BeginTransaction();
                string query = @"
                    INSERT OR REPLACE INTO Logfile 
                    (LSN, ClientPreviousLSN, ClientUndoNextLSN, TransactionId, RedoOperation, RedoOperationName, 
                     UndoOperation, UndoOperationName, TargetFileReferenceNumber, TargetEntryNumber, 
                     TargetSequenceNumber, TargetVCN, TargetLCN, DriveLetter, TargetPath, FileName, Extension, 
                     ChildEntryNumber, MFTLastRecordChange)
                    VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                
                sqlite3_stmt stmt;
                if (raw.sqlite3_prepare_v2(connection.Handle, query, out stmt) == raw.SQLITE_OK)
                {
                    foreach (var entry in entries)
                    {
                        BindInt64(stmt, 1, entry.LSN);
                        BindInt64(stmt, 2, entry.ClientPreviousLSN);
                        BindInt64(stmt, 3, entry.ClientUndoNextLSN);
                        BindInt64(stmt, 4, entry.TransactionId);
                        BindInt(stmt, 5, entry.RedoOperation);
                        BindText(stmt, 6, entry.RedoOperationName);
                        BindInt(stmt, 7, entry.UndoOperation);
                        BindText(stmt, 8, entry.UndoOperationName);
                        BindInt64(stmt, 9, entry.TargetFileReferenceNumber);
                        BindInt64(stmt, 10, entry.TargetEntryNumber);
                        BindInt(stmt, 11, entry.TargetSequenceNumber);
                        // VCN and LCN are cast to long because this bind takes a signed 64-bit
                        // integer.
                        BindInt64(stmt, 12, (long)entry.TargetVCN);
                        BindInt64(stmt, 13, (long)entry.TargetLCN);
                        BindText(stmt, 14, entry.DriveLetter);
                        BindText(stmt, 15, entry.TargetPath);
                        BindText(stmt, 16, entry.FileName);
                        BindText(stmt, 17, entry.Extension);
                        BindInt64(stmt, 18, entry.ChildEntryNumber);
                        // MFTLastRecordChange is stored as text in BindDateTime's form and is the
                        // default sort key for this table. Its zero-padding keeps string order
                        // equal to time order.
                        BindDateTime(stmt, 19, entry.MFTLastRecordChange);

                        raw.sqlite3_step(stmt);
                        raw.sqlite3_reset(stmt);
                    }
                    raw.sqlite3_finalize(stmt);
                }
                connection.Commit();
            }
            catch
            {
                connection.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Loads directory index entries. The key (FileReferenceNumber, ParentEntryNumber,
        /// DriveLetter) keeps one row per file per parent directory, so a file listed under two
        /// directories keeps both rows.
        /// </summary>
        public void InsertI30Entries(List<I30Entry> entries)
        {
            if (connection == null)
                throw new InvalidOperationException("Database connection is not open.");

            try
            {
                connection.BeginTransaction();
                string query = @"
                    INSERT OR REPLACE INTO I30Index 
                    (ParentEntryNumber, FileReferenceNumber, EntryNumber, SequenceNumber, FileName, 
                     NamespaceType, FileAttributes, FileSize, AllocatedSize, CreationTime, 
                     LastModifiedTime, MFTRecordChangeTime, LastAccessTime, IsDirectory, 
                     DriveLetter, ParentPath, FullPath, IsSlackEntry)
                    VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

                sqlite3_stmt stmt;
                if (raw.sqlite3_prepare_v2(connection.Handle, query, out stmt) == raw.SQLITE_OK)
                {
                    foreach (var entry in entries)
                    {
                        BindInt64(stmt, 1, entry.ParentEntryNumber);
                        BindInt64(stmt, 2, entry.FileReferenceNumber);
                        BindInt64(stmt, 3, entry.EntryNumber);
                        BindInt(stmt, 4, entry.SequenceNumber);
                        BindText(stmt, 5, entry.FileName);
                        BindInt(stmt, 6, entry.NamespaceType);
                        BindInt64(stmt, 7, entry.FileAttributes);
                        BindInt64(stmt, 8, entry.FileSize);
                        BindInt64(stmt, 9, entry.AllocatedSize);
                        BindDateTime(stmt, 10, entry.CreationTime);
                        BindDateTime(stmt, 11, entry.LastModifiedTime);
                        BindDateTime(stmt, 12, entry.MFTRecordChangeTime);
                        BindDateTime(stmt, 13, entry.LastAccessTime);
                        BindInt(stmt, 14, entry.IsDirectory ? 1 : 0);
                        BindText(stmt, 15, entry.DriveLetter);
                        BindText(stmt, 16, entry.ParentPath);
                        // FullPath is bound as given here, unlike in MFT, where the table computes
                        // it.
                        BindText(stmt, 17, entry.FullPath);
                        // Slack entries are flagged 1. The Hidden File rule reads only rows with
                        // 0.
                        BindInt(stmt, 18, entry.IsSlackEntry ? 1 : 0);

                        raw.sqlite3_step(stmt);
                        raw.sqlite3_reset(stmt);
                    }
                    raw.sqlite3_finalize(stmt);
                }
                connection.Commit();
            }
            catch
            {
                connection.Rollback();
                throw;
            }
        }
        /// <summary>
        /// Loads security-descriptor hash entries, then fills each row's UsageCount and
        /// NullDaclFiles from MFT rows on the same drive. The MFT must therefore be loaded before
        /// this call, or every count comes out 0.
        /// </summary>
        public void InsertSDHEntries(List<SDHEntry> entries)
        {
            // Unlike the MFT, USN, log file and I30 inserts, this returns without error when no
            // connection is open.
            if (connection == null) return;
            
            try
            {
                connection.BeginTransaction();
                // The key (SecurityId, DriveLetter) makes a repeated SecurityId on one drive
                // replace the earlier row.
                string query = "INSERT OR REPLACE INTO SDHIndex (Hash, SecurityId, SdsOffset, SdsLength, DriveLetter, TrustTier) VALUES (?, ?, ?, ?, ?, ?)";
                
                sqlite3_stmt stmt;
                if (raw.sqlite3_prepare_v2(connection.Handle, query, out stmt) == raw.SQLITE_OK)
                {
                    foreach (var entry in entries)
                    {
                        BindInt64(stmt, 1, entry.Hash);
                        BindInt64(stmt, 2, entry.SecurityId);
                        BindInt64(stmt, 3, (long)entry.SdsOffset);
                        BindInt64(stmt, 4, entry.SdsLength);
                        BindText(stmt, 5, entry.DriveLetter);
                        // A missing TrustTier is stored as "Unknown", not the empty string that
                        // BindText would give.
                        BindText(stmt, 6, entry.TrustTier ?? "Unknown");
                        raw.sqlite3_step(stmt);
                        raw.sqlite3_reset(stmt);
                    }
                    raw.sqlite3_finalize(stmt);
                }
                
                // The SDH rows are committed here, before the counting statements below, which
                // then run on their own outside the transaction.
                connection.Commit();
                
                // After the SDH rows are committed, the MFT usage of each SecurityId is counted on
                // its own drive. IFNULL sets descriptors used by no file to 0 instead of NULL.
                connection.Execute(@"CREATE TEMP TABLE IF NOT EXISTS SecurityCounts AS SELECT SecurityId, DriveLetter, COUNT(*) AS UsageCount, SUM(CASE WHEN HasNullDacl = 1 THEN 1 ELSE 0 END) AS NullDaclFiles FROM MFT WHERE SecurityId != 0 GROUP BY SecurityId, DriveLetter");

                // Each correlated subquery looks up the same (SecurityId, DriveLetter) pair. For
                // example, three MFT rows with SecurityId 260 on one drive, one of them with
                // HasNullDacl = 1, give UsageCount 3 and NullDaclFiles 1 for that SDH row.
                connection.Execute(@"UPDATE SDHIndex SET UsageCount = IFNULL((SELECT UsageCount FROM SecurityCounts WHERE SecurityCounts.SecurityId = SDHIndex.SecurityId AND SecurityCounts.DriveLetter = SDHIndex.DriveLetter), 0), NullDaclFiles = IFNULL((SELECT NullDaclFiles FROM SecurityCounts WHERE SecurityCounts.SecurityId = SDHIndex.SecurityId AND SecurityCounts.DriveLetter = SDHIndex.DriveLetter), 0)");
                
                // Dropping the counts table lets the next call's CREATE ... IF NOT EXISTS build it
                // again from current MFT data, instead of reusing stale counts.
                connection.Execute("DROP TABLE IF EXISTS SecurityCounts");
            }
            catch
            {
                connection.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Loads object-ID index entries, returning quietly when Initialize has not run. ObjectId
        /// alone is the key, so a later entry with the same ObjectId replaces the earlier row,
        /// whatever drive it came from.
        /// </summary>
        public void InsertObjectIdEntries(List<ObjectIdEntry> entries)
        {
            if (connection == null) return;
            
            try
            {
                connection.BeginTransaction();
                string query = "INSERT OR REPLACE INTO ObjectIdIndex (ObjectId, TargetFileReferenceNumber, TargetEntryNumber, TargetSequenceNumber, FullPath, BirthVolumeId, BirthObjectId, DomainId, IsV1Uuid, ExtractedMacAddress, ExtractedTimestamp, DriveLetter, ExtractedTimestamp_Epoch) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                
                sqlite3_stmt stmt;
                if (raw.sqlite3_prepare_v2(connection.Handle, query, out stmt) == raw.SQLITE_OK)
                {
                    foreach (var entry in entries)
                    {
                        // These direct raw binds follow BindText's rule for text: null becomes the
                        // empty string.
                        raw.sqlite3_bind_text(stmt, 1, entry.ObjectId ?? string.Empty);
                        raw.sqlite3_bind_int64(stmt, 2, entry.TargetFileReferenceNumber);
                        raw.sqlite3_bind_int64(stmt, 3, entry.TargetEntryNumber);
                        raw.sqlite3_bind_int64(stmt, 4, entry.TargetSequenceNumber);
                        raw.sqlite3_bind_text(stmt, 5, entry.FullPath ?? string.Empty);
                        raw.sqlite3_bind_text(stmt, 6, entry.BirthVolumeId ?? string.Empty);
                        raw.sqlite3_bind_text(stmt, 7, entry.BirthObjectId ?? string.Empty);
                        raw.sqlite3_bind_text(stmt, 8, entry.DomainId ?? string.Empty);
                        // IsV1Uuid is 0 or 1 and gates all three MAC-based rules.
                        raw.sqlite3_bind_int(stmt, 9, entry.IsV1Uuid ? 1 : 0);
                        // A missing MAC is stored as ''. The Lateral Movement rule and the
                        // baseline subquery both exclude that value.
                        raw.sqlite3_bind_text(stmt, 10, entry.ExtractedMacAddress ?? string.Empty);
                        // The invariant culture keeps this text in BindDateTime's form. A missing
                        // value is stored as an empty string rather than NULL.
                        BindText(stmt, 11, entry.ExtractedTimestamp?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
                        BindText(stmt, 12, entry.DriveLetter);
                        // Unlike the text at position 11, the epoch column is NULL when there is
                        // no timestamp. The ObjectId Timestomping rule tests exactly that.
                        BindEpoch(stmt, 13, entry.ExtractedTimestamp);

                        raw.sqlite3_step(stmt);
                        raw.sqlite3_reset(stmt);
                    }
                    raw.sqlite3_finalize(stmt);
                }
                connection.Commit();
            }
            catch
            {
                connection.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Each call opens a fresh connection to the same file. With WAL, readers see the last
        /// committed state and do not block the writer.
        /// </summary>
        private SQLiteConnection OpenReadConnection()
        {
            // The false argument is sqlite-net's storeDateTimeAsTicks flag. DateTime properties
            // are then read as text, which matches the strings written by BindDateTime.
            var conn = new SQLiteConnection(databasePath, false);
            // Each read runs on its own short-lived connection, kept read-only by query_only. The
            // negative cache_size is in KiB, so -32000 is about 31 MiB per reader. The writer
            // connection stays free for inserts.
            conn.Execute("PRAGMA query_only = ON;");
            conn.Execute("PRAGMA cache_size = -32000;");
            // The caller owns the returned connection and disposes it; every read method does so
            // with using.
            return conn;
        }

        public int GetMftCount()
        {
            // The writer connection is only tested here to see whether Initialize has run. The
            // query itself runs on a separate read connection.
            if (connection == null) return 0;
            using var c = OpenReadConnection();
            // Counts only committed rows, so during a load it gives the total as of the last
            // commit.
            return c.ExecuteScalar<int>("SELECT COUNT(*) FROM MFT");
        }

        /// <summary>
        /// Unfiltered MFT page. The placeholders are LIMIT then OFFSET, which is why limit is
        /// passed before offset.
        /// </summary>
        public List<MFTEntry> GetMftEntries(int offset, int limit)
        {
            if (connection == null) return new List<MFTEntry>();
            using var c = OpenReadConnection();
            // The default order is newest last access first. Paging with OFFSET is stable only
            // when those values differ.
            return c.Query<MFTEntry>("SELECT * FROM MFT ORDER BY LastAccess0x10 DESC LIMIT ? OFFSET ?", limit, offset);
        }

        /// <summary>
        /// Uses the same builder as GetFilteredMftEntries, in count mode, so the total and the
        /// pages describe the same set of rows.
        /// </summary>
        public int GetFilteredMftCount(IEnumerable<ColumnFilter> filters)
        {
            if (connection == null) return 0;
            var (query, parameters) = BuildSelectQuery(filters, true);
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>(query, parameters.ToArray());
        }

        /// <summary>
        /// orderBy is appended after the alias "m.", so it is expected to be a clause from
        /// BuildMftOrderByClause such as "FileName ASC". Null keeps the default LastAccess0x10 DESC
        /// order.
        /// </summary>
        public List<MFTEntry> GetFilteredMftEntries(int offset, int limit, IEnumerable<ColumnFilter> filters, string orderBy = null)
        {
            if (connection == null) return new List<MFTEntry>();
            var (query, parameters) = BuildSelectQuery(filters, false, orderBy);
            // LIMIT and OFFSET go after ORDER BY, and their values go after every filter value,
            // which matches the placeholder order. For example, a caller showing the third page of
            // 100 rows passes limit 100 and offset 200.
            query += " LIMIT ? OFFSET ?";
            parameters.Add(limit);
            parameters.Add(offset);

            using var c = OpenReadConnection();
            return c.Query<MFTEntry>(query, parameters.ToArray());
        }

        /// <summary>
        /// Only column names known to the map reach the ORDER BY. An unknown UI name gives null,
        /// and the caller keeps the default order.
        /// </summary>
        public string BuildMftOrderByClause(string uiColumnName, bool ascending)
        {
            string dbField = MapColumnNameToDbField(uiColumnName);
            if (string.IsNullOrEmpty(dbField)) return null;
            // For "File Name" ascending, the result is "FileName ASC".
            return dbField + " " + (ascending ? "ASC" : "DESC");
        }

        /// <summary>
        /// Only the five USN grid names known to MapUsnColumnNameToDbField can be sorted. For
        /// example, "Extension" descending gives "Ext DESC".
        /// </summary>
        public string BuildUsnOrderByClause(string uiColumnName, bool ascending)
        {
            string dbField = MapUsnColumnNameToDbField(uiColumnName);
            if (string.IsNullOrEmpty(dbField)) return null;
            return dbField + " " + (ascending ? "ASC" : "DESC");
        }

        /// <summary>
        /// Log file names go through MapLogfileColumnName. "Ext" and "Extension" both give a sort
        /// on Extension.
        /// </summary>
        public string BuildLogfileOrderByClause(string uiColumnName, bool ascending)
        {
            string dbField = MapLogfileColumnName(uiColumnName);
            if (string.IsNullOrEmpty(dbField)) return null;
            return dbField + " " + (ascending ? "ASC" : "DESC");
        }

        /// <summary>
        /// Directory-index sort. For example, "Created" ascending gives "CreationTime ASC".
        /// </summary>
        public string BuildI30OrderByClause(string uiColumnName, bool ascending)
        {
            string dbField = MapI30ColumnName(uiColumnName);
            if (string.IsNullOrEmpty(dbField)) return null;
            return dbField + " " + (ascending ? "ASC" : "DESC");
        }

        /// <summary>
        /// Object-ID sort. "UUID Timestamp" and "Timestamp" both sort on ExtractedTimestamp.
        /// </summary>
        public string BuildObjectIdOrderByClause(string uiColumnName, bool ascending)
        {
            string dbField = MapObjectIdColumnName(uiColumnName);
            if (string.IsNullOrEmpty(dbField)) return null;
            return dbField + " " + (ascending ? "ASC" : "DESC");
        }

        public string BuildAnomalyOrderByClause(string uiColumnName, bool ascending)
        {
            string dbField = MapAnomalyColumnName(uiColumnName);
            if (string.IsNullOrEmpty(dbField)) return null;
            // Severity holds text ('Info', 'Low', 'Mid', 'High', 'Severe'), and alphabetical order
            // would sort it wrongly, e.g. 'High' before 'Low'. Sorting uses the numeric weight (0
            // to 4) instead, with newest first as the tie-breaker, matching the default anomaly
            // order.
            if (dbField == "Severity")
            {
                dbField = "SeverityWeight";
                // The two-key clause works because BuildAnomalySelectQuery appends orderBy right
                // after ORDER BY with no alias. Ascending gives "SeverityWeight ASC, TimeStamp
                // DESC".
                return dbField + " " + (ascending ? "ASC" : "DESC") + ", TimeStamp DESC";
            }
            return dbField + " " + (ascending ? "ASC" : "DESC");
        }
        /// <summary>
        /// Unfiltered count of journal rows; 0 before Initialize.
        /// </summary>
        public int GetUsnCount()
        {
            if (connection == null) return 0;
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>("SELECT COUNT(*) FROM USN");
        }

        public List<USNEntry> GetUsnEntries(int offset, int limit)
        {
            if (connection == null) return new List<USNEntry>();
            using var c = OpenReadConnection();
            // USN defaults to reverse insertion order through rowid.
            return c.Query<USNEntry>("SELECT * FROM USN ORDER BY rowid DESC LIMIT ? OFFSET ?", limit, offset);
        }

        /// <summary>
        /// Column filters only. The null last argument means no action filter is added.
        /// </summary>
        public int GetFilteredUsnCount(IEnumerable<ColumnFilter> filters)
        {
            if (connection == null) return 0;
            var (query, parameters) = BuildUsnSelectQuery(filters, true, null, null);
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>(query, parameters.ToArray());
        }

        public List<USNEntry> GetFilteredUsnEntries(int offset, int limit, IEnumerable<ColumnFilter> filters, string orderBy = null)
        {
            if (connection == null) return new List<USNEntry>();
            var (query, parameters) = BuildUsnSelectQuery(filters, false, orderBy, null);
            query += " LIMIT ? OFFSET ?";
            parameters.Add(limit);
            parameters.Add(offset);

            using var c = OpenReadConnection();
            return c.Query<USNEntry>(query, parameters.ToArray());
        }

        /// <summary>
        /// Counts rows that satisfy the action filter alone. With no column filters, the builder
        /// returns "SELECT COUNT(*) FROM USN u WHERE " followed by the filter text, with an empty
        /// parameter list.
        /// </summary>
        public int GetUsnCountWithActionFilter(string actionFilter)
        {
            if (connection == null) return 0;
            var (query, parameters) = BuildUsnSelectQuery(null, true, null, actionFilter);
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>(query, parameters.ToArray());
        }

        /// <summary>
        /// Pages rows for an action filter alone. No orderBy is passed, so rows come in the default
        /// reverse rowid order.
        /// </summary>
        public List<USNEntry> GetUsnEntriesWithActionFilter(int offset, int limit, string actionFilter)
        {
            if (connection == null) return new List<USNEntry>();
            var (query, parameters) = BuildUsnSelectQuery(null, false, null, actionFilter);
            query += " LIMIT ? OFFSET ?";
            parameters.Add(limit);
            parameters.Add(offset);

            using var c = OpenReadConnection();
            return c.Query<USNEntry>(query, parameters.ToArray());
        }

        /// <summary>
        /// Column filters and the action filter together. The action filter is joined to the other
        /// conditions with AND.
        /// </summary>
        public int GetFilteredUsnCountWithActionFilter(IEnumerable<ColumnFilter> filters, string actionFilter)
        {
            if (connection == null) return 0;
            var (query, parameters) = BuildUsnSelectQuery(filters, true, null, actionFilter);
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>(query, parameters.ToArray());
        }

        /// <summary>
        /// The complete form, taking column filters, action filter and sort. The other USN page
        /// methods amount to this call with some arguments left null.
        /// </summary>
        public List<USNEntry> GetFilteredUsnEntriesWithActionFilter(int offset, int limit, IEnumerable<ColumnFilter> filters, string orderBy, string actionFilter)
        {
            if (connection == null) return new List<USNEntry>();
            var (query, parameters) = BuildUsnSelectQuery(filters, false, orderBy, actionFilter);
            query += " LIMIT ? OFFSET ?";
            parameters.Add(limit);
            parameters.Add(offset);

            using var c = OpenReadConnection();
            return c.Query<USNEntry>(query, parameters.ToArray());
        }

        /// <summary>
        /// Turns grid filters into one USN query plus its parameters, in placeholder order. Text
        /// filters on indexed columns become FTS5 terms joined into a single MATCH value, and every
        /// other filter becomes a bound SQL condition. isCount switches the select list to COUNT(*)
        /// and leaves out ORDER BY, so the result can be used as a total.
        /// </summary>
        private (string query, List<object> parameters) BuildUsnSelectQuery(IEnumerable<ColumnFilter> filters, bool isCount, string orderBy = null, string extraCondition = null)
        {
            bool hasExtra = !string.IsNullOrEmpty(extraCondition);

            // With no filters, only the extra condition and the order apply, and no parameters are
            // produced.
            if (filters == null || !filters.Any())
            {
                string baseQuery = isCount ? "SELECT COUNT(*) FROM USN u" : "SELECT u.* FROM USN u";
                if (hasExtra) baseQuery += " WHERE " + extraCondition;
                if (!isCount)
                {
                    // orderBy is prefixed with the alias, so "FullPath ASC" becomes "ORDER BY
                    // u.FullPath ASC".
                    if (!string.IsNullOrEmpty(orderBy)) baseQuery += " ORDER BY u." + orderBy;
                    else baseQuery += " ORDER BY u.rowid DESC";
                }
                return (baseQuery, new List<object>());
            }

            // FTS terms and standard conditions are gathered separately. All FTS terms end up in
            // one MATCH string, while each standard condition keeps its own placeholders and
            // values.
            var ftsConditions = new List<string>();
            var standardConditions = new List<string>();
            var parameters = new List<object>();

            foreach (var filter in filters)
            {
                // Filters on columns the map does not know are skipped, so they neither narrow the
                // result nor empty it.
                string dbCol = MapUsnColumnNameToDbField(filter.ColumnName);
                if (string.IsNullOrEmpty(dbCol)) continue;

                string searchText = filter.SearchText;
                // Only columns indexed in UsnFts may use MATCH. Any other column always falls back
                // to LIKE.
                bool isFtsColumn = dbCol == "UpdateTimestamp" || dbCol == "FullPath" || dbCol == "Ext" || dbCol == "UpdateReasons" || dbCol == "PrimaryAction";

                // Text is the only mode that may use FTS. Every other mode produces bound SQL
                // conditions on the USN row.
                if (filter.Mode == ColumnFilter.FilterMode.Text)
                {
                    // ParentPath never comes back from the USN map, so only FullPath terms get the
                    // drive anchor here.
                    ApplyFtsOrLikeOrGroup(ftsConditions, standardConditions, parameters, dbCol, "u." + dbCol, searchText, isFtsColumn, dbCol == "FullPath" || dbCol == "ParentPath");
                }
                else if (filter.Mode == ColumnFilter.FilterMode.Negated)
                {
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        // Each negated term adds its own AND condition, so "a|b" excludes rows
                        // containing either value. NULL values are kept explicitly, because NOT
                        // LIKE on NULL gives NULL and would drop them.
                        standardConditions.Add("(u." + dbCol + " NOT LIKE ? OR u." + dbCol + " IS NULL)");
                        parameters.Add("%" + term + "%");
                    }
                }
                else if (filter.Mode == ColumnFilter.FilterMode.GreaterThan || filter.Mode == ColumnFilter.FilterMode.LessThan)
                {
                    // GreaterThan and LessThan share this branch, and op is picked once for the
                    // whole filter.
                    string op = filter.Mode == ColumnFilter.FilterMode.GreaterThan ? ">" : "<";
                    var parts = new List<string>();
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        // A comma is read as a decimal point and parsed with the invariant
                        // culture, so "1,5" gives 1.5. A term that fails to parse is dropped
                        // without notice.
                        if (double.TryParse(term.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                        {
                            // CAST to REAL compares text or integer columns as numbers. With
                            // GreaterThan, "10|20" gives (CAST(u.X AS REAL) > ? OR CAST(u.X AS
                            // REAL) > ?), bound to 10 and 20.
                            parts.Add("CAST(u." + dbCol + " AS REAL) " + op + " ?");
                            parameters.Add(val);
                        }
                    }
                    // If no term parsed, no condition is added, so the filter has no effect
                    // instead of matching nothing.
                    if (parts.Count == 1) standardConditions.Add(parts[0]);
                    else if (parts.Count > 1) standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                }
                else if (filter.Mode == ColumnFilter.FilterMode.InRange)
                {
                    var parts = new List<string>();
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        // A range term needs exactly one dash with a number on each side, so
                        // "10-20" gives BETWEEN 10 AND 20. A term with a second dash, such as
                        // "-5-3", splits into three parts and adds nothing.
                        if (term.Contains("-"))
                        {
                            string[] bounds = term.Split('-');
                            if (bounds.Length == 2 &&
                                double.TryParse(bounds[0].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val1) &&
                                double.TryParse(bounds[1].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val2))
                            {
                                parts.Add("CAST(u." + dbCol + " AS REAL) BETWEEN ? AND ?");
                                parameters.Add(val1);
                                parameters.Add(val2);
                            }
                        }
                    }
                    if (parts.Count == 1) standardConditions.Add(parts[0]);
                    else if (parts.Count > 1) standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                }
                else if (filter.Mode == ColumnFilter.FilterMode.ExactMatch)
                {
                    string[] terms = SplitOrTerms(searchText);
                    // In the single-term case the whole raw text is bound, which equals the one
                    // term because no pipe was present. Comparing LOWER on both sides makes the
                    // match case-insensitive for ASCII letters.
                    if (terms.Length == 1)
                    {
                        standardConditions.Add("LOWER(u." + dbCol + ") = LOWER(?)");
                        parameters.Add(searchText);
                    }
                    else
                    {
                        var parts = new List<string>(terms.Length);
                        foreach (var term in terms)
                        {
                            parts.Add("LOWER(u." + dbCol + ") = LOWER(?)");
                            parameters.Add(term);
                        }
                        standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                    }
                }
            }

            // Select list for the joined or plain form. The FTS count fast path below may replace
            // this text entirely.
            string query = isCount ? "SELECT COUNT(*) FROM USN u" : "SELECT u.* FROM USN u";

            if (ftsConditions.Count > 0)
            {
                // Joining with a space makes FTS5 combine the column terms with implicit AND. For
                // example, FileName:"a"* Extension:"exe"* needs both terms to match.
                string combinedFtsQuery = string.Join(" ", ftsConditions);
                // With only FTS terms and a count request, counting the FTS table alone skips the
                // join to USN. Any standard or extra condition needs the USN columns, so it forces
                // the join.
                if (isCount && standardConditions.Count == 0 && !hasExtra)
                {
                    query = "SELECT COUNT(*) FROM UsnFts WHERE UsnFts MATCH ?";
                }
                else
                {
                    // The join pairs each USN row with its UsnFts row by rowid, which is how the
                    // external-content index is keyed.
                    query = query + " JOIN UsnFts f ON u.rowid = f.rowid WHERE UsnFts MATCH ?";
                }
                // The MATCH placeholder comes before every standard-condition placeholder in the
                // SQL text, so its value must be the first parameter. The list already holds the
                // standard-condition values in order.
                parameters.Insert(0, combinedFtsQuery);

                if (standardConditions.Count > 0)
                {
                    // Standard conditions follow the MATCH with AND, and their values already sit
                    // after the MATCH text in the list. For example, one FTS term plus a negated
                    // Ext filter gives MATCH ? AND (u.Ext NOT LIKE ? OR u.Ext IS NULL), bound to
                    // the FTS string and then '%tmp%'.
                    query = query + " AND " + string.Join(" AND ", standardConditions);
                }
                if (hasExtra)
                {
                    // The extra condition is added verbatim as SQL, so it must name columns
                    // through the alias u and must carry no placeholders. No parameter is added
                    // for it.
                    query = query + " AND " + extraCondition;
                }
            }
            else
            {
                // Merge extraCondition with existing standard conditions for a single WHERE clause
                var allConditions = new List<string>(standardConditions);
                if (hasExtra) allConditions.Add(extraCondition);
                if (allConditions.Count > 0)
                    query = query + " WHERE " + string.Join(" AND ", allConditions);
            }

            if (!isCount)
            {
                // With FTS in use, the default order is f.rowid, which equals u.rowid through the
                // join.
                if (!string.IsNullOrEmpty(orderBy)) query = query + " ORDER BY u." + orderBy;
                else if (ftsConditions.Count > 0) query += " ORDER BY f.rowid DESC";
                else query += " ORDER BY u.rowid DESC";
            }

            return (query, parameters);
        }

        /// <summary>
        /// Translates MFT grid header text into a column name. Several spellings share one column,
        /// and null means the column cannot be filtered or sorted. These returned names are the
        /// only column text that the MFT filter and sort code places into SQL.
        /// </summary>
        private string MapColumnNameToDbField(string uiColumnName)
        {
            switch (uiColumnName)
            {
                case "Entry Number": return "EntryNumber";
                case "Sequence Number": return "SequenceNumber";
                case "Parent Entry Num": return "ParentEntryNumber";
                case "Parent Seq Num": return "ParentSequenceNumber";
                case "Parent Path": return "ParentPath";
                case "File Name": return "FileName";
                case "Extension": return "Extension";
                case "File Size":
                case "File Size (B)": return "FileSize";
                case "File Size KB":
                case "File Size (KB)": return "FileSizeKB";
                case "File Size MB":
                case "File Size (MB)": return "FileSizeMB";
                case "Is Directory":
                case "IsDirectory": return "IsDirectory";
                case "SI < FN": return "SILessThanFN";
                case "SI Flags": return "SiFlagsText";
                case "Created (SI)": return "Created0x10";
                case "Modified (SI)": return "LastModified0x10";
                case "Record Change (SI)": return "LastRecordChange0x10";
                case "Access (SI)": return "LastAccess0x10";
                case "Created (FN)": return "Created0x30";
                case "Modified (FN)": return "LastModified0x30";
                case "Record Change (FN)": return "LastRecordChange0x30";
                case "Access (FN)": return "LastAccess0x30";
                case "Update Seq Num": return "UpdateSequenceNumber";
                case "Logfile Seq Num": return "LogfileSequenceNumber";
                case "Zone Identifier": return "ZoneIdContents";
                case "Security ID": return "SecurityId";
                case "Has Null DACL": return "HasNullDacl";
                case "Drive Letter": return "DriveLetter";
                case "IsDeleted":
                case "Deleted":
                case "Is Deleted": return "IsDeleted";
                case "Full Path": return "FullPath";
                case "File Attributes": return null; // Skip
                default: return null;
            }
        }

        /// <summary>
        /// USN grid names that can be filtered or sorted; anything else gives null and is skipped.
        /// PrimaryAction is the generated column computed from the reason flags.
        /// </summary>
        private string MapUsnColumnNameToDbField(string uiColumnName)
        {
            switch (uiColumnName)
            {
                case "Timestamp":
                case "Update Timestamp": return "UpdateTimestamp";
                case "Full Path": return "FullPath";
                case "Extension": return "Ext";
                case "Primary Action Flag":
                case "Primary Action": return "PrimaryAction";
                case "Update Reasons": return "UpdateReasons";
                default: return null;
            }
        }
        /// <summary>
        /// Builds the MFT query the same way BuildUsnSelectQuery builds the journal one, but
        /// without an extra condition. It uses the alias m and a default order of LastAccess0x10
        /// DESC.
        /// </summary>
        private (string query, List<object> parameters) BuildSelectQuery(IEnumerable<ColumnFilter> filters, bool isCount, string orderBy = null)
        {
            if (filters == null || !filters.Any())
            {
                string baseQuery = isCount ? "SELECT COUNT(*) FROM MFT m" : "SELECT m.* FROM MFT m";
                if (!isCount)
                {
                    if (!string.IsNullOrEmpty(orderBy)) baseQuery += " ORDER BY m." + orderBy;
                    else baseQuery += " ORDER BY m.LastAccess0x10 DESC";
                }
                return (baseQuery, new List<object>());
            }

            var ftsConditions = new List<string>();
            var standardConditions = new List<string>();
            var parameters = new List<object>();

            foreach (var filter in filters)
            {
                string dbCol = MapColumnNameToDbField(filter.ColumnName);
                if (string.IsNullOrEmpty(dbCol)) continue;

                string searchText = filter.SearchText;

                // The flag columns are stored as 0 or 1, so "true" and "false" (any case) are
                // mapped to those digits before the filter is applied.
                if (dbCol == "IsDeleted" || dbCol == "IsDirectory" || dbCol == "HasNullDacl" || dbCol == "SILessThanFN")
                {
                    // The mapping is exact apart from case: "TRUE" gives "1", while "yes" or "1 "
                    // stay as typed.
                    if (searchText.Equals("true", StringComparison.OrdinalIgnoreCase)) searchText = "1";
                    else if (searchText.Equals("false", StringComparison.OrdinalIgnoreCase)) searchText = "0";
                }

                // These columns are indexed by MftFts. FileSize and IsDeleted are matched as
                // prefixed tokens, so a Text filter of "12" on FileSize also finds 120 and 1234.
                bool isFtsColumn = dbCol == "FileName" || dbCol == "Extension" || dbCol == "FileSize" || dbCol == "IsDeleted" ||
                                            dbCol == "Created0x10" || dbCol == "Created0x30" || dbCol == "LastModified0x10" ||
                                            dbCol == "LastRecordChange0x10" || dbCol == "LastAccess0x10" || dbCol == "SiFlagsText" ||
                                            dbCol == "ZoneIdContents" || dbCol == "FullPath";

                if (filter.Mode == ColumnFilter.FilterMode.Text)
                {
                    // Drive-letter terms are anchored for FullPath and ParentPath. ParentPath is
                    // not an FTS column, so its terms always use LIKE.
                    ApplyFtsOrLikeOrGroup(ftsConditions, standardConditions, parameters, dbCol, "m." + dbCol, searchText, isFtsColumn, dbCol == "FullPath" || dbCol == "ParentPath");
                }
                else if (filter.Mode == ColumnFilter.FilterMode.Negated)
                {
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        standardConditions.Add("(m." + dbCol + " NOT LIKE ? OR m." + dbCol + " IS NULL)");
                        parameters.Add("%" + term + "%");
                    }
                }
                else if (filter.Mode == ColumnFilter.FilterMode.GreaterThan || filter.Mode == ColumnFilter.FilterMode.LessThan)
                {
                    string op = filter.Mode == ColumnFilter.FilterMode.GreaterThan ? ">" : "<";
                    var parts = new List<string>();
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        if (double.TryParse(term.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                        {
                            parts.Add("CAST(m." + dbCol + " AS REAL) " + op + " ?");
                            parameters.Add(val);
                        }
                    }
                    if (parts.Count == 1) standardConditions.Add(parts[0]);
                    else if (parts.Count > 1) standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                }
                else if (filter.Mode == ColumnFilter.FilterMode.InRange)
                {
                    var parts = new List<string>();
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        if (term.Contains("-"))
                        {
                            string[] bounds = term.Split('-');
                            if (bounds.Length == 2 &&
                                double.TryParse(bounds[0].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val1) &&
                                double.TryParse(bounds[1].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val2))
                            {
                                parts.Add("CAST(m." + dbCol + " AS REAL) BETWEEN ? AND ?");
                                parameters.Add(val1);
                                parameters.Add(val2);
                            }
                        }
                    }
                    if (parts.Count == 1) standardConditions.Add(parts[0]);
                    else if (parts.Count > 1) standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                }
                else if (filter.Mode == ColumnFilter.FilterMode.ExactMatch)
                {
                    string[] terms = SplitOrTerms(searchText);
                    if (terms.Length == 1)
                    {
                        standardConditions.Add("LOWER(m." + dbCol + ") = LOWER(?)");
                        parameters.Add(searchText);
                    }
                    else
                    {
                        var parts = new List<string>(terms.Length);
                        foreach (var term in terms)
                        {
                            parts.Add("LOWER(m." + dbCol + ") = LOWER(?)");
                            parameters.Add(term);
                        }
                        standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                    }
                }
            }

            string query = isCount ? "SELECT COUNT(*) FROM MFT m" : "SELECT m.* FROM MFT m";

            if (ftsConditions.Count > 0)
            {
                string combinedFtsQuery = string.Join(" ", ftsConditions);
                // This is the same count fast path as for USN. Any standard condition needs MFT
                // columns, so it forces the join.
                if (isCount && standardConditions.Count == 0)
                {
                    query = "SELECT COUNT(*) FROM MftFts WHERE MftFts MATCH ?";
                }
                else
                {
                    // MftFts is an external-content index keyed by MFT rowid. The join only
                    // returns correct rows while the FTS content is in step with MFT, which the
                    // rebuild and the triggers maintain.
                    query = query + " JOIN MftFts f ON m.rowid = f.rowid WHERE MftFts MATCH ?";
                }
                // The MATCH placeholder comes before every standard condition in the SQL, so its
                // text goes to position 0 of the list.
                parameters.Insert(0, combinedFtsQuery);

                if (standardConditions.Count > 0)
                    query = query + " AND " + string.Join(" AND ", standardConditions);
            }
            else
            {
                if (standardConditions.Count > 0)
                    query = query + " WHERE " + string.Join(" AND ", standardConditions);
            }
            
            if (!isCount) 
            {
                // With FTS in use, the default order here still reads m.LastAccess0x10, whereas
                // the USN builder switches to f.rowid.
                if (!string.IsNullOrEmpty(orderBy)) query = query + " ORDER BY m." + orderBy;
                else query += " ORDER BY m.LastAccess0x10 DESC";
            }
            return (query, parameters);
        }

        private static bool FtsNeedsLikeFallback(string text)
        {
            // FTS5 tokenizer only indexes alphanumeric characters. Any query
            // containing other characters (slashes, dots, dashes,
            // colons, underscores, etc.) produces FTS results that miss
            // real matches because the tokenizer split the file path or
            // extension differently than the user typed it. Route those
            // through LIKE so the filter behaves like users expect a
            // 'Contains' filter to: case-insensitive substring match
            // against the raw stored string.
            // Any character other than a letter, digit or space sends the term to LIKE. For
            // example, "a.exe" gives true and "notepad" gives false.
            for (int k = 0; k < text.Length; k++)
            {
                char c = text[k];
                if (!char.IsLetterOrDigit(c) && c != ' ')
                    return true;
            }
            return false;
        }

        private static string[] SplitOrTerms(string searchText)
        {
            // Splits on '|' into trimmed, non-empty terms, so "exe | dll ||" gives ["exe", "dll"].
            // Text without a pipe comes back as one unchanged term, and text made only of pipes
            // and spaces such as "|" also comes back unchanged.
            if (!searchText.Contains("|")) return new[] { searchText };
            string[] parts = searchText.Split('|');
            var result = new List<string>(parts.Length);
            foreach (var p in parts)
            {
                string trimmed = p.Trim();
                if (trimmed.Length > 0) result.Add(trimmed);
            }
            return result.Count > 0 ? result.ToArray() : new[] { searchText };
        }

        /// <summary>
        /// Adds one column's Text filter either as FTS5 column terms or as LIKE conditions. ftsCol
        /// is the bare column name used inside the MATCH string, and stdCol is the aliased name
        /// used in SQL. Only LIKE values are added to parameters, because FTS terms are joined and
        /// bound later as a single MATCH value.
        /// </summary>
        private static void ApplyFtsOrLikeOrGroup(List<string> ftsConditions, List<string> stdConditions, List<object> parameters, string ftsCol, string stdCol, string searchText, bool isFtsColumn, bool isPathColumn = false)
        {
            string[] orTerms = SplitOrTerms(searchText);
            if (orTerms.Length == 1)
            {
                string term = orTerms[0];
                if (isFtsColumn && !FtsNeedsLikeFallback(term))
                {
                    // Inside an FTS5 phrase a double quote is written twice. The trailing * makes
                    // the last token a prefix match, so 'note' also hits 'notepad'.
                    string escaped = term.Replace("\"", "\"\"");
                    // For FileName and "notepad", the term becomes FileName:"notepad"*.
                    ftsConditions.Add(ftsCol + ":\"" + escaped + "\"*");
                }
                else
                {
                    // A path term such as "C:" or "D:\Users" is anchored to the start of the
                    // value, so "C:" gives the pattern "C:%" instead of "%C:%".
                    bool isDriveOnly = isPathColumn && term.Length >= 2 && char.IsLetter(term[0]) && term[1] == ':';
                    // SQLite's LIKE ignores case for ASCII letters by default, so this gives a
                    // case-insensitive substring search.
                    stdConditions.Add(stdCol + " LIKE ?");
                    parameters.Add(isDriveOnly ? term + "%" : "%" + term + "%");
                }
            }
            else
            {
                // An OR group goes to FTS only if every term is FTS-safe. Otherwise the whole
                // group becomes LIKE conditions, so one group never mixes the two query kinds.
                bool allFtsSafe = isFtsColumn;
                // One unsafe term, such as "a.exe" in "exe|a.exe", sends the whole group to LIKE.
                if (allFtsSafe) { foreach (var term in orTerms) { if (FtsNeedsLikeFallback(term)) { allFtsSafe = false; break; } } }

                if (allFtsSafe)
                {
                    var parts = new List<string>(orTerms.Length);
                    foreach (var term in orTerms)
                    {
                        string escaped = term.Replace("\"", "\"\"");
                        parts.Add(ftsCol + ":\"" + escaped + "\"*");
                    }
                    // For Extension and "exe|dll", this gives (Extension:"exe"* OR
                    // Extension:"dll"*), added as one FTS condition.
                    ftsConditions.Add("(" + string.Join(" OR ", parts) + ")");
                }
                else
                {
                    var parts = new List<string>(orTerms.Length);
                    foreach (var term in orTerms)
                    {
                        bool isDriveOnly = isPathColumn && term.Length >= 2 && char.IsLetter(term[0]) && term[1] == ':';
                        parts.Add(stdCol + " LIKE ?");
                        parameters.Add(isDriveOnly ? term + "%" : "%" + term + "%");
                    }
                    // The LIKE alternatives are wrapped in parentheses, so the OR stays inside
                    // this filter when conditions are later joined with AND.
                    stdConditions.Add("(" + string.Join(" OR ", parts) + ")");
                }
            }
        }

        /// <summary>
        /// Filter builder for the I30, object-ID and anomaly queries, which have no FTS. Text
        /// always means LIKE '%term%' with no drive anchor, and column names are used without an
        /// alias. The other modes build the same conditions as the FTS-aware builders.
        /// </summary>
        private static void ApplySimpleFilter(List<string> conditions, List<object> parameters, string dbCol, ColumnFilter filter)
        {
            string searchText = filter.SearchText;
            var orTerms = SplitOrTerms(searchText);
            switch (filter.Mode)
            {
                case ColumnFilter.FilterMode.Text:
                    // A single term binds the whole search text. With pipes, each trimmed term
                    // gets its own LIKE inside one parenthesised OR.
                    if (orTerms.Length == 1) { conditions.Add(dbCol + " LIKE ?"); parameters.Add("%" + searchText + "%"); }
                    else { var p = new List<string>(orTerms.Length); foreach (var t in orTerms) { p.Add(dbCol + " LIKE ?"); parameters.Add("%" + t + "%"); } conditions.Add("(" + string.Join(" OR ", p) + ")"); }
                    break;
                case ColumnFilter.FilterMode.Negated:
                    // Each negated term adds its own AND condition and keeps NULL values, as in
                    // the other builders.
                    foreach (var t in orTerms) { conditions.Add("(" + dbCol + " NOT LIKE ? OR " + dbCol + " IS NULL)"); parameters.Add("%" + t + "%"); }
                    break;
                case ColumnFilter.FilterMode.GreaterThan:
                case ColumnFilter.FilterMode.LessThan:
                    {
                        string op = filter.Mode == ColumnFilter.FilterMode.GreaterThan ? ">" : "<";
                        var parts = new List<string>();
                        foreach (var t in orTerms)
                        {
                            if (double.TryParse(t.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
                            { parts.Add("CAST(" + dbCol + " AS REAL) " + op + " ?"); parameters.Add(val); }
                        }
                        if (parts.Count == 1) conditions.Add(parts[0]);
                        else if (parts.Count > 1) conditions.Add("(" + string.Join(" OR ", parts) + ")");
                        break;
                    }
                case ColumnFilter.FilterMode.InRange:
                    {
                        var parts = new List<string>();
                        foreach (var t in orTerms)
                        {
                            if (t.Contains("-"))
                            {
                                string[] bounds = t.Split('-');
                                // A range term needs exactly one dash, so "5-10" gives BETWEEN 5
                                // AND 10, while a term with two dashes adds nothing.
                                if (bounds.Length == 2 && double.TryParse(bounds[0].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double v1) && double.TryParse(bounds[1].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double v2))
                                { parts.Add("CAST(" + dbCol + " AS REAL) BETWEEN ? AND ?"); parameters.Add(v1); parameters.Add(v2); }
                            }
                        }
                        if (parts.Count == 1) conditions.Add(parts[0]);
                        else if (parts.Count > 1) conditions.Add("(" + string.Join(" OR ", parts) + ")");
                        break;
                    }
                case ColumnFilter.FilterMode.ExactMatch:
                    {
                        if (orTerms.Length == 1) { conditions.Add("LOWER(" + dbCol + ") = LOWER(?)"); parameters.Add(searchText); }
                        else { var p = new List<string>(orTerms.Length); foreach (var t in orTerms) { p.Add("LOWER(" + dbCol + ") = LOWER(?)"); parameters.Add(t); } conditions.Add("(" + string.Join(" OR ", p) + ")"); }
                        break;
                    }
            }
        }

        public int GetLogfileCount()
        {
            if (connection == null) return 0;
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>("SELECT COUNT(*) FROM Logfile");
        }

        public List<LogfileEntry> GetLogfileEntries(int offset, int limit)
        {
            if (connection == null) return new List<LogfileEntry>();
            using var c = OpenReadConnection();
            // Default log file order is newest MFTLastRecordChange first. Because the text is
            // zero-padded, string order matches time order.
            return c.Query<LogfileEntry>("SELECT * FROM Logfile ORDER BY MFTLastRecordChange DESC LIMIT ? OFFSET ?", limit, offset);
        }

        public int GetFilteredLogfileCount(IEnumerable<ColumnFilter> filters)
        {
            if (connection == null) return 0;
            var (query, parameters) = BuildLogfileSelectQuery(filters, true);
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>(query, parameters.ToArray());
        }

        public List<LogfileEntry> GetFilteredLogfileEntries(int offset, int limit, IEnumerable<ColumnFilter> filters, string orderBy = null)
        {
            if (connection == null) return new List<LogfileEntry>();
            var (query, parameters) = BuildLogfileSelectQuery(filters, false, orderBy);
            query += " LIMIT ? OFFSET ?";
            parameters.Add(limit);
            parameters.Add(offset);

            using var c = OpenReadConnection();
            return c.Query<LogfileEntry>(query, parameters.ToArray());
        }

        /// <summary>
        /// Log file grid names. "Ext" and "Extension" share one column, and "Child Context" gives
        /// null like any unknown name, so it is neither filtered nor sorted.
        /// </summary>
        private string MapLogfileColumnName(string uiColumnName)
        {
            switch (uiColumnName)
            {
                case "LSN": return "LSN";
                case "Redo Operation": return "RedoOperationName";
                case "Undo Operation": return "UndoOperationName";
                case "File Name": return "FileName";
                case "Target Path": return "TargetPath";
                case "Extension": return "Extension";
                case "Transaction ID": return "TransactionId";
                case "MFT Record Change": return "MFTLastRecordChange";
                case "Ext":
                    return "Extension";
                case "Child Context": return null;
                default: return null;
            }
        }

        /// <summary>
        /// Same structure as BuildSelectQuery, using the alias l and LogfileFts. No column here
        /// counts as a path, so drive-letter terms are not anchored.
        /// </summary>
        private (string query, List<object> parameters) BuildLogfileSelectQuery(IEnumerable<ColumnFilter> filters, bool isCount, string orderBy = null)
        {
            if (filters == null || !filters.Any())
            {
                string baseQuery = isCount ? "SELECT COUNT(*) FROM Logfile l" : "SELECT l.* FROM Logfile l";
                if (!isCount)
                {
                    if (!string.IsNullOrEmpty(orderBy)) baseQuery += " ORDER BY l." + orderBy;
                    else baseQuery += " ORDER BY l.MFTLastRecordChange DESC";
                }
                return (baseQuery, new List<object>());
            }

            var ftsConditions = new List<string>();
            var standardConditions = new List<string>();
            var parameters = new List<object>();

            foreach (var filter in filters)
            {
                string dbCol = MapLogfileColumnName(filter.ColumnName);
                if (string.IsNullOrEmpty(dbCol)) continue;

                string searchText = filter.SearchText;
                // Only these four columns are in LogfileFts. Text filters on FileName, Extension,
                // LSN or TransactionId therefore use LIKE.
                bool isFtsColumn = dbCol == "RedoOperationName" || dbCol == "UndoOperationName" || dbCol == "TargetPath" || dbCol == "MFTLastRecordChange";

                if (filter.Mode == ColumnFilter.FilterMode.Text)
                {
                    ApplyFtsOrLikeOrGroup(ftsConditions, standardConditions, parameters, dbCol, "l." + dbCol, searchText, isFtsColumn, false);
                }
                else if (filter.Mode == ColumnFilter.FilterMode.Negated)
                {
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        standardConditions.Add("(l." + dbCol + " NOT LIKE ? OR l." + dbCol + " IS NULL)");
                        parameters.Add("%" + term + "%");
                    }
                }
                else if (filter.Mode == ColumnFilter.FilterMode.GreaterThan || filter.Mode == ColumnFilter.FilterMode.LessThan)
                {
                    string op = filter.Mode == ColumnFilter.FilterMode.GreaterThan ? ">" : "<";
                    var parts = new List<string>();
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        if (double.TryParse(term.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                        {
                            parts.Add("CAST(l." + dbCol + " AS REAL) " + op + " ?");
                            parameters.Add(val);
                        }
                    }
                    if (parts.Count == 1) standardConditions.Add(parts[0]);
                    else if (parts.Count > 1) standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                }
                else if (filter.Mode == ColumnFilter.FilterMode.InRange)
                {
                    var parts = new List<string>();
                    foreach (var term in SplitOrTerms(searchText))
                    {
                        if (term.Contains("-"))
                        {
                            string[] bounds = term.Split('-');
                            if (bounds.Length == 2 &&
                                double.TryParse(bounds[0].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val1) &&
                                double.TryParse(bounds[1].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val2))
                            {
                                parts.Add("CAST(l." + dbCol + " AS REAL) BETWEEN ? AND ?");
                                parameters.Add(val1);
                                parameters.Add(val2);
                            }
                        }
                    }
                    if (parts.Count == 1) standardConditions.Add(parts[0]);
                    else if (parts.Count > 1) standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                }
                else if (filter.Mode == ColumnFilter.FilterMode.ExactMatch)
                {
                    string[] terms = SplitOrTerms(searchText);
                    if (terms.Length == 1)
                    {
                        standardConditions.Add("LOWER(l." + dbCol + ") = LOWER(?)");
                        parameters.Add(searchText);
                    }
                    else
                    {
                        var parts = new List<string>(terms.Length);
                        foreach (var term in terms)
                        {
                            parts.Add("LOWER(l." + dbCol + ") = LOWER(?)");
                            parameters.Add(term);
                        }
                        standardConditions.Add("(" + string.Join(" OR ", parts) + ")");
                    }
                }
            }

            string query = isCount ? "SELECT COUNT(*) FROM Logfile l" : "SELECT l.* FROM Logfile l";

            if (ftsConditions.Count > 0)
            {
                string combinedFtsQuery = string.Join(" ", ftsConditions);
                if (isCount && standardConditions.Count == 0)
                {
                    // Count fast path: with only FTS terms, the index alone is counted, without
                    // joining Logfile.
                    query = "SELECT COUNT(*) FROM LogfileFts WHERE LogfileFts MATCH ?";
                }
                else
                {
                    query = query + " JOIN LogfileFts f ON l.rowid = f.rowid WHERE LogfileFts MATCH ?";
                }
                parameters.Insert(0, combinedFtsQuery);

                if (standardConditions.Count > 0)
                    query = query + " AND " + string.Join(" AND ", standardConditions);
            }
            else
            {
                if (standardConditions.Count > 0)
                    query = query + " WHERE " + string.Join(" AND ", standardConditions);
            }
            
            if (!isCount) 
            {
                // Both fallbacks give the same MFTLastRecordChange DESC order, with or without FTS
                // terms.
                if (!string.IsNullOrEmpty(orderBy)) query = query + " ORDER BY l." + orderBy;
                else if (ftsConditions.Count > 0) query += " ORDER BY l.MFTLastRecordChange DESC";
                else query += " ORDER BY l.MFTLastRecordChange DESC";
            }
            return (query, parameters);
        }

        public int GetI30Count()
        {
            if (connection == null) return 0;
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>("SELECT COUNT(*) FROM I30Index");
        }

        public List<I30Entry> GetI30Entries(int offset, int limit)
        {
            if (connection == null) return new List<I30Entry>();
            using var c = OpenReadConnection();
            // Unfiltered I30 rows, newest creation time first. Rows with a NULL CreationTime come
            // last.
            return c.Query<I30Entry>("SELECT * FROM I30Index ORDER BY CreationTime DESC LIMIT ? OFFSET ?", limit, offset);
        }

        public int GetFilteredI30Count(IEnumerable<ColumnFilter> filters)
        {
            if (connection == null) return 0;
            var (query, parameters) = BuildI30SelectQuery(filters, true);
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>(query, parameters.ToArray());
        }

        public List<I30Entry> GetFilteredI30Entries(int offset, int limit, IEnumerable<ColumnFilter> filters, string orderBy = null)
        {
            if (connection == null) return new List<I30Entry>();
            var (query, parameters) = BuildI30SelectQuery(filters, false, orderBy);
            query += " LIMIT ? OFFSET ?";
            parameters.Add(limit);
            parameters.Add(offset);

            using var c = OpenReadConnection();
            return c.Query<I30Entry>(query, parameters.ToArray());
        }

        /// <summary>
        /// Directory-index grid names. Unmapped names are ignored by the filters and the sorts.
        /// </summary>
        private string MapI30ColumnName(string uiColumnName)
        {
            switch (uiColumnName)
            {
                case "File Name": return "FileName";
                case "Full Path": return "FullPath";
                case "Created": return "CreationTime";
                case "Modified": return "LastModifiedTime";
                case "MFT Record Change": return "MFTRecordChangeTime";
                case "Access": return "LastAccessTime";
                case "File Size (B)": return "FileSize";
                case "IsDirectory": return "IsDirectory";
                case "IsSlack": return "IsSlackEntry";
                case "Parent Path": return "ParentPath";
                default: return null;
            }
        }

        /// <summary>
        /// Builds the I30Index query with no alias and no FTS. Every filter becomes a bound
        /// condition joined with AND, and the two flag columns get a plain equality first.
        /// </summary>
        private (string query, List<object> parameters) BuildI30SelectQuery(IEnumerable<ColumnFilter> filters, bool isCount, string orderBy = null)
        {
            string query = isCount ? "SELECT COUNT(*) FROM I30Index" : "SELECT * FROM I30Index";
            var conditions = new List<string>();
            var parameters = new List<object>();

            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    string dbCol = MapI30ColumnName(filter.ColumnName);
                    if (string.IsNullOrEmpty(dbCol)) continue;

                    // For the I30 flag columns, text and exact-match filters become a plain
                    // equality on the 0 or 1 value. A "Contains" search on "1" would otherwise
                    // match both spellings loosely.
                    if ((dbCol == "IsDirectory" || dbCol == "IsSlackEntry") && (filter.Mode == ColumnFilter.FilterMode.Text || filter.Mode == ColumnFilter.FilterMode.ExactMatch))
                    {
                        // "True" becomes "1" and is bound as text. The column's INTEGER affinity
                        // converts it before the comparison, so it matches rows holding 1.
                        string searchText = filter.SearchText;
                        if (searchText.Equals("true", StringComparison.OrdinalIgnoreCase)) searchText = "1";
                        else if (searchText.Equals("false", StringComparison.OrdinalIgnoreCase)) searchText = "0";
                        conditions.Add(dbCol + " = ?");
                        parameters.Add(searchText);
                        // continue skips ApplySimpleFilter, so a flag filter adds exactly one
                        // condition.
                        continue;
                    }

                    ApplySimpleFilter(conditions, parameters, dbCol, filter);
                }
            }

            if (conditions.Count > 0)
                query += " WHERE " + string.Join(" AND ", conditions);
            
            if (!isCount)
            {
                // The I30 and ObjectId builders always use LIKE rather than FTS, and their
                // order-by text is added without an alias.
                query += string.IsNullOrEmpty(orderBy) ? " ORDER BY CreationTime DESC" : " ORDER BY " + orderBy;
            }
            return (query, parameters);
        }
        public int GetObjectIdCount()
        {
            if (connection == null) return 0;
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>("SELECT COUNT(*) FROM ObjectIdIndex");
        }

        public List<ObjectIdEntry> GetObjectIdEntries(int offset, int limit)
        {
            if (connection == null) return new List<ObjectIdEntry>();
            using var c = OpenReadConnection();
            // Default order is the ExtractedTimestamp text, descending. Entries without a
            // timestamp hold '' and therefore come last.
            return c.Query<ObjectIdEntry>("SELECT * FROM ObjectIdIndex ORDER BY ExtractedTimestamp DESC LIMIT ? OFFSET ?", limit, offset);
        }

        public int GetFilteredObjectIdCount(IEnumerable<ColumnFilter> filters)
        {
            if (connection == null) return 0;
            var (query, parameters) = BuildObjectIdSelectQuery(filters, true);
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>(query, parameters.ToArray());
        }

        public List<ObjectIdEntry> GetFilteredObjectIdEntries(int offset, int limit, IEnumerable<ColumnFilter> filters, string orderBy = null)
        {
            if (connection == null) return new List<ObjectIdEntry>();
            var (query, parameters) = BuildObjectIdSelectQuery(filters, false, orderBy);
            query += " LIMIT ? OFFSET ?";
            parameters.Add(limit);
            parameters.Add(offset);

            using var c = OpenReadConnection();
            return c.Query<ObjectIdEntry>(query, parameters.ToArray());
        }

        /// <summary>
        /// Object-ID grid names. "UUID Timestamp" and "Timestamp" share a column, and unknown names
        /// give null.
        /// </summary>
        private string MapObjectIdColumnName(string uiColumnName)
        {
            switch (uiColumnName)
            {
                case "Object ID": return "ObjectId";
                case "Full Path": return "FullPath";
                case "Birth Volume ID": return "BirthVolumeId";
                case "Birth Object ID": return "BirthObjectId";
                case "Domain ID": return "DomainId";
                case "Is V1 UUID": return "IsV1Uuid";
                case "MAC Address": return "ExtractedMacAddress";
                case "UUID Timestamp": return "ExtractedTimestamp";
                case "Timestamp": return "ExtractedTimestamp";
                case "Drive": return "DriveLetter";
                default: return null;
            }
        }

        /// <summary>
        /// Object-ID query builder. Each mapped filter becomes conditions through
        /// ApplySimpleFilter, all joined with AND.
        /// </summary>
        private (string query, List<object> parameters) BuildObjectIdSelectQuery(IEnumerable<ColumnFilter> filters, bool isCount, string orderBy = null)
        {
            string query = isCount ? "SELECT COUNT(*) FROM ObjectIdIndex" : "SELECT * FROM ObjectIdIndex";
            var conditions = new List<string>();
            var parameters = new List<object>();

            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    string dbCol = MapObjectIdColumnName(filter.ColumnName);
                    if (string.IsNullOrEmpty(dbCol)) continue;
                    ApplySimpleFilter(conditions, parameters, dbCol, filter);
                }
            }

            if (conditions.Count > 0)
                query += " WHERE " + string.Join(" AND ", conditions);
            
            if (!isCount)
            {
                query += string.IsNullOrEmpty(orderBy) ? " ORDER BY ExtractedTimestamp DESC" : " ORDER BY " + orderBy;
            }
            return (query, parameters);
        }

        public int GetAnomalyCount()
        {
            if (connection == null) return 0;
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>("SELECT COUNT(*) FROM Anomalies");
        }

        public List<AnomalyEntry> GetAnomalyEntries(int offset, int limit)
        {
            if (connection == null) return new List<AnomalyEntry>();
            using var c = OpenReadConnection();
            // Default anomaly order is highest SeverityWeight first, then newest TimeStamp, which
            // is the column order of idx_anomalies_severity.
            return c.Query<AnomalyEntry>("SELECT * FROM Anomalies ORDER BY SeverityWeight DESC, TimeStamp DESC LIMIT ? OFFSET ?", limit, offset);
        }

        public int GetFilteredAnomalyCount(IEnumerable<ColumnFilter> filters)
        {
            if (connection == null) return 0;
            var (query, parameters) = BuildAnomalySelectQuery(filters, true);
            using var c = OpenReadConnection();
            return c.ExecuteScalar<int>(query, parameters.ToArray());
        }

        public List<AnomalyEntry> GetFilteredAnomalyEntries(int offset, int limit, IEnumerable<ColumnFilter> filters, string orderBy = null)
        {
            if (connection == null) return new List<AnomalyEntry>();
            var (query, parameters) = BuildAnomalySelectQuery(filters, false, orderBy);
            query += " LIMIT ? OFFSET ?";
            parameters.Add(limit);
            parameters.Add(offset);

            using var c = OpenReadConnection();
            return c.Query<AnomalyEntry>(query, parameters.ToArray());
        }

        /// <summary>
        /// "Severity" maps to the text column here. BuildAnomalyOrderByClause swaps it for
        /// SeverityWeight when sorting.
        /// </summary>
        private string MapAnomalyColumnName(string uiColumnName)
        {
            switch (uiColumnName)
            {
                case "Severity": return "Severity";
                case "Severity Weight": return "SeverityWeight";
                case "Anomaly Type": return "AnomalyType";
                case "Timestamp": return "TimeStamp";
                case "Timestamp Type": return "TimeStampType";
                case "File Name": return "FileName";
                case "Ext": return "Ext";
                case "Full Path": return "FullPath";
                case "Description": return "Description";
                case "Other": return "Other";
                case "Source Table": return "SourceTable";
                case "Entry Number": return "EntryNumber";
                case "Drive Letter": return "DriveLetter";
                default: return null;
            }
        }

        /// <summary>
        /// Anomaly query builder without alias or FTS. The default order matches GetAnomalyEntries,
        /// so filtered and unfiltered pages sort alike.
        /// </summary>
        private (string query, List<object> parameters) BuildAnomalySelectQuery(IEnumerable<ColumnFilter> filters, bool isCount, string orderBy = null)
        {
            string query = isCount ? "SELECT COUNT(*) FROM Anomalies" : "SELECT * FROM Anomalies";
            var conditions = new List<string>();
            var parameters = new List<object>();

            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    string dbCol = MapAnomalyColumnName(filter.ColumnName);
                    if (string.IsNullOrEmpty(dbCol)) continue;
                    ApplySimpleFilter(conditions, parameters, dbCol, filter);
                }
            }

            if (conditions.Count > 0)
                query += " WHERE " + string.Join(" AND ", conditions);
            
            if (!isCount)
            {
                query += string.IsNullOrEmpty(orderBy) ? " ORDER BY SeverityWeight DESC, TimeStamp DESC" : " ORDER BY " + orderBy;
            }
            return (query, parameters);
        }

        /// <summary>
        /// Failures are wrapped with the first 50 characters of the SQL, so the message shows which
        /// statement failed.
        /// </summary>
        private void ExecuteWithLog(string q)
        {
            try { connection.Execute(q); }
            catch (Exception ex) { throw new Exception("Failed query: " + (q.Length > 50 ? q.Substring(0, 50) : q), ex); }
        }

        private T ExecuteScalarWithLog<T>(string q)
        {
            try { return connection.ExecuteScalar<T>(q); }
            catch (Exception ex) { throw new Exception("Failed query: " + (q.Length > 50 ? q.Substring(0, 50) : q), ex); }
        }

        public void Initialize(bool parseOnlyMFT = false)
        {
            try
            {
                // A bare file name has no directory part, so GetDirectoryName gives an empty
                // string and no folder is created.
                string dir = Path.GetDirectoryName(databasePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // This is the single writer connection that every insert, anomaly run and schema
                // change uses.
                connection = new SQLiteConnection(databasePath, true);
                // synchronous OFF together with WAL favours bulk-load speed: a power loss can lose
                // recent commits, although the file itself stays consistent. The negative
                // cache_size is in KiB, so -1000000 is roughly 1 GB.
                ExecuteWithLog("PRAGMA synchronous = OFF;");
                // journal_mode returns the resulting mode as a row, which is why the scalar call
                // is used here.
                ExecuteScalarWithLog<string>("PRAGMA journal_mode = WAL;");
                // MEMORY keeps temporary tables, such as the USN working tables and
                // SecurityCounts, out of temporary files.
                ExecuteScalarWithLog<string>("PRAGMA temp_store = MEMORY;");
                ExecuteWithLog("PRAGMA cache_size = -1000000;");
                // Some builds reject or ignore mmap_size, so any failure here is ignored and the
                // database opens without memory mapping.
                try { ExecuteScalarWithLog<long>("PRAGMA mmap_size = 300000000;"); } catch { }

                // FullPath is a virtual generated column. For ParentPath "C:\" and FileName
                // "a.txt" the join gives "C:\\a.txt", and REPLACE turns that into "C:\a.txt". With
                // no parent it is just FileName, and with no FileName it is ''.
                string q = @"
                    CREATE TABLE IF NOT EXISTS MFT (
                        EntryNumber INTEGER NOT NULL,
                        SequenceNumber INTEGER,
                        ParentEntryNumber INTEGER,
                        ParentSequenceNumber INTEGER,
                        ParentPath TEXT,
                        FileName TEXT,
                        Extension TEXT,
                        FullPath TEXT GENERATED ALWAYS AS (CASE WHEN ParentPath IS NOT NULL AND ParentPath != '' AND FileName IS NOT NULL AND FileName != '' THEN REPLACE(ParentPath || '\' || FileName, '\\', '\') WHEN FileName IS NOT NULL AND FileName != '' THEN FileName ELSE '' END) VIRTUAL,
                        FileSize INTEGER,
                        FileSizeKB REAL,
                        FileSizeMB REAL,
                        IsDirectory INTEGER,
                        SILessThanFN INTEGER,
                        SiFlags INTEGER,
                        SiFlagsText TEXT,
                        Created0x10 TEXT,
                        Created0x10_Epoch INTEGER,
                        Created0x30 TEXT,
                        Created0x30_Epoch INTEGER,
                        LastModified0x10 TEXT,
                        LastModified0x10_Epoch INTEGER,
                        LastModified0x30 TEXT,
                        LastRecordChange0x10 TEXT,
                        LastRecordChange0x30 TEXT,
                        LastAccess0x10 TEXT,
                        LastAccess0x30 TEXT,
                        UpdateSequenceNumber INTEGER,
                        LogfileSequenceNumber INTEGER,
                        ZoneIdContents TEXT,
                        SecurityId INTEGER,
                        HasNullDacl INTEGER,
                        IsDeleted INTEGER,
                        DriveLetter TEXT NOT NULL,
                        PRIMARY KEY (EntryNumber, DriveLetter)
                    )";
                // MFT is created in both modes. Its key (EntryNumber, DriveLetter) is what INSERT
                // OR REPLACE in InsertMFTEntries resolves on.
                ExecuteWithLog(q);

                // The other source tables exist only for a full parse. GenerateAllAnomalies and
                // the FTS rebuild check the same flag so that they stay away from them.
                if (!parseOnlyMFT)
                {
                    // PrimaryAction picks the first matching flag in this CASE order. A record
                    // that is both a create and a close reports 'FileCreate'.
                    string qUsn = @"
                    CREATE TABLE IF NOT EXISTS USN (
                        UpdateSequenceNumber INTEGER NOT NULL,
                        EntryNumber INTEGER,
                        SequenceNumber INTEGER,
                        ParentEntryNumber INTEGER,
                        ParentSequenceNumber INTEGER,
                        FullPath TEXT,
                        ParentPath TEXT,
                        Name TEXT,
                        Ext TEXT,
                        UpdateTimestamp TEXT,
                        UpdateTimestamp_Epoch INTEGER,
                        ReasonHex TEXT,
                        UpdateReasons TEXT,
                        FileReferenceNumber INTEGER,
                        ParentFileReferenceNumber INTEGER,
                        FileAttributes INTEGER,
                        IsDataOverwrite INTEGER,
                        IsDataExtend INTEGER,
                        IsDataTruncation INTEGER,
                        IsNamedDataOverwrite INTEGER,
                        IsNamedDataExtend INTEGER,
                        IsNamedDataTruncation INTEGER,
                        IsFileCreate INTEGER,
                        IsFileDelete INTEGER,
                        IsEAChange INTEGER,
                        IsSecurityChange INTEGER,
                        IsRenameOldName INTEGER,
                        IsRenameNewName INTEGER,
                        IsIndexableChange INTEGER,
                        IsBasicInfoChange INTEGER,
                        IsHardLinkChange INTEGER,
                        IsCompressionChange INTEGER,
                        IsEncryptionChange INTEGER,
                        IsObjectIdChange INTEGER,
                        IsReparsePointChange INTEGER,
                        IsStreamChange INTEGER,
                        IsClose INTEGER,
                        DriveLetter TEXT,
                        PrimaryAction TEXT GENERATED ALWAYS AS (
                            CASE
                                WHEN IsFileCreate = 1 THEN 'FileCreate'
                                WHEN IsFileDelete = 1 THEN 'FileDelete'
                                WHEN IsRenameNewName = 1 THEN 'RenameNewName'
                                WHEN IsRenameOldName = 1 THEN 'RenameOldName'
                                WHEN IsDataOverwrite = 1 THEN 'DataOverwrite'
                                WHEN IsDataExtend = 1 THEN 'DataExtend'
                                WHEN IsDataTruncation = 1 THEN 'DataTruncation'
                                WHEN IsSecurityChange = 1 THEN 'SecurityChange'
                                WHEN IsBasicInfoChange = 1 THEN 'BasicInfoChange'
                                WHEN IsCompressionChange = 1 THEN 'CompressionChange'
                                WHEN IsClose = 1 THEN 'Close'
                                ELSE 'Other'
                            END
                        ) VIRTUAL,
                        PRIMARY KEY (UpdateSequenceNumber, DriveLetter)
                    )";
                ExecuteWithLog(qUsn);

                string qLog = @"
                    CREATE TABLE IF NOT EXISTS Logfile (
                        LSN INTEGER,
                        ClientPreviousLSN INTEGER,
                        ClientUndoNextLSN INTEGER,
                        TransactionId INTEGER,
                        RedoOperation INTEGER,
                        RedoOperationName TEXT,
                        UndoOperation INTEGER,
                        UndoOperationName TEXT,
                        TargetFileReferenceNumber INTEGER,
                        TargetEntryNumber INTEGER,
                        TargetSequenceNumber INTEGER,
                        TargetVCN INTEGER,
                        TargetLCN INTEGER,
                        DriveLetter TEXT,
                        TargetPath TEXT,
                        FileName TEXT,
                        Extension TEXT,
                        ChildEntryNumber INTEGER,
                        MFTLastRecordChange TEXT,
                        PRIMARY KEY (LSN, DriveLetter)
                    )";
                ExecuteWithLog(qLog);

                string qI30 = @"
                    CREATE TABLE IF NOT EXISTS I30Index (
                        ParentEntryNumber INTEGER,
                        FileReferenceNumber INTEGER,
                        EntryNumber INTEGER,
                        SequenceNumber INTEGER,
                        FileName TEXT,
                        NamespaceType INTEGER,
                        FileAttributes INTEGER,
                        FileSize INTEGER,
                        AllocatedSize INTEGER,
                        CreationTime TEXT,
                        LastModifiedTime TEXT,
                        MFTRecordChangeTime TEXT,
                        LastAccessTime TEXT,
                        IsDirectory INTEGER,
                        DriveLetter TEXT,
                        ParentPath TEXT,
                        FullPath TEXT,
                        IsSlackEntry INTEGER,
                        PRIMARY KEY (FileReferenceNumber, ParentEntryNumber, DriveLetter)
                    )";
                ExecuteWithLog(qI30);

                string qSdh = @"
                    CREATE TABLE IF NOT EXISTS SDHIndex (
                        Hash INTEGER,
                        SecurityId INTEGER,
                        SdsOffset INTEGER,
                        SdsLength INTEGER,
                        DriveLetter TEXT,
                        TrustTier TEXT,
                        UsageCount INTEGER DEFAULT 0,
                        NullDaclFiles INTEGER DEFAULT 0,
                        PRIMARY KEY (SecurityId, DriveLetter)
                    )";
                // UsageCount and NullDaclFiles default to 0 and are recomputed after each SDH
                // load.
                ExecuteWithLog(qSdh);

                string qObjId = @"
                    CREATE TABLE IF NOT EXISTS ObjectIdIndex (
                        ObjectId TEXT PRIMARY KEY,
                        TargetFileReferenceNumber INTEGER,
                        TargetEntryNumber INTEGER,
                        TargetSequenceNumber INTEGER,
                        FullPath TEXT,
                        BirthVolumeId TEXT,
                        BirthObjectId TEXT,
                        DomainId TEXT,
                        IsV1Uuid INTEGER,
                        ExtractedMacAddress TEXT,
                        ExtractedTimestamp TEXT,
                        ExtractedTimestamp_Epoch INTEGER,
                        DriveLetter TEXT
                    )";
                ExecuteWithLog(qObjId);
            }

                // Anomalies table
                string qAnom = @"CREATE TABLE IF NOT EXISTS Anomalies (
                    SourceTable    TEXT,
                    EntryNumber    INTEGER,
                    DriveLetter    TEXT,
                    TimeStamp      TEXT,
                    TimeStampType  TEXT,
                    FileName       TEXT,
                    Ext            TEXT,
                    FullPath       TEXT,
                    AnomalyType    TEXT,
                    Description    TEXT,
                    Other          TEXT,
                    Severity       TEXT,
                    SeverityWeight INTEGER
                )";
                // Anomalies is created in every mode, since the MFT rules always write to it.
                ExecuteWithLog(qAnom);
                // This index matches the default anomaly order, SeverityWeight DESC and then
                // TimeStamp DESC.
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_anomalies_severity ON Anomalies(SeverityWeight DESC, TimeStamp DESC)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_anomalies_type ON Anomalies(AnomalyType)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_anomalies_source ON Anomalies(SourceTable)");
                
                // Each probe throws only when the column is missing. The catch then adds the
                // column, which upgrades older Anomalies tables in place.
                try { ExecuteScalarWithLog<int>("SELECT Description FROM Anomalies LIMIT 1"); } catch { ExecuteWithLog("ALTER TABLE Anomalies ADD COLUMN Description TEXT"); }
                try { ExecuteScalarWithLog<int>("SELECT Other FROM Anomalies LIMIT 1"); } catch { ExecuteWithLog("ALTER TABLE Anomalies ADD COLUMN Other TEXT"); }
                try { ExecuteScalarWithLog<int>("SELECT Severity FROM Anomalies LIMIT 1"); } catch { ExecuteWithLog("ALTER TABLE Anomalies ADD COLUMN Severity TEXT"); }
                try { ExecuteScalarWithLog<int>("SELECT SeverityWeight FROM Anomalies LIMIT 1"); } catch { ExecuteWithLog("ALTER TABLE Anomalies ADD COLUMN SeverityWeight INTEGER"); }

                // The plain MFT indexes back the equality and range filters on these columns and
                // the parent lookups.
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_parent ON MFT(ParentEntryNumber)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_filename ON MFT(FileName)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_extension ON MFT(Extension)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_fullpath ON MFT(FullPath)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_parentpath ON MFT(ParentPath)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_filesize ON MFT(FileSize)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_isdir ON MFT(IsDirectory)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_securityid ON MFT(SecurityId)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_isdeleted ON MFT(IsDeleted)");
                // Partial index backing the executable-files filter.
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_mft_active_execs ON MFT(Extension) WHERE IsDeleted = 0 AND Extension IN ('exe', 'dll', 'sys', 'bat', 'ps1', 'vbs', 'scr')");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_lastaccess ON MFT(LastAccess0x10)");
                // Indexes on the epoch columns that the timestomping rules compare.
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_mft_cr0x10 ON MFT(Created0x10_Epoch)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_mft_cr0x30 ON MFT(Created0x30_Epoch)");
                ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_mft_lm0x10 ON MFT(LastModified0x10_Epoch)");
                
                if (!parseOnlyMFT)
                {
                    // Indexes for the other tables exist only in a full parse, alongside the
                    // tables themselves.
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_usn_ext ON USN(Ext)");
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_usn_updatets ON USN(UpdateTimestamp_Epoch)");
                    // (FileReferenceNumber, UpdateSequenceNumber) serves the rules that join the
                    // full USN table as the later record, such as the close and basic-info
                    // lookups.
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_usn_frn_usn ON USN(FileReferenceNumber, UpdateSequenceNumber)");
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_usn_rowid ON USN(UpdateSequenceNumber)");
                    
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_logfile_frn ON Logfile(TargetFileReferenceNumber)");
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_logfile_tx ON Logfile(TransactionId)");
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_logfile_lastrecord ON Logfile(MFTLastRecordChange)");

                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_i30_parent ON I30Index(ParentEntryNumber)");
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_i30_frn ON I30Index(FileReferenceNumber)");
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_i30_filename ON I30Index(FileName)");

                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_sdh_securityid ON SDHIndex(SecurityId)");
                    
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_objid_target ON ObjectIdIndex(TargetEntryNumber)");
                    ExecuteWithLog("CREATE INDEX IF NOT EXISTS idx_objid_mac ON ObjectIdIndex(ExtractedMacAddress)");
                }

                // Migration: add new columns if they don't exist (for existing databases)
                try { ExecuteScalarWithLog<int>("SELECT FileSizeKB FROM MFT LIMIT 1"); } catch { ExecuteWithLog("ALTER TABLE MFT ADD COLUMN FileSizeKB REAL"); ExecuteWithLog("ALTER TABLE MFT ADD COLUMN FileSizeMB REAL"); ExecuteWithLog("UPDATE MFT SET FileSizeKB = CAST(FileSize AS REAL) / 1024.0, FileSizeMB = CAST(FileSize AS REAL) / 1048576.0"); }
                // The three epoch columns are added empty. Rows already stored keep NULL there, so
                // the timestomping rules skip them until those entries are inserted again.
                try { ExecuteScalarWithLog<int>("SELECT Created0x10_Epoch FROM MFT LIMIT 1"); } catch { ExecuteWithLog("ALTER TABLE MFT ADD COLUMN Created0x10_Epoch INTEGER"); ExecuteWithLog("ALTER TABLE MFT ADD COLUMN Created0x30_Epoch INTEGER"); ExecuteWithLog("ALTER TABLE MFT ADD COLUMN LastModified0x10_Epoch INTEGER"); }
                if (!parseOnlyMFT)
                {
                    // Older journal and object-ID tables gain their epoch columns the same way,
                    // also without filling existing rows.
                    try { ExecuteScalarWithLog<int>("SELECT UpdateTimestamp_Epoch FROM USN LIMIT 1"); } catch { ExecuteWithLog("ALTER TABLE USN ADD COLUMN UpdateTimestamp_Epoch INTEGER"); }
                    try { ExecuteScalarWithLog<int>("SELECT ExtractedTimestamp_Epoch FROM ObjectIdIndex LIMIT 1"); } catch { ExecuteWithLog("ALTER TABLE ObjectIdIndex ADD COLUMN ExtractedTimestamp_Epoch INTEGER"); }
                }
                
                // FTS5 sidecar for fast filtering
                // Safe migration for FTS5 schema evolution
                try
                {
                    // The probe fails when MftFts is missing or lacks FullPath or FileSizeKB. In
                    // that case the old FTS table and its triggers are dropped so the CREATE below
                    // makes them with the current columns.
                    ExecuteScalarWithLog<int>("SELECT rowid FROM MftFts WHERE FullPath MATCH 'x' OR FileSizeKB MATCH 'x' LIMIT 1");
                }
                catch
                {
                    ExecuteWithLog("DROP TABLE IF EXISTS MftFts");
                    ExecuteWithLog("DROP TRIGGER IF EXISTS MFT_ai");
                    ExecuteWithLog("DROP TRIGGER IF EXISTS MFT_ad");
                    ExecuteWithLog("DROP TRIGGER IF EXISTS MFT_au");
                }

                // MftFts holds only the index. content='MFT' makes it read column values from MFT
                // by rowid, so it has to be rebuilt, or kept in step by triggers, whenever MFT
                // changes.
                string qFts = @"CREATE VIRTUAL TABLE IF NOT EXISTS MftFts USING fts5(
                    FileName, Extension,
                    FileSize, FileSizeKB, FileSizeMB, IsDeleted,
                    Created0x10, Created0x30,
                    LastModified0x10, LastRecordChange0x10, LastAccess0x10,
                    SiFlagsText, ZoneIdContents, FullPath,
                    content='MFT', content_rowid='rowid'
                )";
                ExecuteWithLog(qFts);

                // The sync triggers are always dropped at start-up, so bulk inserts do not update
                // FTS row by row. RebuildFtsAndCreateTriggers must run after loading to fill the
                // index and restore the triggers.
                ExecuteWithLog("DROP TRIGGER IF EXISTS MFT_ai");
                ExecuteWithLog("DROP TRIGGER IF EXISTS MFT_ad");
                ExecuteWithLog("DROP TRIGGER IF EXISTS MFT_au");

                if (!parseOnlyMFT)
                {
                    try
                    {
                        // Unlike the MftFts probe, this one only checks that UsnFts can be read,
                        // so an existing table is kept whatever its columns.
                        ExecuteScalarWithLog<int>("SELECT rowid FROM UsnFts LIMIT 1");
                    }
                    catch
                    {
                        ExecuteWithLog("DROP TABLE IF EXISTS UsnFts");
                        ExecuteWithLog("DROP TRIGGER IF EXISTS USN_ai");
                        ExecuteWithLog("DROP TRIGGER IF EXISTS USN_ad");
                        ExecuteWithLog("DROP TRIGGER IF EXISTS USN_au");
                    }
                    // UsnFts indexes the five USN columns that BuildUsnSelectQuery treats as FTS
                    // columns, including the generated PrimaryAction.
                    string qUsnFts = @"CREATE VIRTUAL TABLE IF NOT EXISTS UsnFts USING fts5(
                        UpdateTimestamp, FullPath, Ext, UpdateReasons, PrimaryAction,
                        content='USN', content_rowid='rowid'
                    )";
                    ExecuteWithLog(qUsnFts);
                    // The USN triggers are dropped for the same reason as the MFT ones, so journal
                    // loads do not update UsnFts row by row.
                    ExecuteWithLog("DROP TRIGGER IF EXISTS USN_ai");
                    ExecuteWithLog("DROP TRIGGER IF EXISTS USN_ad");
                    ExecuteWithLog("DROP TRIGGER IF EXISTS USN_au");

                    try
                    {
                        ExecuteScalarWithLog<int>("SELECT rowid FROM LogfileFts LIMIT 1");
                    }
                    catch
                    {
                        ExecuteWithLog("DROP TABLE IF EXISTS LogfileFts");
                        ExecuteWithLog("DROP TRIGGER IF EXISTS Logfile_ai");
                        ExecuteWithLog("DROP TRIGGER IF EXISTS Logfile_ad");
                        ExecuteWithLog("DROP TRIGGER IF EXISTS Logfile_au");
                    }
                    string qLogFts = @"CREATE VIRTUAL TABLE IF NOT EXISTS LogfileFts USING fts5(
                        RedoOperationName, UndoOperationName, TargetPath, MFTLastRecordChange,
                        content='Logfile', content_rowid='rowid'
                    )";
                    ExecuteWithLog(qLogFts);
                    // The log file triggers likewise stay dropped until the rebuild.
                    ExecuteWithLog("DROP TRIGGER IF EXISTS Logfile_ai");
                    ExecuteWithLog("DROP TRIGGER IF EXISTS Logfile_ad");
                    ExecuteWithLog("DROP TRIGGER IF EXISTS Logfile_au");
                }

                // Empty timestamp strings become NULL, so the IS NOT NULL checks and the date
                // ordering treat them as missing values rather than as the smallest text.
                ExecuteWithLog(@"
                    UPDATE MFT SET
                        Created0x10           = NULLIF(Created0x10, ''),
                        Created0x30           = NULLIF(Created0x30, ''),
                        LastModified0x10      = NULLIF(LastModified0x10, ''),
                        LastModified0x30      = NULLIF(LastModified0x30, ''),
                        LastRecordChange0x10  = NULLIF(LastRecordChange0x10, ''),
                        LastRecordChange0x30  = NULLIF(LastRecordChange0x30, ''),
                        LastAccess0x10        = NULLIF(LastAccess0x10, ''),
                        LastAccess0x30        = NULLIF(LastAccess0x30, '')
                    WHERE Created0x10 = '' OR Created0x30 = ''
                       OR LastModified0x10 = '' OR LastModified0x30 = ''
                       OR LastRecordChange0x10 = '' OR LastRecordChange0x30 = ''
                       OR LastAccess0x10 = '' OR LastAccess0x30 = ''");
            }
            catch
            {
                // The bare rethrow passes any failure on unchanged. The message wrapped by
                // ExecuteWithLog names the failing statement.
                throw;
            }
        }

        /// <summary>
        /// Finishes a load. It optionally removes duplicate rows, rebuilds each FTS5 index from its
        /// source table, and recreates the sync triggers so that later inserts, deletes and updates
        /// keep the indexes current. The System32 rules and the MATCH-based filters depend on this
        /// having run after the last bulk insert.
        /// </summary>
        public void RebuildFtsAndCreateTriggers(bool parseOnlyMFT = false, bool reduceDuplicates = true)
        {
            try
            {
                if (reduceDuplicates)
                {
                    // Keeps the lowest rowid in each group of rows with the same path (ignoring
                    // case) and the same access time. This runs before the rebuild, so the FTS
                    // index never holds the deleted rows.
                    ExecuteWithLog(@"DELETE FROM MFT WHERE rowid NOT IN (
                                SELECT MIN(rowid)
                                FROM MFT
                                GROUP BY LOWER(FullPath), LastAccess0x10
                            )");
                }

                // The 'rebuild' command reindexes the whole external-content table from MFT. It
                // has to run before the triggers exist, and after any bulk load done while they
                // were dropped.
                ExecuteWithLog("INSERT INTO MftFts(MftFts) VALUES ('rebuild')");

                // IF NOT EXISTS means a second call keeps the existing trigger instead of failing.
                ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS MFT_ai AFTER INSERT ON MFT BEGIN
                            INSERT INTO MftFts(rowid, FileName, Extension, FileSize, FileSizeKB, FileSizeMB, IsDeleted, Created0x10, Created0x30, LastModified0x10, LastRecordChange0x10, LastAccess0x10, SiFlagsText, ZoneIdContents, FullPath)
                            VALUES (new.rowid, new.FileName, new.Extension, new.FileSize, new.FileSizeKB, new.FileSizeMB, new.IsDeleted, new.Created0x10, new.Created0x30, new.LastModified0x10, new.LastRecordChange0x10, new.LastAccess0x10, new.SiFlagsText, new.ZoneIdContents, new.FullPath);
                        END");

                // FTS5 external-content tables are kept in sync through the special 'delete'
                // insert, which needs the old column values. Without them, stale tokens would stay
                // in the index.
                ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS MFT_ad AFTER DELETE ON MFT BEGIN
                            INSERT INTO MftFts(MftFts, rowid, FileName, Extension, FileSize, FileSizeKB, FileSizeMB, IsDeleted, Created0x10, Created0x30, LastModified0x10, LastRecordChange0x10, LastAccess0x10, SiFlagsText, ZoneIdContents, FullPath)
                            VALUES ('delete', old.rowid, old.FileName, old.Extension, old.FileSize, old.FileSizeKB, old.FileSizeMB, old.IsDeleted, old.Created0x10, old.Created0x30, old.LastModified0x10, old.LastRecordChange0x10, old.LastAccess0x10, old.SiFlagsText, old.ZoneIdContents, old.FullPath);
                        END");

                // An update is done as a delete of the old values followed by an insert of the new
                // ones, both under the same rowid.
                ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS MFT_au AFTER UPDATE ON MFT BEGIN
                            INSERT INTO MftFts(MftFts, rowid, FileName, Extension, FileSize, FileSizeKB, FileSizeMB, IsDeleted, Created0x10, Created0x30, LastModified0x10, LastRecordChange0x10, LastAccess0x10, SiFlagsText, ZoneIdContents, FullPath)
                            VALUES ('delete', old.rowid, old.FileName, old.Extension, old.FileSize, old.FileSizeKB, old.FileSizeMB, old.IsDeleted, old.Created0x10, old.Created0x30, old.LastModified0x10, old.LastRecordChange0x10, old.LastAccess0x10, old.SiFlagsText, old.ZoneIdContents, old.FullPath);
                            INSERT INTO MftFts(rowid, FileName, Extension, FileSize, FileSizeKB, FileSizeMB, IsDeleted, Created0x10, Created0x30, LastModified0x10, LastRecordChange0x10, LastAccess0x10, SiFlagsText, ZoneIdContents, FullPath)
                            VALUES (new.rowid, new.FileName, new.Extension, new.FileSize, new.FileSizeKB, new.FileSizeMB, new.IsDeleted, new.Created0x10, new.Created0x30, new.LastModified0x10, new.LastRecordChange0x10, new.LastAccess0x10, new.SiFlagsText, new.ZoneIdContents, new.FullPath);
                        END");
                // The journal and log file steps follow the same order as for MFT: remove
                // duplicates, rebuild, then create the triggers.
                if (!parseOnlyMFT)
                {
                    if (reduceDuplicates)
                    {
                        // Duplicates here are rows with the same path (ignoring case), the same
                        // timestamp and the same primary action; the lowest rowid survives.
                        ExecuteWithLog(@"DELETE FROM USN WHERE rowid NOT IN (
                                    SELECT MIN(rowid)
                                    FROM USN
                                    GROUP BY LOWER(FullPath), UpdateTimestamp, PrimaryAction
                                )");
                    }

                    // The USN duplicate removal runs before the USN triggers exist, so this
                    // rebuild is the step that indexes the remaining rows.
                    ExecuteWithLog("INSERT INTO UsnFts(UsnFts) VALUES ('rebuild')");

                    ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS USN_ai AFTER INSERT ON USN BEGIN
                                INSERT INTO UsnFts(rowid, UpdateTimestamp, FullPath, Ext, UpdateReasons, PrimaryAction)
                                VALUES (new.rowid, new.UpdateTimestamp, new.FullPath, new.Ext, new.UpdateReasons, new.PrimaryAction);
                            END");

                    ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS USN_ad AFTER DELETE ON USN BEGIN
                                INSERT INTO UsnFts(UsnFts, rowid, UpdateTimestamp, FullPath, Ext, UpdateReasons, PrimaryAction)
                                VALUES ('delete', old.rowid, old.UpdateTimestamp, old.FullPath, old.Ext, old.UpdateReasons, old.PrimaryAction);
                            END");

                    ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS USN_au AFTER UPDATE ON USN BEGIN
                                INSERT INTO UsnFts(UsnFts, rowid, UpdateTimestamp, FullPath, Ext, UpdateReasons, PrimaryAction)
                                VALUES ('delete', old.rowid, old.UpdateTimestamp, old.FullPath, old.Ext, old.UpdateReasons, old.PrimaryAction);
                                INSERT INTO UsnFts(rowid, UpdateTimestamp, FullPath, Ext, UpdateReasons, PrimaryAction)
                                VALUES (new.rowid, new.UpdateTimestamp, new.FullPath, new.Ext, new.UpdateReasons, new.PrimaryAction);
                            END");

                    if (reduceDuplicates)
                    {
                        // Log file duplicates share a path (ignoring case), a record change time
                        // and a redo operation; the lowest rowid in each group is kept.
                        ExecuteWithLog(@"DELETE FROM Logfile WHERE rowid NOT IN (
                                    SELECT MIN(rowid)
                                    FROM Logfile
                                    GROUP BY LOWER(TargetPath), MFTLastRecordChange, RedoOperationName
                                )");
                    }

                    ExecuteWithLog("INSERT INTO LogfileFts(LogfileFts) VALUES ('rebuild')");

                    ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS Logfile_ai AFTER INSERT ON Logfile BEGIN
                                INSERT INTO LogfileFts(rowid, RedoOperationName, UndoOperationName, TargetPath, MFTLastRecordChange)
                                VALUES (new.rowid, new.RedoOperationName, new.UndoOperationName, new.TargetPath, new.MFTLastRecordChange);
                            END");

                    ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS Logfile_ad AFTER DELETE ON Logfile BEGIN
                                INSERT INTO LogfileFts(LogfileFts, rowid, RedoOperationName, UndoOperationName, TargetPath, MFTLastRecordChange)
                                VALUES ('delete', old.rowid, old.RedoOperationName, old.UndoOperationName, old.TargetPath, old.MFTLastRecordChange);
                            END");

                    ExecuteWithLog(@"CREATE TRIGGER IF NOT EXISTS Logfile_au AFTER UPDATE ON Logfile BEGIN
                                INSERT INTO LogfileFts(LogfileFts, rowid, RedoOperationName, UndoOperationName, TargetPath, MFTLastRecordChange)
                                VALUES ('delete', old.rowid, old.RedoOperationName, old.UndoOperationName, old.TargetPath, old.MFTLastRecordChange);
                                INSERT INTO LogfileFts(rowid, RedoOperationName, UndoOperationName, TargetPath, MFTLastRecordChange)
                                VALUES (new.rowid, new.RedoOperationName, new.UndoOperationName, new.TargetPath, new.MFTLastRecordChange);
                            END");
                }
            }
            catch
            {
                // Rethrows unchanged. No transaction wraps these steps, so anything completed
                // before a failure, such as deletions or triggers already created, stays in place.
                throw;
            }
        }
    }
}
