using System;
using System.Collections.Generic;
using VortexMFT.Core;
using VortexMFT.Data;
using VortexMFT.Models;
using VortexMFT.RawIO;
using VortexMFT.Services;
using VortexMFT.Util;

namespace VortexMFT
{
    /// <summary>
    /// The pure Business Logic Orchestrator. Acts as a headless facade for the GUI,
    /// strictly managing the flow: Access -> Detect -> Extract -> Index -> Analyze.
    /// </summary>
    public class MFTPlusOrchestrator
    {
        private readonly SystemRequirementChecker _requirementChecker;
        private readonly DriveDetector _driveDetector;
        private readonly ExtractionManager _extractionManager;
        private readonly EnrichmentService _enrichmentService;
        private readonly DatabaseManager _databaseManager;

        private MFTRawReader _mftRawReader;
        private List<DriveInfo> _detectedDrives;

        /// <summary>
        /// These options are read only inside Start, so changes made during a run take effect at
        /// the next call.
        /// </summary>
        public bool UseMultiThreading { get; set; } = true;
        public bool ReduceDuplicates { get; set; } = true;
        public bool ParseOnlyMFT { get; set; } = false;
        /// <summary>
        /// Stays at its previous value if Start throws before the processing loop completes.
        /// </summary>
        public int TotalAnomalies { get; private set; }

        public event EventHandler<string> ProgressChanged;

        public MFTPlusOrchestrator()
        {
            _requirementChecker = new SystemRequirementChecker();
            _driveDetector = new DriveDetector();
            _extractionManager = new ExtractionManager();
            _enrichmentService = new EnrichmentService();
            _databaseManager = new DatabaseManager();

            // The database manager's steps are relayed through this object's own ProgressChanged
            // event, so a GUI subscribes in one place only.
            _databaseManager.OnProgress = step => ProgressChanged?.Invoke(this, step);
        }

        public void Start()
        {
            try
            {
                ProgressChanged?.Invoke(this, "StartingAnalysis");

                // 1. Verify Architecture & Privileges
                _requirementChecker.ValidateRequirements();

                // 2. Prepare Local Environment Storage
                _databaseManager.PrepareEnvironment();

                // 3. Detect Target Drives
                _detectedDrives = _driveDetector.DetectNtfsDrives();
                // Flags must be set before ValidateStorageRequirements, which runs on the same
                // drive models and may change IsReqStorageSpace.
                EnrichDriveModelsWithOSData(_detectedDrives);
                _driveDetector.ValidateStorageRequirements(_detectedDrives);

                // 4. Pipeline: Raw Binary Carving ($MFT Buffers)
                _mftRawReader = new MFTRawReader(_detectedDrives);
                // All drives are read up front, so every drive's raw MFT data is in memory at once
                // until each is flushed in turn.
                _mftRawReader.ReadMFTFromDrives(_detectedDrives);

                // 4. Housekeeping: Open the database
                _databaseManager.Initialize(ParseOnlyMFT);

                // 5. Extraction and Database Indexing loop
                ProcessAllDrives();
            }
            finally
            {
                // Runs on success and on any exception from the earlier steps, so the database is
                // released even when validation or reading fails.
                _databaseManager?.Dispose();
            }
        }

        /// <summary>
        /// Returns null before Start has reached drive detection.
        /// </summary>
        public List<DriveInfo> GetDetectedDrives() => _detectedDrives;

        private void ProcessAllDrives()
        {
            foreach (var drive in _detectedDrives)
            {
                // Drives without raw MFT data are skipped and never parsed or stored, but
                // FinalizeDatabaseProcessing still runs after the loop.
                if (drive.IsNtfs && drive.RawMFTData != null)
                {
                    ProgressChanged?.Invoke(this, "ParsingDrive|" + drive.DriveLetter);

                    // 5a. Core parsing
                    var parsedData = _extractionManager.ParseDriveData(drive, UseMultiThreading, ParseOnlyMFT);

                    // 5b. Enrichment & Metadata Resolution
                    _enrichmentService.ApplyPathMappings(parsedData);

                    // 5c. Database storage
                    _databaseManager.StoreData(drive.DriveLetter, parsedData);

                    // --- HARDCORE MEMORY FLUSH ---
                    // Immediately sever all references and force garbage collection
                    // to prevent RAM accumulation over multi-drive sequences.
                    FlushMemory(drive, parsedData);
                }
            }

            // 6. Complete analysis and ensure indices are built
            _databaseManager.FinalizeDatabaseProcessing(ReduceDuplicates);

            // 7. Aggregate simple metrics independently
            TotalAnomalies = _databaseManager.GetTotalAnomalies();
        }

        /// <summary>
        /// Performs a strict memory wipe of raw and extracted objects to prevent
        /// the "death of memory" issue during multi-drive operations.
        /// </summary>
        private void FlushMemory(DriveInfo drive, ExtractedDriveData data)
        {
            // Sever references to large heap structures
            drive.RawMFTData = null;
            
            // Only the collections are cleared; the ExtractedDriveData object and the drive entry
            // stay alive until the loop moves on.
            data.MftEntries = null;
            data.UsnEntries = null;
            data.LogEntries = null;
            data.I30Entries = null;
            data.SdhEntries = null;
            data.ObjIdEntries = null;

            // Forcefully trigger Garbage Collection for blocking LOH cleanup
            System.GC.Collect(2, System.GCCollectionMode.Forced, blocking: true, compacting: true);
            // Finalizers queued by the forced collection finish here, so the next drive starts
            // after the previous drive's memory has been reclaimed.
            System.GC.WaitForPendingFinalizers();
        }

        private void EnrichDriveModelsWithOSData(List<DriveInfo> drives)
        {
            foreach (var drive in drives)
            {
                // Administrator rights are now assumed as the tool must be launched with elevated privileges
                drive.IsAdmin = true;
                
                // Copy global OS version flags for later reference
                drive.IsRecommendedOS = WindowsVersionChecker.IsRecommendedOS;
                // These values come from static state, so every drive gets the same OS flags.
                drive.IsWin10 = WindowsVersionChecker.IsWin10;
                drive.IsWin11 = WindowsVersionChecker.IsWin11;

                // Assume adequate disk space until assessed
                drive.IsReqStorageSpace = true;
            }
        }
    }
}
