/*
 * Reads the NTFS $LogFile of a drive straight from disk and turns its log records into
 * LogfileEntry objects. ParseLogfile opens a RawDiskReader and reads MFT record 2. It repairs the
 * record's sector ends with ApplyFixupDirect, then gets the nonresident $DATA run list through
 * FindDataRuns and ParseDataRuns. ReadDataFromRuns gathers the whole file body from those runs.
 * ParseLogRecords walks that body page by page, decodes each record header and its client data,
 * names the opcodes with GetNtfsOperationName, and matches target and child entry numbers against
 * the supplied MFT entries to fill in names and paths.
 */
using VortexMFT.Models;
using VortexMFT.RawIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VortexMFT.Parsers
{
    /// <summary>
    /// Parses $LogFile for NTFS transaction logs
    /// </summary>
    public class LogfileParser
    {
        /// <summary>
        /// Every early exit returns the empty list created first. logEntries is only replaced on
        /// the last step of the try, so an exception anywhere also ends in an empty list. The
        /// reader is disposed in the finally block on every path, so the drive handle is released
        /// after early returns and exceptions alike.
        /// </summary>
        public List<LogfileEntry> ParseLogfile(string driveLetter, NTFSBootSector bootSector, byte[] rawMftData, List<MFTEntry> mftEntries, List<USNEntry> usnEntries)
        {
            var logEntries = new List<LogfileEntry>();

            RawDiskReader diskReader = null;
            try
            {
                diskReader = new RawDiskReader(driveLetter);
                // When Open reports false, nothing on disk is read and the empty list goes back to
                // the caller.
                if (!diskReader.Open())
                {
                    return logEntries; // Cannot open drive
                }

                // The $LogFile itself is MFT Entry 2. We need to find its $DATA runs.
                // We load the raw MFT record 2 to find its data runs.
                long logfileRecordOffset = bootSector.MftByteOffset + (2 * bootSector.MftRecordSize);
                // The record sits two record-sizes past the start of the MFT. For example, with
                // the MFT at byte 3,221,225,472 and 1024-byte records, it is read at
                // 3,221,227,520.
                byte[] logfileRecord = diskReader.ReadBytes(logfileRecordOffset, bootSector.MftRecordSize);

                // Apply MFT fixups to the record before reading its attributes
                byte[] fixedRecord = ApplyFixupDirect(logfileRecord, (int)bootSector.MftRecordSize);
                // ApplyFixupDirect returns null only when it throws, for example when the record
                // buffer is too short to hold its header fields.
                if (fixedRecord == null) return logEntries;

                // Find the $DATA attribute (Type 0x80) in the fixed up record
                List<DataRun> dataRuns = FindDataRuns(fixedRecord, out long dataSize);

                // dataSize comes from the ValidDataLength field of the attribute, or from RealSize
                // when that field is not positive. A record with no nonresident $DATA leaves both
                // the run list and the size empty.
                if (dataRuns.Count == 0 || dataSize == 0) return logEntries;

                // Read the entire $LogFile body from disk using the data runs
                byte[] logfileData = ReadDataFromRuns(diskReader, dataRuns, bootSector, 0, dataSize);

                if (logfileData == null) return logEntries;

                // Parse pages from the $LogFile
                logEntries = ParseLogRecords(logfileData, driveLetter, mftEntries);
            }
            catch (Exception)
            {
                // Silent failure, return what we have thus far
            }
            finally
            {
                // The null-conditional call covers the case where the RawDiskReader constructor
                // itself threw before diskReader was assigned.
                diskReader?.Dispose();
            }

            return logEntries;
        }

        /// <summary>
        /// Walks every whole 4096-byte page. Only pages that start with "RCRD" are read, and
        /// records inside each page are taken up to the next-record offset stored at byte 0x18 of
        /// the page header. Records that continue onto the next page are not rebuilt, so they are
        /// cut off or skipped.
        /// </summary>
        private List<LogfileEntry> ParseLogRecords(byte[] data, string driveLetter, List<MFTEntry> mftEntries)
        {
            var entries = new List<LogfileEntry>();
            const int PAGE_SIZE = 4096; // $LogFile pages are always 4096 bytes

            // Create a lookup dictionary for quick MFT path resolution
            var mftLookup = new Dictionary<long, MFTEntry>();
            // Indexing by EntryNumber means that when two entries share a number, the later one in
            // the list replaces the earlier one.
            foreach (var mft in mftEntries)
            {
                mftLookup[mft.EntryNumber] = mft;
            }

            // Only whole pages are read. For a 10,000-byte body, pages start at 0 and 4096; the
            // page at 8192 would end at 12,288, so the loop stops and the trailing 1808 bytes are
            // ignored.
            for (int offset = 0; offset < data.Length; offset += PAGE_SIZE)
            {
                if (offset + PAGE_SIZE > data.Length) break;

                // Check for 'RCRD' signature
                if (data[offset] == 'R' && data[offset + 1] == 'C' && data[offset + 2] == 'R' && data[offset + 3] == 'D')
                {
                    byte[] pageData = new byte[PAGE_SIZE];
                    Array.Copy(data, offset, pageData, 0, PAGE_SIZE);

                    // Apply fixups to get the usable data in the page
                    pageData = ApplyFixupDirect(pageData, PAGE_SIZE);
                    // A page whose fixup step threw is skipped, and the walk continues with the
                    // next page.
                    if (pageData == null) continue;

                    // Page header size is typically 0x40 (64 bytes). The next-record offset at
                    // 0x18 ends the records written to this page; 0x28 holds the update sequence.
                    ushort nextRecordOffset = BitConverter.ToUInt16(pageData, 0x18);

                    // Records start right after a 64-byte header and are read while they begin
                    // before the page's next-record offset. A record is also read only if its
                    // 48-byte header fits in the page. A next-record offset of 64 or less yields
                    // no records for that page.
                    int currentOffset = 64; // Skip Page Header
                    while (currentOffset < nextRecordOffset && currentOffset + 48 <= PAGE_SIZE)
                    {
                        // Read LSN of this record
                        long currentLsn = BitConverter.ToInt64(pageData, currentOffset);

                        // If LSN is 0, we've hit empty space
                        if (currentLsn == 0) break;

                        // Client Record Size
                        uint clientDataLength = BitConverter.ToUInt32(pageData, currentOffset + 24);
                        
                        // Check for LFS Client Record signature
                        ushort recordType = BitConverter.ToUInt16(pageData, currentOffset + 32);
                        // Only type-1 records whose client data fits inside the page become
                        // entries. Other records are still stepped over by the size computed at
                        // the bottom of the loop.
                        if (recordType == 1 && currentOffset + 48 + clientDataLength <= PAGE_SIZE)
                        {
                            int clientDataStart = currentOffset + 48;
                            
                            // Header fields are read at fixed offsets from the record start: the
                            // LSN at 0, the previous LSN at 8, the undo-next LSN at 16, the client
                            // data length at 24, the type at 32 and the transaction id at 36.
                            // Client data begins at 48.
                            LogfileEntry entry = new LogfileEntry
                            {
                                DriveLetter = driveLetter,
                                LSN = currentLsn,
                                ClientPreviousLSN = BitConverter.ToInt64(pageData, currentOffset + 8),
                                ClientUndoNextLSN = BitConverter.ToInt64(pageData, currentOffset + 16),
                                TransactionId = BitConverter.ToUInt32(pageData, currentOffset + 36)
                            };

                            // NTFS Log Record Header
                            if (clientDataLength >= 32 && clientDataStart + 32 <= PAGE_SIZE)
                            {
                                // Within the first 32 bytes of client data, the redo opcode is at
                                // 0, the undo opcode at 2, the redo offset and length at 4 and 6,
                                // and the target file reference at 24.
                                entry.RedoOperation = BitConverter.ToUInt16(pageData, clientDataStart);
                                entry.UndoOperation = BitConverter.ToUInt16(pageData, clientDataStart + 2);
                                entry.RedoOperationName = GetNtfsOperationName(entry.RedoOperation);
                                entry.UndoOperationName = GetNtfsOperationName(entry.UndoOperation);

                                // Extract Target File Reference Number (MFT Entry)
                                long targetFileRef = BitConverter.ToInt64(pageData, clientDataStart + 24);
                                entry.TargetFileReferenceNumber = targetFileRef;
                                // The low 48 bits hold the entry number and the top 16 bits the
                                // sequence. For example, 0x0003000000001234 gives entry 4660 with
                                // sequence 3.
                                entry.TargetEntryNumber = targetFileRef & 0xFFFFFFFFFFFF;
                                entry.TargetSequenceNumber = (ushort)((targetFileRef >> 48) & 0xFFFF);

                                // Extract child context for Directory operations (AddIndexEntry/DeleteIndexEntry)
                                ushort redoOffset = BitConverter.ToUInt16(pageData, clientDataStart + 4);
                                ushort redoLength = BitConverter.ToUInt16(pageData, clientDataStart + 6);
                                
                                // redoOffset is counted from the start of the client data. The
                                // redo bytes are used only when they lie wholly inside this page.
                                if (redoLength > 0 && clientDataStart + redoOffset + redoLength <= PAGE_SIZE)
                                {
                                    // Look for $INDEX_ENTRY data inside the redo operation data
                                    // Specifically for Additions/Deletions of Filenames to directories ($INDEX_ALLOCATION/$INDEX_ROOT)
                                    if (entry.RedoOperation == 12 || entry.RedoOperation == 14 || // AddIndexEntryRoot / AddIndexEntryAllocation
                                        entry.RedoOperation == 13 || entry.RedoOperation == 15)   // DeleteIndexEntryRoot / DeleteIndexEntryAllocation
                                    {
                                        // The first 8 bytes of the Redo payload for AddIndexEntry is typically the MFT reference of the child being added/removed
                                        if (redoLength >= 8)
                                        {
                                            // Only the low 48 bits of the child reference are
                                            // kept; its sequence number is dropped before the
                                            // lookup.
                                            long childFileRef = BitConverter.ToInt64(pageData, clientDataStart + redoOffset);
                                            entry.ChildEntryNumber = childFileRef & 0xFFFFFFFFFFFF;
                                        }
                                    }
                                }

                                // Resolve target path
                                if (mftLookup.TryGetValue(entry.TargetEntryNumber, out MFTEntry targetMft))
                                {
                                    // The path is built by trimming any trailing backslash from
                                    // the parent path and joining it to the file name. A parent of
                                    // "C:\Users\" with "a.txt" gives "C:\Users\a.txt". An empty
                                    // parent leaves just the file name.
                                    entry.FileName = targetMft.FileName ?? "Unknown";
                                    entry.Extension = targetMft.Extension ?? string.Empty;
                                    
                                    string parentPath = targetMft.ParentPath ?? string.Empty;
                                    entry.TargetPath = string.IsNullOrEmpty(parentPath) ? entry.FileName : parentPath.TrimEnd('\\') + "\\" + entry.FileName;
                                    
                                    // MFTLastRecordChange is left untouched when the MFT entry has
                                    // no $STANDARD_INFORMATION change time.
                                    if (targetMft.LastRecordChange0x10.HasValue)
                                    {
                                        entry.MFTLastRecordChange = targetMft.LastRecordChange0x10.Value;
                                    }
                                }
                                else
                                {
                                    // This branch covers any entry number that is missing from the
                                    // supplied MFT list; Extension and MFTLastRecordChange are not
                                    // set here.
                                    entry.FileName = "Unknown (Deleted)";
                                    entry.TargetPath = "Unknown";
                                }

                                // Resolve Child path if applicable
                                if (entry.ChildEntryNumber != 0)
                                {
                                    if (mftLookup.TryGetValue(entry.ChildEntryNumber, out MFTEntry childMft))
                                    {
                                        // Within this class, ChildEntryNumber is assigned only for
                                        // opcodes 12 to 15. Testing for 12 or 14 therefore leaves
                                        // 13 and 15 labelled as Removed.
                                        string action = (entry.RedoOperation == 12 || entry.RedoOperation == 14) ? "Added" : "Removed";
                                        entry.ChildContext = $"{action}: {childMft.FileName} ({entry.ChildEntryNumber})";
                                    }
                                    else
                                    {
                                        // A child number with no match in the MFT list is still
                                        // reported, with its bare entry number.
                                        entry.ChildContext = $"UnknownChild ({entry.ChildEntryNumber})";
                                    }
                                }
                            }

                            // The entry is added even when the client data is shorter than 32
                            // bytes. In that case only the LSNs and the transaction id are filled
                            // in.
                            entries.Add(entry);
                        }

                        // Move to next record
                        int nextOffset = 48 + (int)clientDataLength + 7;
                        nextOffset &= ~7; // Alignment to 8 bytes
                        // The walk of this page stops when the next record would begin past the
                        // page end, or when the computed step is not positive.
                        if (nextOffset <= 0 || currentOffset + nextOffset > PAGE_SIZE) break; // Safeguard
                        currentOffset += nextOffset;
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Maps a redo or undo opcode to a name. Codes outside the listed set come back as
        /// "UnknownOp_" followed by the decimal value, so 0x17 gives "UnknownOp_23".
        /// </summary>
        private string GetNtfsOperationName(ushort opCode)
        {
            switch (opCode)
            {
                case 0x00: return "Noop";
                case 0x01: return "CompensationLogRecord";
                case 0x02: return "InitializeFileRecord";
                case 0x03: return "DeallocateFileRecord";
                case 0x04: return "WriteEndOfFileRecord";
                case 0x05: return "CreateAttribute";
                case 0x06: return "DeleteAttribute";
                case 0x07: return "UpdateResidentValue";
                case 0x08: return "UpdateNonresidentValue";
                case 0x09: return "UpdateMappingPairs";
                case 0x0A: return "DeleteDirtyClusters";
                case 0x0B: return "SetNewAttributeSizes";
                case 0x0C: return "AddIndexEntryRoot";
                case 0x0D: return "DeleteIndexEntryRoot";
                case 0x0E: return "AddIndexEntryAlloc";
                case 0x0F: return "DeleteIndexEntryAlloc";
                case 0x10: return "WriteEndOfIndexBuffer";
                case 0x11: return "SetIndexEntryVcnRoot";
                case 0x12: return "SetIndexEntryVcnAlloc";
                case 0x13: return "UpdateFileNameRoot";
                case 0x14: return "UpdateFileNameAlloc";
                case 0x15: return "SetBitsInBitmap";
                case 0x16: return "ClearBitsInBitmap";
                case 0x1B: return "ForgetTransaction";
                case 0x21: return "UpdateRecordDataRoot";
                case 0x22: return "UpdateRecordDataAlloc";
                default: return $"UnknownOp_{opCode}";
            }
        }

        /// <summary>
        /// Returns a copy of recordSize bytes, padded with zeros when data is shorter. The update
        /// sequence array's offset is read at byte 4 and its count at byte 6. For each sector i
        /// from 1, the last two bytes at i × 512 - 2 are compared with the first array value. When
        /// they match, they are replaced by array entry i; when they don't, they are left
        /// unchanged. Any exception yields null.
        /// </summary>
        private byte[] ApplyFixupDirect(byte[] data, int recordSize)
        {
            try
            {
                byte[] buffer = new byte[recordSize];
                Array.Copy(data, 0, buffer, 0, Math.Min(data.Length, recordSize));

                ushort usOffset = BitConverter.ToUInt16(buffer, 4);
                ushort usSize = BitConverter.ToUInt16(buffer, 6);

                // An offset of 0, a count of one or less, or an array running past the record
                // means no repair is made, and the plain copy is returned.
                if (usOffset == 0 || usSize <= 1 || usOffset + (usSize * 2) > recordSize) return buffer;

                ushort usa0 = BitConverter.ToUInt16(buffer, usOffset);

                for (int i = 1; i < usSize; i++)
                {
                    int sectorEnd = (i * 512) - 2;
                    // Sectors past the record end are not touched. With 1024 bytes and a count of
                    // 9, i = 3 gives 1534 + 2 > 1024, so only the ends at 510 and 1022 are
                    // checked.
                    if (sectorEnd + 2 > recordSize) break;

                    ushort checkValue = BitConverter.ToUInt16(buffer, sectorEnd);
                    if (checkValue == usa0)
                    {
                        ushort usaValue = BitConverter.ToUInt16(buffer, usOffset + (i * 2));
                        BitConverter.GetBytes(usaValue).CopyTo(buffer, sectorEnd);
                    }
                }
                return buffer;
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks the attributes from the first-attribute offset stored at byte 20. The walk stops
        /// at the 0xFFFFFFFF end marker, at a zero length, or at an attribute running past the
        /// record. The first nonresident 0x80 attribute supplies both the size and the run list,
        /// while resident $DATA is passed over. Exceptions are swallowed, so the caller gets
        /// whatever was set before the failure.
        /// </summary>
        private List<DataRun> FindDataRuns(byte[] record, out long dataSize)
        {
            var dataRuns = new List<DataRun>();
            dataSize = 0;

            try
            {
                int offset = BitConverter.ToUInt16(record, 20);

                while (offset < record.Length - 4)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);
                    if (attrType == 0xFFFFFFFF) break;

                    uint attrLen = BitConverter.ToUInt32(record, offset + 4);
                    if (attrLen == 0 || offset + attrLen > record.Length) break;

                    if (attrType == 0x80 && record[offset + 8] != 0) // Nonresident $DATA
                    {
                        if (offset + 64 > record.Length) break;
                        // RealSize is at offset + 48, ValidDataLength is at offset + 56
                        long validData = BitConverter.ToInt64(record, offset + 56);
                        dataSize = (validData > 0) ? validData : BitConverter.ToInt64(record, offset + 48);

                        // Mapping Pairs Offset is at offset + 32
                        ushort mappingsOffset = BitConverter.ToUInt16(record, offset + 32);
                        
                        // The mapping pairs offset is counted from the attribute start, so the run
                        // list is decoded at offset + mappingsOffset within the record.
                        if (offset + mappingsOffset >= record.Length) break;
                        dataRuns = ParseDataRuns(record, offset + mappingsOffset);
                        break; // We found the $DATA, done.
                    }

                    offset += (int)attrLen;
                }
            }
            catch { }

            return dataRuns;
        }

        /// <summary>
        /// Each run starts with a header byte: the low nibble is the byte count of the cluster
        /// length and the high nibble the byte count of the start offset. Both values are
        /// little-endian. The start offset is signed and counted from the previous run's start. For
        /// example, header 0x21 followed by 0x18 0x34 0x56 gives 24 clusters starting at cluster
        /// 22068. Decoding stops at a zero header byte or at the end of the array.
        /// </summary>
        private List<DataRun> ParseDataRuns(byte[] data, int offset)
        {
            var runs = new List<DataRun>();
            long currentLcn = 0;

            while (offset < data.Length && data[offset] != 0)
            {
                byte header = data[offset++];
                
                int lengthSize = header & 0x0F;
                int offsetSize = (header >> 4) & 0x0F;

                long runClusters = 0;
                for (int i = 0; i < lengthSize; i++)
                    runClusters |= ((long)data[offset + i]) << (i * 8);
                offset += lengthSize;

                // A run with no offset bytes is sparse. It is marked with StartCluster -1 and does
                // not move currentLcn.
                if (offsetSize == 0)
                {
                    // Sparse run
                    runs.Add(new DataRun { StartCluster = -1, ClusterCount = runClusters });
                }
                else
                {
                    long runOffset = 0;
                    for (int i = 0; i < offsetSize; i++)
                        runOffset |= ((long)data[offset + i]) << (i * 8);

                    // Sign extend offset
                    if (offsetSize > 0 && (data[offset + offsetSize - 1] & 0x80) != 0)
                    {
                        // The bytes above offsetSize are filled with 0xFF when the top stored byte
                        // has its high bit set. A single byte 0xF0 thus becomes -16, so the run
                        // starts 16 clusters before the previous one.
                        for (int i = offsetSize; i < 8; i++)
                            runOffset |= (long)0xFF << (i * 8);
                    }

                    offset += offsetSize;

                    currentLcn += runOffset;
                    runs.Add(new DataRun { StartCluster = currentLcn, ClusterCount = runClusters });
                }
            }

            return runs;
        }

        /// <summary>
        /// Maps the file byte range from startOffset for bytesToRead onto the runs, taken in file
        /// order. Each run covers ClusterCount × BytesPerCluster bytes. With 4096-byte clusters,
        /// runs of 2 and 3 clusters, and 12,000 bytes asked for, the first run gives bytes 0 to
        /// 8192. The second gives 3808 bytes from its own start, and the loop then stops.
        /// </summary>
        private byte[] ReadDataFromRuns(RawDiskReader diskReader, List<DataRun> dataRuns, NTFSBootSector boot, long startOffset, long bytesToRead)
        {
            byte[] result = new byte[bytesToRead];
            
            long fileOffset = 0; // Byte offset within the file where the current run starts
            long resultOffset = 0;

            foreach (var run in dataRuns)
            {
                long runBytes = run.ClusterCount * boot.BytesPerCluster;
                long runStart = fileOffset;
                long runEnd = fileOffset + runBytes;

                // If this run contains our requested offset/length
                if (runEnd > startOffset && runStart < (startOffset + bytesToRead))
                {
                    long readOffsetInRun = Math.Max(runStart, startOffset) - runStart;
                    long bytesToReadInRun = Math.Min(runEnd, startOffset + bytesToRead) - Math.Max(runStart, startOffset);

                    if (run.StartCluster == -1)
                    {
                        // Sparse run, result buffer is already zeroed
                        resultOffset += bytesToReadInRun;
                    }
                    else
                    {
                        // The disk position is the run's first cluster times the cluster size,
                        // plus how far into the run the requested range begins.
                        long physicalOffset = (run.StartCluster * boot.BytesPerCluster) + readOffsetInRun;
                        byte[] runData = diskReader.ReadBytes(physicalOffset, (uint)bytesToReadInRun);
                        
                        // resultOffset advances by the number of bytes the reader returned, so
                        // every piece lands directly after the previous one in the result.
                        Array.Copy(runData, 0, result, resultOffset, runData.Length);
                        resultOffset += runData.Length;
                    }
                }

                fileOffset = runEnd;
                // Simple optimization: stop if we've covered our target
                if (fileOffset >= startOffset + bytesToRead)
                    break;
            }

            return result;
        }

        /// <summary>
        /// One extent of a nonresident attribute. StartCluster -1 marks a sparse run, which
        /// ReadDataFromRuns leaves as zeros in its output.
        /// </summary>
        public class DataRun
        {
            public long StartCluster { get; set; }
            public long ClusterCount { get; set; }
        }
    }
}
