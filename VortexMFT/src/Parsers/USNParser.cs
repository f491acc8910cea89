/*
 * Reads a volume's change journal straight from disk and turns it into USNEntry rows with resolved
 * paths. ParseUSNJournal finds the $UsnJrnl record under $Extend among the supplied MFT entries,
 * takes that record from the raw MFT bytes, gathers the runs of its $J stream (following the
 * attribute list into extension records), and reads at most the last 30 MiB of the stream through
 * RawDiskReader. ParseUSNRecords decodes version 2 and 3 records from that buffer, and
 * BuildUSNParentPaths then rewinds MFT state from the last parsed record back to the first so each
 * path shows the names as they stood at that record. Each stage catches its own exceptions and
 * gives null or an empty result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VortexMFT.Models;
using VortexMFT.RawIO;

namespace VortexMFT.Parsers
{
    public class USNParser
    {
        /// <summary>
        /// Reason bit masks; one record's reason field can combine several, and ParseReasonFlags
        /// tests each one on its own.
        /// </summary>
        private const uint USN_REASON_DATA_OVERWRITE = 0x00000001;
        private const uint USN_REASON_DATA_EXTEND = 0x00000002;
        private const uint USN_REASON_DATA_TRUNCATION = 0x00000004;
        private const uint USN_REASON_NAMED_DATA_OVERWRITE = 0x00000010;
        private const uint USN_REASON_NAMED_DATA_EXTEND = 0x00000020;
        private const uint USN_REASON_NAMED_DATA_TRUNCATION = 0x00000040;
        private const uint USN_REASON_FILE_CREATE = 0x00000100;
        private const uint USN_REASON_FILE_DELETE = 0x00000200;
        private const uint USN_REASON_EA_CHANGE = 0x00000400;
        private const uint USN_REASON_SECURITY_CHANGE = 0x00000800;
        private const uint USN_REASON_RENAME_OLD_NAME = 0x00001000;
        private const uint USN_REASON_RENAME_NEW_NAME = 0x00002000;
        private const uint USN_REASON_INDEXABLE_CHANGE = 0x00004000;
        private const uint USN_REASON_BASIC_INFO_CHANGE = 0x00008000;
        private const uint USN_REASON_HARD_LINK_CHANGE = 0x00010000;
        private const uint USN_REASON_COMPRESSION_CHANGE = 0x00020000;
        private const uint USN_REASON_ENCRYPTION_CHANGE = 0x00040000;
        private const uint USN_REASON_OBJECT_ID_CHANGE = 0x00080000;
        private const uint USN_REASON_REPARSE_POINT_CHANGE = 0x00100000;
        private const uint USN_REASON_STREAM_CHANGE = 0x00200000;
        private const uint USN_REASON_CLOSE = 0x80000000;

        /// <summary>
        /// A run of clusters; StartCluster -1 marks a run with no clusters on disk, which
        /// ReadDataFromRuns leaves as zero bytes.
        /// </summary>
        private class DataRun { public long StartCluster { get; set; } public long ClusterCount { get; set; } }
        /// <summary>
        /// A file's parent reference, name and directory flag as they stood at one point in the
        /// journal, keyed by full file reference in BuildUSNParentPaths.
        /// </summary>
        private struct HistoricalState { public long ParentFRN { get; set; } public string Name { get; set; } public bool IsDirectory { get; set; } }

        /// <summary>
        /// Needs the raw MFT bytes laid out as consecutive records indexed by record number, plus
        /// the parsed MFT entries; returns an empty list when either is missing, the disk can't be
        /// opened or the journal isn't found. An exception thrown later returns whatever list
        /// entries holds at that point, and the disk reader is disposed in every case.
        /// </summary>
        public List<USNEntry> ParseUSNJournal(string driveLetter, NTFSBootSector bootSector, byte[] rawMftData, List<MFTEntry> mftEntries)
        {
            var entries = new List<USNEntry>();
            RawDiskReader diskReader = null;

            try
            {
                if (rawMftData == null || rawMftData.Length == 0 || mftEntries == null || mftEntries.Count == 0) return entries;

                diskReader = new RawDiskReader(driveLetter);
                if (!diskReader.Open()) return entries;

                // The journal is found by name: the first $Extend (case-insensitive), then a
                // $UsnJrnl whose parent record is that $Extend, so a same-named file in another
                // folder is not picked.
                var extendEntry = mftEntries.FirstOrDefault(e => e.FileName != null && e.FileName.Equals("$Extend", StringComparison.OrdinalIgnoreCase));
                if (extendEntry == null) return entries;

                var usnJrnlEntry = mftEntries.FirstOrDefault(e => e.FileName != null && e.FileName.Equals("$UsnJrnl", StringComparison.OrdinalIgnoreCase) && e.ParentEntryNumber == extendEntry.EntryNumber);
                if (usnJrnlEntry == null) return entries;

                byte[] usnData = ReadUSNJournalData(diskReader, bootSector, usnJrnlEntry.EntryNumber, rawMftData);
                if (usnData == null || usnData.Length == 0) return entries;

                // Paths are filled in only after every record is parsed, because
                // BuildUSNParentPaths walks the whole list backwards.
                entries = ParseUSNRecords(usnData, driveLetter);

                BuildUSNParentPaths(entries, mftEntries, driveLetter);
            }
            catch (Exception) { }
            finally { diskReader?.Dispose(); }

            return entries;
        }

        /// <summary>
        /// Collects the $J runs from the base record and from any extension records named in its
        /// attribute list, then reads the tail of the stream; returns null if the record lies
        /// outside rawMftData, no runs or size are found, or any step throws.
        /// </summary>
        private byte[] ReadUSNJournalData(RawDiskReader diskReader, NTFSBootSector bootSector, long usnJrnlEntryNumber, byte[] rawMftData)
        {
            try
            {
                // The record is found by plain arithmetic: entry 40 with 1024-byte records starts
                // at byte 40960 of rawMftData.
                int recordSize = (int)bootSector.MftRecordSize;
                long recordOffset = usnJrnlEntryNumber * recordSize;
                if (recordOffset + recordSize > rawMftData.Length) return null;

                byte[] record = new byte[recordSize];
                Array.Copy(rawMftData, recordOffset, record, 0, recordSize);
                // Fixups must be undone before any attribute is read, since the last two bytes of
                // each sector hold the check value instead of record data.
                record = ApplyFixupDirect(record, recordSize);
                if (record == null) return null;

                var allRuns = new List<DataRun>();
                long totalSize = 0;
                long currentCluster = 0;

                // Each extent's run list starts again from cluster 0, so currentCluster is reset
                // before each extension record below is parsed.
                var baseDataRuns = FindJStreamDataRuns(record, ref currentCluster, out totalSize);
                allRuns.AddRange(baseDataRuns);

                // Type 0x20 is fetched with no name filter, and its content is walked below as a
                // list of entries, each carrying a type, length, name and record reference.
                var attrListData = GetAttributeData(record, 0x20, null, rawMftData, recordSize, diskReader, bootSector);
                if (attrListData != null && attrListData.Length > 0)
                {
                    int offset = 0;
                    // Each list entry needs at least 26 bytes for the fields read here; a zero or
                    // overrunning length ends the walk so a damaged list cannot loop or read past
                    // the buffer.
                    while (offset + 26 <= attrListData.Length)
                    {
                        uint attrType = BitConverter.ToUInt32(attrListData, offset);
                        ushort recordLength = BitConverter.ToUInt16(attrListData, offset + 4);
                        if (recordLength == 0 || offset + recordLength > attrListData.Length) break;

                        if (attrType == 0x80)
                        {
                            byte nameLength = attrListData[offset + 6];
                            byte nameOffset = attrListData[offset + 7];
                            if (nameLength > 0 && (offset + nameOffset + (nameLength * 2) <= attrListData.Length))
                            {
                                string attrName = Encoding.Unicode.GetString(attrListData, offset + nameOffset, nameLength * 2);
                                if (attrName.Equals("$J", StringComparison.OrdinalIgnoreCase))
                                {
                                    long mftRefNum = BitConverter.ToInt64(attrListData, offset + 16);
                                    // The low 48 bits of the reference are the record number; the
                                    // top 16 bits hold the sequence and are dropped.
                                    long mftRecordNum = mftRefNum & 0x0000FFFFFFFFFFFF;
                                    // An entry that points back to the base record is skipped,
                                    // since its runs were already taken above and would otherwise
                                    // be read twice.
                                    if (mftRecordNum != usnJrnlEntryNumber)
                                    {
                                        long recOffset = mftRecordNum * recordSize;
                                        if (recOffset + recordSize <= rawMftData.Length)
                                        {
                                            byte[] extRec = new byte[recordSize];
                                            Array.Copy(rawMftData, recOffset, extRec, 0, recordSize);
                                            extRec = ApplyFixupDirect(extRec, recordSize);
                                            if (extRec != null)
                                            {
                                                currentCluster = 0;
                                                var extRuns = FindJStreamDataRuns(extRec, ref currentCluster, out long extentSize);
                                                // Extension runs are appended in attribute-list
                                                // order, so their bytes follow the base record's
                                                // runs in the stream offsets that ReadDataFromRuns
                                                // computes.
                                                allRuns.AddRange(extRuns);
                                                // The largest size reported by any extent is kept as
                                                // the stream size.
                                                if (extentSize > totalSize) totalSize = extentSize;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        offset += recordLength;
                    }
                }

                // Without runs or a size there is nothing to read, so null is returned.
                if (allRuns.Count == 0 || totalSize == 0) return null;

                // Only the end of the stream is read: with totalSize 100 MiB, bytesToRead is 30
                // MiB and startOffset 70 MiB; with totalSize 10 MiB, the whole stream is read from
                // offset 0.
                long maxReadBytes = 30 * 1024 * 1024;
                long bytesToRead = Math.Min(totalSize, maxReadBytes);
                long startOffset = Math.Max(0, totalSize - bytesToRead);

                return ReadDataFromRuns(diskReader, allRuns, bootSector, startOffset, bytesToRead);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the content of the first attribute matching targetType, and targetName when that
        /// isn't null: resident content is copied out of the record, while non-resident content is
        /// read from disk through its runs up to the real size at header offset 48. Returns null
        /// when nothing matches or on any exception.
        /// </summary>
        private byte[] GetAttributeData(byte[] record, uint targetType, string targetName, byte[] rawMftData, int recordSize, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            try
            {
                // The word at offset 20 of the record header is the offset of the first attribute;
                // each attribute's length at +4 leads to the next, and 0xFFFFFFFF ends the list.
                int offset = BitConverter.ToUInt16(record, 20);
                while (offset < record.Length - 4)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);
                    if (attrType == 0xFFFFFFFF) break;
                    uint attrLength = BitConverter.ToUInt32(record, offset + 4);
                    // A zero or overrunning length stops the walk so a corrupt record cannot loop
                    // forever or index past the array.
                    if (attrLength == 0 || offset + attrLength > record.Length) break;

                    if (attrType == targetType)
                    {
                        byte nonResident = record[offset + 8];
                        byte nameLength = record[offset + 9];
                        ushort nameOffset = record[offset + 10];

                        string attrName = "";
                        if (nameLength > 0 && (offset + nameOffset + (nameLength * 2) <= record.Length))
                            attrName = Encoding.Unicode.GetString(record, offset + nameOffset, nameLength * 2);

                        if (targetName == null || attrName.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (nonResident == 0)
                            {
                                uint contentLength = BitConverter.ToUInt32(record, offset + 16);
                                ushort contentOffset = BitConverter.ToUInt16(record, offset + 20);
                                // Resident content that would overrun the record is skipped, and
                                // the search moves on to the next attribute.
                                if (offset + contentOffset + contentLength > record.Length) { offset += (int)attrLength; continue; }
                                byte[] data = new byte[contentLength];
                                Array.Copy(record, offset + contentOffset, data, 0, contentLength);
                                return data;
                            }
                            else
                            {
                                ushort dataRunOffset = BitConverter.ToUInt16(record, offset + 32);
                                long realSize = BitConverter.ToInt64(record, offset + 48);
                                // A base of 0 is used because each attribute's run list counts its
                                // cluster deltas from cluster 0.
                                long currentCluster = 0;
                                var runs = ParseDataRuns(record, offset + dataRunOffset, ref currentCluster);
                                return ReadDataFromRuns(diskReader, runs, bootSector, 0, realSize);
                            }
                        }
                    }
                    offset += (int)attrLength;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns a copy of exactly recordSize bytes with fixups undone: the first array value is
        /// the check value, and each later value is the real content of the last two bytes of one
        /// 512-byte sector. A record whose header offsets are out of range comes back copied but
        /// unchanged, and null comes only from an exception.
        /// </summary>
        private byte[] ApplyFixupDirect(byte[] data, int recordSize)
        {
            try
            {
                byte[] record = new byte[recordSize];
                // Shorter input is zero-padded to recordSize and longer input is cut to it.
                Array.Copy(data, 0, record, 0, Math.Min(data.Length, recordSize));

                ushort usaOffset = BitConverter.ToUInt16(record, 4);
                ushort usaSize = BitConverter.ToUInt16(record, 6);

                if (usaOffset == 0 || usaSize <= 1 || (usaOffset + usaSize * 2) > recordSize) return record;

                ushort usn = BitConverter.ToUInt16(record, usaOffset);
                const int bytesPerSector = 512;

                // Example: a 1024-byte record with usaSize 3 has sector ends at bytes 510 and
                // 1022, restored from array slots 1 and 2.
                for (int i = 1; i < usaSize; i++)
                {
                    int sectorEnd = i * bytesPerSector - 2;
                    if (sectorEnd + 2 > recordSize) break;
                    // A sector whose tail does not match the check value is left as read instead
                    // of being rejected.
                    if (BitConverter.ToUInt16(record, sectorEnd) == usn)
                        BitConverter.GetBytes(BitConverter.ToUInt16(record, usaOffset + (i * 2))).CopyTo(record, sectorEnd);
                }
                return record;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scans the record for the first non-resident attribute of type 0x80 named $J and returns
        /// its runs, with dataSize taken from the real-size field at header offset 48; a resident
        /// or missing $J gives an empty list and size 0. currentCluster carries the running cluster
        /// base into ParseDataRuns.
        /// </summary>
        private List<DataRun> FindJStreamDataRuns(byte[] record, ref long currentCluster, out long dataSize)
        {
            var runs = new List<DataRun>();
            dataSize = 0;
            try
            {
                int offset = BitConverter.ToUInt16(record, 20);
                while (offset < record.Length - 4)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);
                    if (attrType == 0xFFFFFFFF) break;
                    uint attrLength = BitConverter.ToUInt32(record, offset + 4);
                    if (attrLength == 0 || offset + attrLength > record.Length) break;

                    if (attrType == 0x80)
                    {
                        byte nonResident = record[offset + 8];
                        byte nameLength = record[offset + 9];
                        ushort nameOffset = BitConverter.ToUInt16(record, offset + 10);

                        string attrName = string.Empty;
                        // A zero name offset counts as unnamed, so the unnamed data stream never
                        // matches $J.
                        if (nameLength > 0 && nameOffset > 0 && (offset + nameOffset + (nameLength * 2) <= record.Length))
                            attrName = Encoding.Unicode.GetString(record, offset + nameOffset, nameLength * 2);

                        if (attrName.Equals("$J", StringComparison.OrdinalIgnoreCase) && nonResident != 0)
                        {
                            dataSize = BitConverter.ToInt64(record, offset + 48);
                            ushort dataRunOffset = BitConverter.ToUInt16(record, offset + 32);
                            runs = ParseDataRuns(record, offset + dataRunOffset, ref currentCluster);
                            break;
                        }
                    }
                    offset += (int)attrLength;
                }
            }
            catch { }
            return runs;
        }

        /// <summary>
        /// Decodes a run list: each header byte's low nibble is the byte count of the run length
        /// and its high nibble the byte count of a signed little-endian cluster delta from the
        /// previous run. A 0x00 header, a zero length size, or either size above 8 ends the list.
        /// </summary>
        private List<DataRun> ParseDataRuns(byte[] data, int offset, ref long currentCluster)
        {
            var runs = new List<DataRun>();
            try
            {
                while (offset < data.Length)
                {
                    byte header = data[offset];
                    if (header == 0x00) break;
                    int lenField = header & 0x0F;
                    int offsetField = (header >> 4) & 0x0F;

                    if (lenField == 0 || lenField > 8 || offsetField > 8) break;
                    offset++;

                    long length = 0;
                    // Example: bytes 31 10 F0 FF FF give header 0x31, a one-byte length of 16
                    // clusters and a three-byte delta 0xFFFFF0.
                    for (int i = 0; i < lenField; i++) length |= (long)data[offset + i] << (i * 8);
                    offset += lenField;

                    // A run with no delta has no clusters on disk and is marked -1.
                    if (offsetField == 0) runs.Add(new DataRun { StartCluster = -1, ClusterCount = length });
                    else
                    {
                        long relClus = 0;
                        for (int i = 0; i < offsetField; i++) relClus |= (long)data[offset + i] << (i * 8);
                        // When the top delta byte has its high bit set the value is sign-extended
                        // to 64 bits, so 0xFFFFF0 becomes -16 and the run starts 16 clusters
                        // before the previous one.
                        if (offsetField > 0 && (data[offset + offsetField - 1] & 0x80) != 0)
                            for (int i = offsetField; i < 8; i++) relClus |= (long)0xFF << (i * 8);

                        offset += offsetField;
                        // Deltas accumulate through the ref parameter, which the caller starts at
                        // 0 for each extent's run list.
                        currentCluster += relClus;
                        runs.Add(new DataRun { StartCluster = currentCluster, ClusterCount = length });
                    }
                }
            }
            catch { }
            return runs;
        }

        /// <summary>
        /// Fills a buffer of bytesToRead bytes with the stream bytes starting at startOffset,
        /// mapping stream offsets onto the runs in order, where each run covers ClusterCount times
        /// BytesPerCluster bytes. Only the part of a run inside the window is read, sparse parts
        /// stay zero, and the loop stops once the window is passed; any exception returns null.
        /// </summary>
        private byte[] ReadDataFromRuns(RawDiskReader diskReader, List<DataRun> dataRuns, NTFSBootSector boot, long startOffset, long bytesToRead)
        {
            try
            {
                byte[] jData = new byte[bytesToRead];
                long bytesWritten = 0, runStart = 0;

                foreach (var run in dataRuns)
                {
                    long runBytes = run.ClusterCount * boot.BytesPerCluster;
                    long runEnd = runStart + runBytes;

                    // Example: with 4096-byte clusters, a 10-cluster run covering stream bytes 0
                    // to 40960 and startOffset 32768 contributes 8192 bytes, read from 32768 bytes
                    // past the run's first cluster.
                    if (runEnd > startOffset && runStart < startOffset + bytesToRead)
                    {
                        long readStart = Math.Max(runStart, startOffset);
                        long readEnd = Math.Min(runEnd, startOffset + bytesToRead);
                        long readSize = readEnd - readStart;

                        if (run.StartCluster == -1)
                        {
                            // Sparse ranges only advance the write position, leaving zeros that
                            // ParseUSNRecords steps over.
                            bytesWritten += readSize;
                        }
                        else
                        {
                            long runOffset = readStart - runStart;
                            long physOffset = (run.StartCluster * boot.BytesPerCluster) + runOffset;
                            byte[] chunk = diskReader.ReadBytes(physOffset, (uint)readSize);
                            Array.Copy(chunk, 0, jData, bytesWritten, chunk.Length);
                            bytesWritten += chunk.Length;
                        }
                    }

                    runStart = runEnd;
                    if (runStart >= startOffset + bytesToRead) break;
                }
                return jData;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scans the buffer for records: a length that is zero, below 60 or past the end, or a
        /// major version outside 2 to 4, moves the scan on by 8 bytes, which also steps through
        /// zero-filled ranges. Version 4 records pass these checks but are only skipped by their
        /// length, while versions 2 and 3 become USNEntry objects in buffer order. An exception
        /// ends the scan and returns the entries found so far.
        /// </summary>
        private List<USNEntry> ParseUSNRecords(byte[] data, string driveLetter)
        {
            var entries = new List<USNEntry>();
            int offset = 0;
            try
            {
                // A record must start more than 60 bytes before the buffer's end to be read.
                while (offset < data.Length - 60)
                {
                    uint recordLength = BitConverter.ToUInt32(data, offset);
                    if (recordLength == 0 || recordLength > data.Length - offset || recordLength < 60) { offset += 8; continue; }

                    ushort majorVersion = BitConverter.ToUInt16(data, offset + 4);
                    if (majorVersion < 2 || majorVersion > 4) { offset += 8; continue; }

                    if (majorVersion == 2 || majorVersion == 3)
                    {
                        var entry = new USNEntry { DriveLetter = driveLetter };
                        // Version 3 holds 128-bit references whose low 64 bits are the NTFS
                        // reference, so each later field sits 8 or 16 bytes further on.
                        int wide = majorVersion == 3 ? 8 : 0;
                        long fileRef = BitConverter.ToInt64(data, offset + 8);
                        long parentRef = BitConverter.ToInt64(data, offset + 16 + wide);

                        entry.FileReferenceNumber = fileRef;
                        // The low 48 bits of a reference are the record number and the top 16 the
                        // sequence; FileReferenceNumber keeps the full value that
                        // BuildUSNParentPaths keys on.
                        entry.EntryNumber = fileRef & 0x0000FFFFFFFFFFFF;
                        entry.SequenceNumber = (ushort)((fileRef >> 48) & 0xFFFF);
                        entry.ParentFileReferenceNumber = parentRef;
                        entry.ParentEntryNumber = parentRef & 0x0000FFFFFFFFFFFF;
                        entry.ParentSequenceNumber = (ushort)((parentRef >> 48) & 0xFFFF);
                        entry.UpdateSequenceNumber = BitConverter.ToInt64(data, offset + 24 + 2 * wide);
                        entry.UpdateTimestamp = FileTimeToDateTime(BitConverter.ToInt64(data, offset + 32 + 2 * wide));

                        // ReasonHex keeps the raw bits as eight hex digits, such as 0x00000100.
                        uint updateReasons = BitConverter.ToUInt32(data, offset + 40 + 2 * wide);
                        entry.ReasonHex = $"0x{updateReasons:X8}";

                        entry.FileAttributes = BitConverter.ToUInt32(data, offset + 52 + 2 * wide);
                        ushort fileNameLength = BitConverter.ToUInt16(data, offset + 56 + 2 * wide);
                        ushort fileNameOffset = BitConverter.ToUInt16(data, offset + 58 + 2 * wide);

                        // fileNameLength counts bytes of UTF-16 text, so a length of 12 gives a
                        // six-character name.
                        if (fileNameLength > 0 && offset + fileNameOffset + fileNameLength <= data.Length)
                        {
                            string filename = System.Text.Encoding.Unicode.GetString(data, offset + fileNameOffset, fileNameLength);
                            entry.Name = filename;
                            // Ext is the text after the last dot and stays unset when there is no
                            // dot or the dot is last: report.tar.gz gives gz, and name. gives
                            // none.
                            int dotIndex = filename.LastIndexOf('.');
                            if (dotIndex >= 0 && dotIndex < filename.Length - 1)
                                entry.Ext = filename.Substring(dotIndex + 1);
                        }

                        ParseReasonFlags(entry, updateReasons);
                        entries.Add(entry);
                    }
                    // After a valid record the scan moves on by its full length, which is the only
                    // handling a version 4 record gets.
                    offset += (int)recordLength;
                }
            }
            catch { }
            return entries;
        }

        /// <summary>
        /// Gives each journal record the path its parent had at that record's time. stateMap starts
        /// as the current MFT keyed by full reference; walking from the last record back, a delete
        /// or old-name record restores the name and parent the file had before that change, and a
        /// create record removes the file, since it did not exist earlier. A record with both
        /// delete and create bits is handled as a delete, and an exception stops the walk, leaving
        /// the records not yet visited without paths.
        /// </summary>
        private void BuildUSNParentPaths(List<USNEntry> usnEntries, List<MFTEntry> mftEntries, string driveLetter)
        {
            try
            {
                var stateMap = new Dictionary<long, HistoricalState>();

                foreach (var e in mftEntries)
                {
                    // Keys combine the record number with the sequence in the top 16 bits, so a
                    // record number reused by another file gives a different key.
                    long childRef = e.EntryNumber | ((long)e.SequenceNumber << 48);
                    long parRef = e.ParentEntryNumber | ((long)e.ParentSequenceNumber << 48);
                    stateMap[childRef] = new HistoricalState { ParentFRN = parRef, Name = e.FileName, IsDirectory = e.IsDirectory };
                }

                for (int i = usnEntries.Count - 1; i >= 0; i--)
                {
                    var usn = usnEntries[i];
                    long frn = usn.FileReferenceNumber;
                    long parFrn = usn.ParentFileReferenceNumber;

                    // At this point stateMap has every later record undone, so the parent resolves
                    // as it stood right after this record.
                    string parentPath = BuildPathFromState(parFrn, stateMap, driveLetter);
                    if (!string.IsNullOrEmpty(parentPath))
                    {
                        usn.ParentPath = parentPath;
                        // Example: a parent path of C:\Users and the name a.txt give
                        // C:\Users\a.txt; a parent that can't be resolved leaves both fields
                        // unset.
                        usn.FullPath = parentPath.TrimEnd('\\') + "\\" + usn.Name;
                    }

                    if (usn.IsFileDelete || usn.IsRenameOldName)
                    {
                        // Bit 0x10 of the record's attributes is taken as the directory flag, so a
                        // renamed or deleted folder can still appear in older paths.
                        stateMap[frn] = new HistoricalState { ParentFRN = parFrn, Name = usn.Name, IsDirectory = (usn.FileAttributes & 0x10) != 0 };
                    }
                    else if (usn.IsFileCreate)
                    {
                        stateMap.Remove(frn);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks parent references upward from parentFrn, putting each directory name in front,
        /// until record 5 is reached. Returns the drive root for record 5 itself and the joined
        /// path when the chain ends at 5, and an empty string when a reference is zero, missing
        /// from stateMap, not a directory or already seen, or when the chain runs past 100 steps.
        /// </summary>
        private string BuildPathFromState(long parentFrn, Dictionary<long, HistoricalState> stateMap, string driveLetter)
        {
            try
            {
                long currentRef = parentFrn;
                long currentRecord = currentRef & 0x0000FFFFFFFFFFFF;

                // Only the record number is compared with 5, so any sequence number there counts
                // as the root.
                if (currentRecord == 5L) return driveLetter + "\\";

                var pathParts = new LinkedList<string>();
                var visited = new HashSet<long>();
                int maxDepth = 100, depth = 0;

                while (currentRef != 0 && currentRecord != 5L && depth < maxDepth)
                {
                    if (visited.Contains(currentRef)) break;
                    visited.Add(currentRef);

                    if (stateMap.TryGetValue(currentRef, out var state))
                    {
                        if (!state.IsDirectory) break;
                        // Empty names and . are left out of the path.
                        if (!string.IsNullOrEmpty(state.Name) && state.Name != ".") pathParts.AddFirst(state.Name);

                        currentRef = state.ParentFRN;
                        currentRecord = currentRef & 0x0000FFFFFFFFFFFF;
                    }
                    else return string.Empty;
                    depth++;
                }

                // Example: if driveLetter is C: and the chain runs Docs, then Users, then record
                // 5, the result is C:\Users\Docs.
                if (currentRecord == 5L && pathParts.Count > 0) return driveLetter + "\\" + string.Join("\\", pathParts);
                else if (currentRecord == 5L) return driveLetter + "\\";

                return string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Sets one flag per reason bit and joins the names of the set bits with | in bit order;
        /// 0x80000102 gives DataExtend|FileCreate|Close, and 0 gives an empty string.
        /// </summary>
        private void ParseReasonFlags(USNEntry entry, uint updateReasons)
        {
            List<string> reasons = new List<string>();

            entry.IsDataOverwrite = (updateReasons & USN_REASON_DATA_OVERWRITE) != 0;
            if (entry.IsDataOverwrite) reasons.Add("DataOverwrite");

            entry.IsDataExtend = (updateReasons & USN_REASON_DATA_EXTEND) != 0;
            if (entry.IsDataExtend) reasons.Add("DataExtend");

            entry.IsDataTruncation = (updateReasons & USN_REASON_DATA_TRUNCATION) != 0;
            if (entry.IsDataTruncation) reasons.Add("DataTruncation");

            entry.IsNamedDataOverwrite = (updateReasons & USN_REASON_NAMED_DATA_OVERWRITE) != 0;
            if (entry.IsNamedDataOverwrite) reasons.Add("NamedDataOverwrite");

            entry.IsNamedDataExtend = (updateReasons & USN_REASON_NAMED_DATA_EXTEND) != 0;
            if (entry.IsNamedDataExtend) reasons.Add("NamedDataExtend");

            entry.IsNamedDataTruncation = (updateReasons & USN_REASON_NAMED_DATA_TRUNCATION) != 0;
            if (entry.IsNamedDataTruncation) reasons.Add("NamedDataTruncation");

            entry.IsFileCreate = (updateReasons & USN_REASON_FILE_CREATE) != 0;
            if (entry.IsFileCreate) reasons.Add("FileCreate");

            entry.IsFileDelete = (updateReasons & USN_REASON_FILE_DELETE) != 0;
            if (entry.IsFileDelete) reasons.Add("FileDelete");

            entry.IsEAChange = (updateReasons & USN_REASON_EA_CHANGE) != 0;
            if (entry.IsEAChange) reasons.Add("EAChange");

            entry.IsSecurityChange = (updateReasons & USN_REASON_SECURITY_CHANGE) != 0;
            if (entry.IsSecurityChange) reasons.Add("SecurityChange");

            entry.IsRenameOldName = (updateReasons & USN_REASON_RENAME_OLD_NAME) != 0;
            if (entry.IsRenameOldName) reasons.Add("RenameOldName");

            entry.IsRenameNewName = (updateReasons & USN_REASON_RENAME_NEW_NAME) != 0;
            if (entry.IsRenameNewName) reasons.Add("RenameNewName");

            entry.IsIndexableChange = (updateReasons & USN_REASON_INDEXABLE_CHANGE) != 0;
            if (entry.IsIndexableChange) reasons.Add("IndexableChange");

            entry.IsBasicInfoChange = (updateReasons & USN_REASON_BASIC_INFO_CHANGE) != 0;
            if (entry.IsBasicInfoChange) reasons.Add("BasicInfoChange");

            entry.IsHardLinkChange = (updateReasons & USN_REASON_HARD_LINK_CHANGE) != 0;
            if (entry.IsHardLinkChange) reasons.Add("HardLinkChange");

            entry.IsCompressionChange = (updateReasons & USN_REASON_COMPRESSION_CHANGE) != 0;
            if (entry.IsCompressionChange) reasons.Add("CompressionChange");

            entry.IsEncryptionChange = (updateReasons & USN_REASON_ENCRYPTION_CHANGE) != 0;
            if (entry.IsEncryptionChange) reasons.Add("EncryptionChange");

            entry.IsObjectIdChange = (updateReasons & USN_REASON_OBJECT_ID_CHANGE) != 0;
            if (entry.IsObjectIdChange) reasons.Add("ObjectIdChange");

            entry.IsReparsePointChange = (updateReasons & USN_REASON_REPARSE_POINT_CHANGE) != 0;
            if (entry.IsReparsePointChange) reasons.Add("ReparsePointChange");

            entry.IsStreamChange = (updateReasons & USN_REASON_STREAM_CHANGE) != 0;
            if (entry.IsStreamChange) reasons.Add("StreamChange");

            entry.IsClose = (updateReasons & USN_REASON_CLOSE) != 0;
            if (entry.IsClose) reasons.Add("Close");

            entry.UpdateReasons = string.Join("|", reasons);
        }

        /// <summary>
        /// Zero means no time and becomes null; values that DateTime.FromFileTimeUtc rejects throw
        /// and also become null.
        /// </summary>
        private DateTime? FileTimeToDateTime(long fileTime)
        {
            try
            {
                if (fileTime == 0) return null;
                return DateTime.FromFileTimeUtc(fileTime);
            }
            catch { return null; }
        }
    }
}
