/*
 * Turns a drive's raw MFT bytes into the lists held by ExtractedDriveData by running one parser
 * per artifact. The MFT is parsed first on the calling thread, since the USN, LogFile and I30
 * parsers take its entries. The SDH and ObjId parsers do not, so in multi-threaded mode they start
 * before it, each on its own RawDiskReader. The rest then run in parallel tasks or one after
 * another, and a final pass resolves SDS profiles onto SDH entries and null-DACL flags onto MFT
 * entries. Parser failures are swallowed, leaving the affected list at its empty default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VortexMFT.Models;
using VortexMFT.Parsers;
using VortexMFT.RawIO;

namespace VortexMFT.Core
{
    /// <summary>
    /// Lists start empty, so a skipped or failed parser leaves an empty list rather than null
    /// unless a parser itself returns null; SdsData stays null unless security enrichment reads it.
    /// </summary>
    public class ExtractedDriveData
    {
        public List<MFTEntry> MftEntries { get; set; } = new List<MFTEntry>();
        public List<USNEntry> UsnEntries { get; set; } = new List<USNEntry>();
        public List<LogfileEntry> LogEntries { get; set; } = new List<LogfileEntry>();
        public List<I30Entry> I30Entries { get; set; } = new List<I30Entry>();
        public List<SDHEntry> SdhEntries { get; set; } = new List<SDHEntry>();
        public List<ObjectIdEntry> ObjIdEntries { get; set; } = new List<ObjectIdEntry>();
        public byte[] SdsData { get; set; }
    }

    public class ExtractionManager
    {
        private readonly MFTParser _mftParser = new MFTParser();
        private readonly USNParser _usnParser = new USNParser();
        private readonly LogfileParser _logfileParser = new LogfileParser();
        private readonly I30Parser _i30Parser = new I30Parser();
        private readonly SDHParser _sdhParser = new SDHParser();
        private readonly ObjIdParser _objIdParser = new ObjIdParser();

        public ExtractedDriveData ParseDriveData(VortexMFT.Models.DriveInfo drive, bool useMultiThreading, bool parseOnlyMFT = false)
        {
            var data = new ExtractedDriveData();
            // Without raw MFT bytes nothing is parsed and every list stays empty.
            if (drive.RawMFTData == null) return data;

            Task<List<SDHEntry>> preRanSdhTask = null;
            Task<List<ObjectIdEntry>> preRanObjIdTask = null;

            // Once parseOnlyMFT has returned early, these conditions match the parallel branch
            // below, so both pre-run tasks are non-null whenever ExecuteParallelParsing receives
            // them.
            if (useMultiThreading && !parseOnlyMFT && drive.BootSector != null)
            {
                preRanSdhTask = Task.Run(() => {
                    RawDiskReader r = null;
                    // Each task opens and disposes its own reader; a reader that fails to open or
                    // a thrown exception yields an empty list.
                    try { r = new RawDiskReader(drive.DriveLetter); return r.Open() ? _sdhParser.ParseSDH(drive.RawMFTData, drive.DriveLetter, r, drive.BootSector) : new List<SDHEntry>(); }
                    catch { return new List<SDHEntry>(); } finally { r?.Dispose(); }
                });
                preRanObjIdTask = Task.Run(() => {
                    RawDiskReader r = null;
                    try { r = new RawDiskReader(drive.DriveLetter); return r.Open() ? _objIdParser.ParseObjIdFile(drive.RawMFTData, drive.DriveLetter, r, drive.BootSector) : new List<ObjectIdEntry>(); }
                    catch { return new List<ObjectIdEntry>(); } finally { r?.Dispose(); }
                });
            }

            data.MftEntries = _mftParser.ParseMFTData(drive.RawMFTData, drive.DriveLetter);

            if (parseOnlyMFT)
            {
                return data;
            }

            // With multi-threading on but no boot sector, the sequential path is taken, and it
            // returns at once, so only MFT entries are kept.
            if (useMultiThreading && drive.BootSector != null)
            {
                ExecuteParallelParsing(drive, data, preRanSdhTask, preRanObjIdTask);
            }
            else
            {
                ExecuteSequentialParsing(drive, data);
            }

            EnrichSecurityDescriptors(drive, data);

            return data;
        }

        /// <summary>
        /// All three new tasks read data.MftEntries, which the caller has already filled. The
        /// LogFile parser gets null for USN entries here because the USN task runs alongside it.
        /// Results are copied only after all five tasks finish; each lambda catches its own errors,
        /// and if WaitAll still throws, no list is assigned and all keep their defaults.
        /// </summary>
        private void ExecuteParallelParsing(VortexMFT.Models.DriveInfo drive,
            ExtractedDriveData data,
            Task<List<SDHEntry>> preRanSdhTask,
            Task<List<ObjectIdEntry>> preRanObjIdTask)
        {
            var usnTask = Task.Run(() => {
                try { return _usnParser.ParseUSNJournal(drive.DriveLetter, drive.BootSector, drive.RawMFTData, data.MftEntries); }
                catch { return new List<USNEntry>(); }
            });

            var logTask = Task.Run(() => {
                try { return _logfileParser.ParseLogfile(drive.DriveLetter, drive.BootSector, drive.RawMFTData, data.MftEntries, null); }
                catch { return new List<LogfileEntry>(); }
            });

            var i30Task = Task.Run(() => {
                try { return _i30Parser.ParseI30Indexes(drive.RawMFTData, drive.DriveLetter, data.MftEntries); }
                catch { return new List<I30Entry>(); }
            });

            try
            {
                Task.WaitAll(usnTask, logTask, i30Task, preRanSdhTask, preRanObjIdTask);
                data.UsnEntries = usnTask.Result;
                data.LogEntries = logTask.Result;
                data.I30Entries = i30Task.Result;
                data.SdhEntries = preRanSdhTask.Result;
                data.ObjIdEntries = preRanObjIdTask.Result;
            }
            catch (AggregateException) { }
        }

        /// <summary>
        /// Steps run in this order because the LogFile parser takes data.UsnEntries from the step
        /// before. Each step is isolated, so a failure leaves that list at its previous value and
        /// the next step still runs.
        /// </summary>
        private void ExecuteSequentialParsing(VortexMFT.Models.DriveInfo drive, ExtractedDriveData data)
        {
            if (drive.BootSector == null) return;

            ParseArtifact("USN Journal", () => {
                data.UsnEntries = _usnParser.ParseUSNJournal(drive.DriveLetter, drive.BootSector, drive.RawMFTData, data.MftEntries);
            });

            ParseArtifact("$LogFile", () => {
                data.LogEntries = _logfileParser.ParseLogfile(drive.DriveLetter, drive.BootSector, drive.RawMFTData, data.MftEntries, data.UsnEntries);
            });

            ParseArtifact("$I30 Index Allocation", () => {
                data.I30Entries = _i30Parser.ParseI30Indexes(drive.RawMFTData, drive.DriveLetter, data.MftEntries);
            });

            ParseArtifactWithDiskReader("$SDH", drive.DriveLetter, (reader) => {
                data.SdhEntries = _sdhParser.ParseSDH(drive.RawMFTData, drive.DriveLetter, reader, drive.BootSector);
                return data.SdhEntries?.Count ?? 0;
            });

            ParseArtifactWithDiskReader("$ObjId", drive.DriveLetter, (reader) => {
                data.ObjIdEntries = _objIdParser.ParseObjIdFile(drive.RawMFTData, drive.DriveLetter, reader, drive.BootSector);
                return data.ObjIdEntries?.Count ?? 0;
            });
        }

        private void ParseArtifact(string artifactName, Action parseAction)
        {
            try { parseAction(); } catch { }
        }

        /// <summary>
        /// The using block disposes the reader even when the parse throws; when Open fails the
        /// parse is skipped, and the returned count is discarded either way.
        /// </summary>
        private void ParseArtifactWithDiskReader(string artifactName, string driveLetter, Func<RawDiskReader, int> parseAction)
        {
            using (var reader = new RawDiskReader(driveLetter))
            {
                try
                {
                    if (reader.Open()) parseAction(reader);
                }
                catch { }
            }
        }

        /// <summary>
        /// Needs SDH entries and a boot sector. It reads the SDS bytes through a fresh reader and
        /// resolves each in-range SDH entry to a profile name and a null-DACL flag keyed by
        /// SecurityId. When two SDH entries share a SecurityId, the later one's flag wins. Any
        /// exception stops the pass silently, keeping TrustTier values already set.
        /// </summary>
        private void EnrichSecurityDescriptors(VortexMFT.Models.DriveInfo drive, ExtractedDriveData data)
        {
            if (drive.BootSector == null || data.SdhEntries.Count == 0) return;
            
            RawDiskReader reader = null;
            try
            {
                reader = new RawDiskReader(drive.DriveLetter);
                if (!reader.Open()) return;

                data.SdsData = _sdhParser.ExtractSdsData(drive.RawMFTData, reader, drive.BootSector);
                if (data.SdsData == null) return;

                var nullDaclBySecurityId = new System.Collections.Generic.Dictionary<uint, bool>();

                int resolvedCount = 0;
                foreach (var entry in data.SdhEntries)
                {
                    // Offsets past the end of the SDS data are skipped, and their entries get no
                    // TrustTier.
                    if (entry.SdsOffset < (ulong)data.SdsData.Length)
                    {
                        var (hasNullDacl, profileName) = _sdhParser.ResolveSdsProfile(data.SdsData, entry.SdsOffset);
                        entry.TrustTier = profileName;
                        resolvedCount++;
                        
                        nullDaclBySecurityId[entry.SecurityId] = hasNullDacl;
                    }
                }
                
                // MFT entries whose SecurityId has no resolved SDH entry keep their current
                // HasNullDacl value.
                foreach (var e in data.MftEntries)
                {
                    if (nullDaclBySecurityId.TryGetValue(e.SecurityId, out bool dacl))
                    {
                        e.HasNullDacl = dacl;
                    }
                }
            }
            catch { }
            finally { reader?.Dispose(); }
        }
    }
}
