/*
 * A command-line driver that runs the VortexMFT pipeline on one drive and reads the result back.
 * It marks the given letter as an NTFS drive and reads its raw $MFT. It then initializes the
 * database, parses the drive, maps paths, stores the data, and finalizes with optional duplicate
 * reduction, printing the counts. A separate SQLiteHandler then opens MFTPlusDB.db beside the
 * executable and lists every stored anomaly. The exit code is 2 when no drive argument is given, 1
 * when no $MFT could be read, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VortexMFT.Core;
using VortexMFT.Data;
using VortexMFT.RawIO;
using VortexMFT.Services;
using VortexMFT.SQLite;

namespace VortexMFT.Example
{
    /// <summary>
    /// Runs what MFTPlusOrchestrator.Start() runs after drive detection, on one drive letter.
    /// Usage: VortexMFT.Example X: [--single-thread] [--keep-duplicates] [--only-mft]
    /// Off Windows the volume \\.\X: is the image file named by VORTEX_VOLUME_X.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: VortexMFT.Example X: [--single-thread] [--keep-duplicates] [--only-mft]");
                return 2;
            }
            // Flags are matched exactly, anywhere in the arguments. The first two are opt-outs, so
            // threading and duplicate reduction are on by default.
            bool useMultiThreading = Array.IndexOf(args, "--single-thread") < 0;
            bool reduceDuplicates = Array.IndexOf(args, "--keep-duplicates") < 0;
            bool parseOnlyMFT = Array.IndexOf(args, "--only-mft") >= 0;

            // The host's part: Windows reports a fixed NTFS drive with this letter.
            var drive = new Models.DriveInfo(args[0].Substring(0, 1).ToUpperInvariant() + ":") { IsNtfs = true };
            var drives = new List<Models.DriveInfo> { drive };

            Console.WriteLine("StartingAnalysis");
            using var databaseManager = new DatabaseManager();
            databaseManager.OnProgress = Console.WriteLine;
            // The environment is prepared before reading, but Initialize waits until an $MFT was
            // read, so a failed read returns first.
            databaseManager.PrepareEnvironment();

            var reader = new MFTRawReader(drives);
            // The reader fills RawMFTData on the drive object itself; a null value afterwards
            // means nothing was read.
            reader.ReadMFTFromDrives(drives);
            if (drive.RawMFTData == null)
            {
                Console.Error.WriteLine("No $MFT could be read from " + drive.DriveLetter);
                return 1;
            }

            databaseManager.Initialize(parseOnlyMFT);
            Console.WriteLine("ParsingDrive|" + drive.DriveLetter);
            var data = new ExtractionManager().ParseDriveData(drive, useMultiThreading, parseOnlyMFT);
            new EnrichmentService().ApplyPathMappings(data);
            Console.WriteLine($"Parsed: MFT {data.MftEntries.Count}, USN {data.UsnEntries.Count}, Logfile {data.LogEntries.Count}, " +
                $"I30 {data.I30Entries.Count}, SDH {data.SdhEntries.Count}, ObjId {data.ObjIdEntries.Count}");
            // Data is stored under the drive letter. Finalization then applies the
            // duplicate-reduction choice, which --keep-duplicates turns off.
            databaseManager.StoreData(drive.DriveLetter, data);
            databaseManager.FinalizeDatabaseProcessing(reduceDuplicates);
            Console.WriteLine("TotalAnomalies " + databaseManager.GetTotalAnomalies());

            // Read back as the GUI does, through a handler of its own on the same file.
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFTPlusDB.db");
            // Both using declarations last until the end of Main, so the manager is still
            // undisposed while this second handler reads the same file.
            using var handler = new SQLiteHandler(dbPath);
            handler.Initialize(false);
            Console.WriteLine($"Database {dbPath}: MFT {handler.GetMftCount()}, USN {handler.GetUsnCount()}, " +
                $"Logfile {handler.GetLogfileCount()}, I30 {handler.GetI30Count()}, ObjectId {handler.GetObjectIdCount()}, " +
                $"Anomalies {handler.GetAnomalyCount()}");
            // Passing 0 and int.MaxValue lists the whole anomaly table rather than one grid page.
            foreach (var a in handler.GetAnomalyEntries(0, int.MaxValue))
            {
                Console.WriteLine($"  {a.AnomalyType} [{a.Severity}] {a.FullPath}");
            }
            return 0;
        }
    }
}
