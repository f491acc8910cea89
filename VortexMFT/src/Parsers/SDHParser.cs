/*
 * Reads security data of an NTFS volume from a raw MFT image: the $SDH index entries and the $SDS
 * descriptor stream of MFT record 9, plus an owner-based classification of one descriptor.
 * ParseSDH applies the fixup to record 9 and finds the $SDH index root and index allocation,
 * either in that record or in extension records named by its attribute list. It decodes the
 * allocation's data runs, reads those clusters through RawDiskReader and walks every INDX buffer.
 * Each index entry becomes an SDHEntry carrying its hash, security ID and $SDS offset and length.
 * ExtractSdsData assembles the $SDS stream the same way, and ResolveSdsProfile reads the
 * descriptor at a given offset in that stream to report a missing DACL and an owner tier.
 */
using System;
using System.Collections.Generic;
using VortexMFT.Models;
using VortexMFT.RawIO;

namespace VortexMFT.Parsers
{
    /// <summary>
    /// Every method catches its own exceptions, so malformed on-disk structures surface as empty
    /// lists, null arrays or default tuples rather than throws. The class has no instance fields,
    /// so separate calls share no state.
    /// </summary>
    public class SDHParser
    {
        #region Constants

        /// <summary>
        /// Every MFT record is taken to be this size, so record N starts at N × 1024 in the image.
        /// </summary>
        private const int MFT_RECORD_SIZE = 1024;
        /// <summary>
        /// Attribute type codes, compared with the first 32 bits of each attribute header.
        /// </summary>
        private const uint ATTR_ATTRIBUTE_LIST = 0x20;
        private const uint ATTR_DATA = 0x80;
        private const uint ATTR_INDEX_ROOT = 0x90;
        private const uint ATTR_INDEX_ALLOCATION = 0xA0;
        /// <summary>
        /// Used as the fixed stride between INDX buffers in ParseINDXBuffers; the boot sector's
        /// index block size is not consulted.
        /// </summary>
        private const int DEFAULT_INDEX_BUFFER_SIZE = 4096;

        #endregion

        #region Public API

        /// <summary>
        /// Expects rawMftData to start at MFT record 0, because $Secure is located purely by
        /// position. driveLetter is copied into each entry, and diskReader and bootSector matter
        /// only when an $SDH allocation has to be read from disk. The returned list is never null:
        /// a failure leaves it empty or holding whatever was parsed before the failure.
        /// </summary>
        public List<SDHEntry> ParseSDH(byte[] rawMftData, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<SDHEntry>();

            try
            {
                // Records 0 through 9 must all fit, so 10 × 1024 = 10240 bytes is the minimum; a
                // shorter image returns the empty list before any index is touched.
                if (rawMftData == null || rawMftData.Length < 10 * MFT_RECORD_SIZE)
                    return entries;

                // $Secure, which holds $SDH, is MFT record #9 (10th record)
                int secureOffset = 9 * MFT_RECORD_SIZE;

                // Check FILE signature
                if (rawMftData[secureOffset] != 'F' || rawMftData[secureOffset+1] != 'I' || 
                    rawMftData[secureOffset+2] != 'L' || rawMftData[secureOffset+3] != 'E')
                {
                    return entries;  // Not a valid MFT record
                }

                // ApplyFixup returns a patched copy, leaving rawMftData unchanged so that later
                // GetExtensionRecord calls read the original bytes at their own offsets.
                byte[] record = ApplyFixup(rawMftData, secureOffset, MFT_RECORD_SIZE);
                if (record == null)
                    return entries;

                // Parse attributes in this record
                entries = ParseSecureAttributes(record, rawMftData, driveLetter, diskReader, bootSector);
            }
            catch (Exception)
            {
                // Silently swallow corrupted $SDH structures
            }

            return entries;
        }

        #endregion

        #region Attribute List Handling

        /// <summary>
        /// Chooses between two layouts. When the base record carries an attribute list, the $SDH
        /// allocation and root are each looked up in the list and parsed from the extension record
        /// it names. Otherwise the base record is scanned directly. With a list, allocation entries
        /// are added before root entries; without one, entries follow the order of the attributes
        /// in the record.
        /// </summary>
        private List<SDHEntry> ParseSecureAttributes(byte[] record, byte[] rawMftData, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<SDHEntry>();

            try
            {
                // First check if record has attribute list
                bool hasAttrList = false;
                // The ushort at 0x14 of the record header is the offset of the first attribute.
                // Each attribute header then starts with its 32-bit type and its 32-bit total
                // length.
                int offset = BitConverter.ToUInt16(record, 0x14);

                // Stopping below 1020 keeps the 4-byte type read inside the 1024-byte record.
                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);

                    if (attrType == 0xFFFFFFFF)  // End marker
                        break;

                    // Only the presence of the list matters here; ParseAttributeList rescans the
                    // record later to decode it.
                    if (attrType == ATTR_ATTRIBUTE_LIST)
                    {
                        hasAttrList = true;
                        break;
                    }

                    // Move to next attribute
                    uint attrSize = BitConverter.ToUInt32(record, offset + 4);
                    // A zero length would loop forever, and a length running past the record would
                    // send the next read outside it, so either case ends the scan.
                    if (attrSize == 0 || attrSize > MFT_RECORD_SIZE || offset + attrSize > MFT_RECORD_SIZE)
                        break;

                    offset += (int)attrSize;
                }

                // Without a list, passing type 0 and a null name asks ParseAttributesInRecord to
                // take both the root and the allocation named $SDH from the base record.
                if (hasAttrList)
                {
                    // Parse attribute list to find $INDEX_ALLOCATION
                    var (indexAllocExtNum, _) = ParseAttributeList(record, rawMftData, ATTR_INDEX_ALLOCATION, "$SDH");

                    // Record number 0 is the not-found value from ParseAttributeList, so an
                    // allocation missing from the list is skipped and adds nothing.
                    if (indexAllocExtNum != 0)
                    {
                        byte[] extensionRecord = GetExtensionRecord(rawMftData, indexAllocExtNum);
                        // GetExtensionRecord returns null for a record outside the image or one
                        // without a FILE signature; that part is then skipped while the root
                        // lookup still runs.
                        if (extensionRecord != null)
                        {
                            var extEntries = ParseExtensionRecordForAttribute(extensionRecord, ATTR_INDEX_ALLOCATION, "$SDH", driveLetter, diskReader, bootSector);
                            entries.AddRange(extEntries);
                        }
                    }

                    // Also parse $INDEX_ROOT
                    var (indexRootExtNum, _) = ParseAttributeList(record, rawMftData, ATTR_INDEX_ROOT, "$SDH");
                    // A root absent from the list is searched for in the base record itself. This
                    // call filters for ATTR_INDEX_ROOT, so any allocation found there is ignored.
                    if (indexRootExtNum == 0)
                    {
                        // Index root might be in base record
                        var baseEntries = ParseAttributesInRecord(record, ATTR_INDEX_ROOT, "$SDH", driveLetter, diskReader, bootSector);
                        entries.AddRange(baseEntries);
                    }
                    else
                    {
                        byte[] extensionRecord = GetExtensionRecord(rawMftData, indexRootExtNum);
                        if (extensionRecord != null)
                        {
                            var extEntries = ParseExtensionRecordForAttribute(extensionRecord, ATTR_INDEX_ROOT, "$SDH", driveLetter, diskReader, bootSector);
                            entries.AddRange(extEntries);
                        }
                    }
                }
                else
                {
                    // No attribute list - parse attributes directly in this record
                    entries = ParseAttributesInRecord(record, 0, null, driveLetter, diskReader, bootSector);
                }
            }
            catch (Exception)
            {
                // Silently handle corrupt attribute lists
            }

            return entries;
        }

        /// <summary>
        /// Walks one record's attributes and parses each index root or index allocation whose name
        /// is $SDH, sending roots to ParseIndexRoot and allocations to ParseIndexAllocation. A
        /// nonzero targetAttrType restricts the walk to that one type, and 0 accepts both. Entries
        /// from several matching attributes are appended in record order.
        /// </summary>
        private List<SDHEntry> ParseAttributesInRecord(byte[] record, uint targetAttrType, string targetAttrName, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<SDHEntry>();

            try
            {
                int offset = BitConverter.ToUInt16(record, 0x14);

                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);

                    if (attrType == 0xFFFFFFFF)
                        break;

                    uint attrSize = BitConverter.ToUInt32(record, offset + 4);
                    if (attrSize == 0 || attrSize > MFT_RECORD_SIZE || offset + attrSize > MFT_RECORD_SIZE)
                        break;

                    // Check if this is INDEX_ROOT or INDEX_ALLOCATION
                    if (attrType == ATTR_INDEX_ROOT || attrType == ATTR_INDEX_ALLOCATION)
                    {
                        // Filtered-out attributes still need the size-based advance, which is done
                        // here because continue skips the advance at the end of the loop.
                        if (targetAttrType != 0 && attrType != targetAttrType)
                        {
                            offset += (int)attrSize;
                            continue;
                        }

                        // Get attribute name
                        byte nameLen = record[offset + 9];
                        // The byte at +9 is the name length in UTF-16 characters and the ushort at
                        // +10 is the name's offset from the attribute start, so a 4-character name
                        // spans 8 bytes.
                        ushort nameOff = BitConverter.ToUInt16(record, offset + 10);

                        // Unnamed attributes are skipped, and the bounds check keeps GetString
                        // inside the record.
                        if (nameLen > 0 && offset + nameOff + (nameLen * 2) <= record.Length)
                        {
                            string attrName = System.Text.Encoding.Unicode.GetString(record, offset + nameOff, nameLen * 2);
                            if (attrName == "$SDH")
                            {
                                if (targetAttrName != null && attrName != targetAttrName)
                                {
                                    offset += (int)attrSize;
                                    continue;
                                }

                                // ParseIndexRoot needs only the record bytes. The allocation path
                                // also needs the disk reader and boot sector because its INDX
                                // buffers live in clusters outside the MFT.
                                if (attrType == ATTR_INDEX_ROOT)
                                {
                                    var rootEntries = ParseIndexRoot(record, offset, driveLetter);
                                    entries.AddRange(rootEntries);
                                }
                                else if (attrType == ATTR_INDEX_ALLOCATION)
                                {
                                    var allocEntries = ParseIndexAllocation(record, offset, driveLetter, diskReader, bootSector);
                                    entries.AddRange(allocEntries);
                                }
                            }
                        }
                    }

                    offset += (int)attrSize;
                }
            }
            catch (Exception)
            {
                // Silently handle attribute parsing errors
            }

            return entries;
        }

        /// <summary>
        /// Extension records share the base record's attribute layout, so this reuses the same walk
        /// with an explicit type and name.
        /// </summary>
        private List<SDHEntry> ParseExtensionRecordForAttribute(byte[] extensionRecord, uint targetAttrType, string targetAttrName, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            return ParseAttributesInRecord(extensionRecord, targetAttrType, targetAttrName, driveLetter, diskReader, bootSector);
        }

        #endregion

        #region Index Root Parsing

        /// <summary>
        /// Reads the $SDH entries held directly in a resident index root. It returns an empty list
        /// when the attribute is flagged non-resident or the node header would fall outside the
        /// record. It stops at the first entry that fails to parse or carries the last-entry flag.
        /// </summary>
        private List<SDHEntry> ParseIndexRoot(byte[] record, int attrOffset, string driveLetter)
        {
            var entries = new List<SDHEntry>();

            try
            {
                // Check non-resident flag
                if (record[attrOffset + 0x08] != 0)
                    return entries;  // Index Root must be resident

                // The ushort at +0x14 of a resident attribute is the value offset, and the node
                // header sits 0x10 bytes into the value. Example: an attribute at 152 with value
                // offset 32 puts the node header at 152 + 32 + 16 = 200.
                ushort valOffset = BitConverter.ToUInt16(record, attrOffset + 0x14);
                int indexHeaderStart = attrOffset + valOffset + 0x10;

                if (indexHeaderStart + 16 > record.Length)
                    return entries;

                // INDEX_HEADER
                uint firstEntryOffset = BitConverter.ToUInt32(record, indexHeaderStart);
                uint totalEntrySize = BitConverter.ToUInt32(record, indexHeaderStart + 4);

                // The first-entry offset and the total size are both relative to the node header.
                // With the header at 200 and a first-entry offset of 16, parsing starts at 216.
                int entryOffset = indexHeaderStart + (int)firstEntryOffset;
                int endOffset = indexHeaderStart + (int)totalEntrySize;

                // Bounding by endOffset keeps parsing within the node's used bytes even when the
                // record has room after them.
                while (entryOffset < endOffset && entryOffset < record.Length)
                {
                    var entry = ParseSDHIndexEntry(record, entryOffset, driveLetter);
                    if (entry == null)
                        break;

                    entries.Add(entry);

                    // Move to next entry
                    if (entryOffset + 8 > record.Length)
                        break;

                    ushort entrySize = BitConverter.ToUInt16(record, entryOffset + 8);
                    // An entry shorter than 16 bytes cannot hold its own header, and a zero size
                    // would repeat the same entry forever, so either case stops the walk.
                    if (entrySize == 0 || entrySize < 16)
                        break;

                    entryOffset += entrySize;
                }
            }
            catch (Exception)
            {
                // Silently handle index root parsing errors
            }

            return entries;
        }

        /// <summary>
        /// Decodes one index entry. It has a 16-byte entry header whose ushort at +0x0C holds
        /// flags, an 8-byte key of hash and security ID at +0x10, and then the data from which the
        /// $SDS offset and length are taken. Returns null for the last-entry marker, a truncated
        /// header or any exception, and the callers treat null as the end of the node.
        /// </summary>
        private SDHEntry ParseSDHIndexEntry(byte[] data, int offset, string driveLetter)
        {
            try
            {
                // 24 bytes cover the entry header plus the 8-byte key.
                if (offset + 24 > data.Length)
                    return null;

                ushort flags = BitConverter.ToUInt16(data, offset + 0x0C);
                if ((flags & 0x02) != 0)  // LAST_ENTRY flag
                    return null;

                // SDH Index Key: Hash (4) + Security ID (4)
                int keyStart = offset + 0x10;
                if (keyStart + 8 > data.Length)
                    return null;

                uint hash = BitConverter.ToUInt32(data, keyStart);
                uint securityId = BitConverter.ToUInt32(data, keyStart + 4);

                // SDH Index Data (follows key)
                int dataStart = keyStart + 8;
                // When the 20-byte data area would run past the buffer, the entry is still
                // returned with SdsOffset and SdsLength set to 0, so callers keep the key even
                // without a location.
                if (dataStart + 20 > data.Length)
                {
                    // No sufficient data for index entry
                    return new SDHEntry
                    {
                        Hash = hash,
                        SecurityId = securityId,
                        SdsOffset = 0,
                        SdsLength = 0,
                        DriveLetter = driveLetter
                    };
                }

                // SDS offset at data + 8 (8 bytes), SDS length at data + 16 (4 bytes)
                ulong sdsOffset = BitConverter.ToUInt64(data, dataStart + 8);
                // The first 8 data bytes are skipped. Example: an entry at 64 has its key at 80
                // and its data at 88, so the SDS offset is read from 96 and the length from 104.
                uint sdsLength = BitConverter.ToUInt32(data, dataStart + 16);

                return new SDHEntry
                {
                    Hash = hash,
                    SecurityId = securityId,
                    SdsOffset = sdsOffset,
                    SdsLength = sdsLength,
                    DriveLetter = driveLetter
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region Index Allocation Parsing

        /// <summary>
        /// Reads every INDX buffer of a non-resident $SDH allocation from disk. The attribute's
        /// data runs locate its clusters, ReadDataFromRuns pulls the bytes into one array, and
        /// ParseINDXBuffers splits that array into buffers. A resident attribute, a zero size, no
        /// decodable runs or a failed read each give an empty list.
        /// </summary>
        private List<SDHEntry> ParseIndexAllocation(byte[] record, int attrOffset, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<SDHEntry>();

            try
            {
                // Check non-resident flag
                if (record[attrOffset + 0x08] == 0)
                    return entries;  // Index Allocation must be non-resident

                // For a non-resident attribute, the ushort at +0x20 is the offset of its mapping
                // pairs and the 64-bit value at +0x30 is taken as the number of bytes to read.
                ushort dataRunsOffset = BitConverter.ToUInt16(record, attrOffset + 0x20);
                long indexSize = BitConverter.ToInt64(record, attrOffset + 0x30);

                if (indexSize == 0)
                    return entries;

                // Parse data runs to get cluster locations
                long currentCluster = 0;
                // currentCluster starts at 0 because each run's cluster offset is relative to the
                // previous run's start, which makes the first run's offset its absolute cluster.
                var dataRuns = ParseDataRuns(record, attrOffset + dataRunsOffset, ref currentCluster);

                if (dataRuns.Count == 0)
                    return entries;

                // Read the entire $INDEX_ALLOCATION buffer
                byte[] indexData = ReadDataFromRuns(diskReader, dataRuns, bootSector, 0, indexSize);
                // ReadDataFromRuns returns null only when something inside it throws. Sparse runs
                // come back as zeros and are later skipped because they lack an INDX signature.
                if (indexData == null || indexData.Length == 0)
                    return entries;

                // Parse INDX buffers
                entries = ParseINDXBuffers(indexData, driveLetter);
            }
            catch (Exception)
            {
                // Silently handle index allocation parsing errors
            }

            return entries;
        }

        /// <summary>
        /// Splits index allocation data into fixed 4096-byte buffers and parses each one that
        /// carries the INDX signature. Example: 10000 bytes yields buffers at 0 and 4096; the 1808
        /// bytes from 8192 are dropped because a full buffer does not fit there.
        /// </summary>
        private List<SDHEntry> ParseINDXBuffers(byte[] data, string driveLetter)
        {
            var entries = new List<SDHEntry>();

            try
            {
                int offset = 0;
                int indexBufferSize = DEFAULT_INDEX_BUFFER_SIZE;

                while (offset + indexBufferSize <= data.Length)
                {
                    // Check if this is an INDX buffer
                    if (data[offset] == 'I' && data[offset+1] == 'N' && 
                        data[offset+2] == 'D' && data[offset+3] == 'X')
                    {
                        // Apply fixup to INDX buffer
                        byte[] indxBuffer = ApplyINDXFixup(data, offset, indexBufferSize);
                        // ApplyINDXFixup yields null only on an exception. In that case this
                        // buffer is skipped and the remaining buffers are still parsed.
                        if (indxBuffer != null)
                        {
                            var bufferEntries = ParseINDXBuffer(indxBuffer, driveLetter);
                            entries.AddRange(bufferEntries);
                        }
                    }

                    // A buffer without the signature, such as a zeroed sparse region, is still
                    // stepped over so that later buffers keep their alignment.
                    offset += indexBufferSize;
                }
            }
            catch (Exception)
            {
                // Silently handle INDX parsing errors
            }

            return entries;
        }

        /// <summary>
        /// Walks the entries of one fixed-up INDX buffer. The node header follows the 24-byte
        /// buffer header, and its first-entry offset and total size count from the node header
        /// rather than the buffer start. Example: a first-entry offset of 40 starts parsing at 24 +
        /// 40 = 64.
        /// </summary>
        private List<SDHEntry> ParseINDXBuffer(byte[] buffer, string driveLetter)
        {
            var entries = new List<SDHEntry>();

            try
            {
                // Skip INDEX_HEADER (24 bytes)
                int headerOffset = 24;

                // Node Header
                if (headerOffset + 16 > buffer.Length)
                    return entries;

                uint firstEntryOffset = BitConverter.ToUInt32(buffer, headerOffset + 0);
                uint totalEntrySize = BitConverter.ToUInt32(buffer, headerOffset + 4);

                int entryOffset = headerOffset + (int)firstEntryOffset;
                int endOffset = headerOffset + (int)totalEntrySize;

                while (entryOffset < endOffset && entryOffset < buffer.Length)
                {
                    var entry = ParseSDHIndexEntry(buffer, entryOffset, driveLetter);
                    if (entry == null)
                        break;

                    entries.Add(entry);

                    // Move to next entry
                    if (entryOffset + 8 > buffer.Length)
                        break;

                    ushort entrySize = BitConverter.ToUInt16(buffer, entryOffset + 8);
                    // Same stop rule as ParseIndexRoot: a size under 16 ends the walk instead of
                    // looping.
                    if (entrySize == 0 || entrySize < 16)
                        break;

                    entryOffset += entrySize;
                }
            }
            catch (Exception)
            {
                // Silently handle INDX buffer parsing errors
            }

            return entries;
        }

        #endregion

        #region Data Run Parsing

        /// <summary>
        /// Decodes NTFS mapping pairs starting at offset into absolute runs. Each pair begins with
        /// a header byte whose low nibble is the byte count of the run length and whose high nibble
        /// is the byte count of the signed cluster offset; both values are little-endian.
        /// currentCluster carries the running absolute cluster back to the caller. If an exception
        /// cuts decoding short, the runs decoded so far are still returned.
        /// </summary>
        private List<DataRun> ParseDataRuns(byte[] data, int offset, ref long currentCluster)
        {
            var runs = new List<DataRun>();

            try
            {
                while (offset < data.Length)
                {
                    byte header = data[offset];
                    // A zero header byte terminates the list.
                    if (header == 0)
                        break;

                    // Example: header 0x31 gives a 1-byte length and a 3-byte offset, so the bytes
                    // 31 08 00 10 00 decode to 8 clusters at offset 0x1000.
                    int lengthSize = header & 0x0F;
                    int offsetSize = (header >> 4) & 0x0F;

                    // A zero-byte length or a field wider than 8 bytes ends decoding. A zero-byte
                    // offset is allowed and marks a sparse run.
                    if (lengthSize == 0 || lengthSize > 8 || offsetSize > 8)
                        break;

                    offset++;

                    // Read length
                    long length = 0;
                    for (int i = 0; i < lengthSize; i++)
                        length |= ((long)data[offset + i]) << (i * 8);
                    offset += lengthSize;

                    // Sparse runs store -1 and leave currentCluster unchanged, so the next real
                    // run is still relative to the last allocated one.
                    if (offsetSize == 0)
                    {
                        // Sparse run
                        runs.Add(new DataRun { StartCluster = -1, ClusterCount = length });
                    }
                    else
                    {
                        // Read offset (signed)
                        long clusterOffset = 0;
                        for (int i = 0; i < offsetSize; i++)
                            clusterOffset |= ((long)data[offset + i]) << (i * 8);

                        // Sign extend if needed
                        if (offsetSize > 0 && (data[offset + offsetSize - 1] & 0x80) != 0)
                        {
                            // The high bit of the top byte marks a negative offset, so the
                            // remaining upper bytes are filled with 0xFF. Example: the 1-byte
                            // offset 0xF0 becomes -16, which moves 16 clusters back from the
                            // previous run.
                            for (int i = offsetSize; i < 8; i++)
                                clusterOffset |= ((long)0xFF) << (i * 8);
                        }

                        offset += offsetSize;

                        // Offsets accumulate: runs at +100 and then -16 start at clusters 100 and
                        // 84.
                        currentCluster += clusterOffset;
                        runs.Add(new DataRun { StartCluster = currentCluster, ClusterCount = length });
                    }
                }
            }
            catch (Exception)
            {
                // Silently handle data run parsing errors
            }

            return runs;
        }

        /// <summary>
        /// Copies bytesToRead bytes of a run-mapped stream, starting at startOffset within the
        /// stream, into a new array. Runs are walked in order while fileOffset tracks each run's
        /// start within the stream, and only the part of a run that overlaps the requested span is
        /// read. Sparse runs, and any tail the runs do not cover, stay as the zeros the new array
        /// already holds. Returns null when anything throws, including a negative size or an
        /// exception from the reader.
        /// </summary>
        private byte[] ReadDataFromRuns(RawDiskReader diskReader, List<DataRun> dataRuns, NTFSBootSector boot, long startOffset, long bytesToRead)
        {
            try
            {
                var result = new byte[bytesToRead];
                long bytesRead = 0;
                long fileOffset = 0;

                foreach (var run in dataRuns)
                {
                    // Example: a run of 2 clusters at 4096 bytes per cluster covers 8192 bytes of
                    // the stream.
                    long runBytes = run.ClusterCount * boot.BytesPerCluster;
                    long runEnd = fileOffset + runBytes;

                    // A run is read only if it overlaps the span from startOffset up to
                    // startOffset + bytesToRead.
                    if (runEnd > startOffset && fileOffset < startOffset + bytesToRead)
                    {
                        // With startOffset 0, as both callers pass, skipBytes is 0 for every run.
                        // readBytes clips the last run, so a single 8192-byte run with bytesToRead
                        // 6000 reads only 6000 bytes.
                        long skipBytes = Math.Max(fileOffset, startOffset) - fileOffset;
                        long readBytes = Math.Min(runEnd, startOffset + bytesToRead) - Math.Max(fileOffset, startOffset);

                        if (run.StartCluster == -1)
                        {
                            // Sparse run - already zeroed
                            bytesRead += readBytes;
                        }
                        else
                        {
                            // The physical byte position is the run's start cluster times
                            // BytesPerCluster plus the bytes skipped inside this run. Example:
                            // cluster 100 at 4096 bytes per cluster with 0 skipped reads from byte
                            // 409600.
                            long diskOffset = (run.StartCluster * boot.BytesPerCluster + skipBytes);
                            // Chunks are placed back to back at bytesRead, which advances by the
                            // length actually returned rather than the length requested.
                            byte[] chunk = diskReader.ReadBytes(diskOffset, (uint)readBytes);
                            Array.Copy(chunk, 0, result, bytesRead, chunk.Length);
                            bytesRead += chunk.Length;
                        }
                    }

                    fileOffset = runEnd;
                    // Runs after the requested span are not visited.
                    if (fileOffset >= startOffset + bytesToRead)
                        break;
                }

                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region Fixup Application

        /// <summary>
        /// Applies the same update-sequence fixup as ApplyFixup to a copy of one INDX buffer taken
        /// at offset in data. The header fields at 4 and 6 give the array's offset and entry count.
        /// The first array entry is the check value, and entry i replaces the last two bytes of
        /// 512-byte sector i. Returns the unpatched copy when the header is zero or out of range,
        /// and null only on an exception.
        /// </summary>
        private byte[] ApplyINDXFixup(byte[] data, int offset, int bufferSize)
        {
            try
            {
                byte[] buffer = new byte[bufferSize];
                Array.Copy(data, offset, buffer, 0, bufferSize);

                ushort fixupOffset = BitConverter.ToUInt16(buffer, 4);
                ushort fixupCount = BitConverter.ToUInt16(buffer, 6);

                if (fixupOffset == 0 || fixupCount <= 1 || fixupOffset + (fixupCount * 2) > bufferSize)
                    return buffer;

                ushort checkValue = BitConverter.ToUInt16(buffer, fixupOffset);
                int stride = 512;  // Standard sector-based fixup

                for (int i = 1; i < fixupCount; i++)
                {
                    // For a 4096-byte buffer with 9 entries, the tags sit at 510, 1022 and so on
                    // up to 4094.
                    int tagOffset = (i * stride) - 2;
                    if (tagOffset + 2 > bufferSize)
                        break;

                    // Only tags equal to the check value are restored; any other tag is left as
                    // read.
                    if (BitConverter.ToUInt16(buffer, tagOffset) == checkValue)
                        BitConverter.GetBytes(BitConverter.ToUInt16(buffer, fixupOffset + (i * 2))).CopyTo(buffer, tagOffset);
                }

                return buffer;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Locates record N at N × 1024 in rawMftData, checks its FILE signature and returns a
        /// fixed-up copy. Returns null when the record lies outside the image or lacks the
        /// signature. Example: record 37 starts at byte 37888.
        /// </summary>
        private byte[] GetExtensionRecord(byte[] rawMftData, ulong extensionRecordNumber)
        {
            try
            {
                long offset = (long)extensionRecordNumber * MFT_RECORD_SIZE;
                if (offset + MFT_RECORD_SIZE > rawMftData.Length)
                    return null;

                if (rawMftData[offset] != 'F' || rawMftData[offset+1] != 'I' ||
                    rawMftData[offset+2] != 'L' || rawMftData[offset+3] != 'E')
                    return null;

                // The int cast holds because the bounds check has already kept offset within the
                // array's length.
                return ApplyFixup(rawMftData, (int)offset, MFT_RECORD_SIZE);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the record number and sequence of the first attribute list entry with the given
        /// type and name, or of the one matchIndex matches after it, or (0, 0) when none matches,
        /// the list is non-resident, or parsing fails. Callers treat record number 0 as not found.
        /// </summary>
        private (ulong recordNumber, ushort sequence) ParseAttributeList(byte[] record, byte[] rawMftData, uint targetAttrType, string targetAttrName, int matchIndex = 0)
        {
            try
            {
                int offset = BitConverter.ToUInt16(record, 0x14);
                byte[] attrListData = null;

                // Rescans the base record for the list attribute, using the same bounds as
                // ParseSecureAttributes.
                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);
                    if (attrType == 0xFFFFFFFF)
                        break;

                    uint attrSize = BitConverter.ToUInt32(record, offset + 4);
                    if (attrSize == 0 || attrSize > MFT_RECORD_SIZE || offset + attrSize > MFT_RECORD_SIZE)
                        break;

                    if (attrType == ATTR_ATTRIBUTE_LIST)
                    {
                        // Found attribute list - read its data
                        if (record[offset + 8] == 0) // Resident
                        {
                            ushort valOffset = BitConverter.ToUInt16(record, offset + 0x14);
                            uint valLength = BitConverter.ToUInt32(record, offset + 0x10);
                            attrListData = new byte[valLength];
                            // For a resident attribute, the 32-bit value length sits at +0x10 and
                            // the value offset at +0x14. The list's bytes are copied out so that
                            // entries can be indexed from 0.
                            Array.Copy(record, offset + valOffset, attrListData, 0, valLength);
                        }
                        else
                        {
                            // Non-resident attribute lists are not supported
                            return (0, 0);
                        }
                        break;
                    }

                    offset += (int)attrSize;
                }

                if (attrListData == null)
                    return (0, 0);

                // Parse attribute list entries
                int entryOffset = 0;
                // 26 bytes reach through the ushort read at +24, which is the last field taken
                // from an entry.
                while (entryOffset + 26 <= attrListData.Length)
                {
                    uint entryAttrType = BitConverter.ToUInt32(attrListData, entryOffset);
                    ushort entryRecordLength = BitConverter.ToUInt16(attrListData, entryOffset + 4);
                    byte entryNameLength = attrListData[entryOffset + 6];
                    byte entryNameOffset = attrListData[entryOffset + 7];
                    // Only the low 48 bits of the 64-bit reference are the record number. Example:
                    // 0x0001000000000025 masks to 0x25, which is record 37.
                    ulong entryRecordNumber = BitConverter.ToUInt64(attrListData, entryOffset + 16);
                    ushort entrySequence = BitConverter.ToUInt16(attrListData, entryOffset + 24);

                    // Extract record number (lower 48 bits)
                    ulong recordNum = entryRecordNumber & 0x0000FFFFFFFFFFFF;

                    if (entryAttrType == targetAttrType && entryNameLength > 0 &&
                        entryOffset + entryNameOffset + (entryNameLength * 2) <= attrListData.Length)
                    {
                        // Check name
                        string attrName = System.Text.Encoding.Unicode.GetString(
                            attrListData, entryOffset + entryNameOffset, entryNameLength * 2);
                        bool nameMatches = attrName == targetAttrName;

                        // matchIndex counts down only on entries whose type and name both match,
                        // so matchIndex 1 skips the first matching entry and returns the second.
                        if (nameMatches && matchIndex-- == 0)
                            return (recordNum, entrySequence);
                    }

                    // Move to next entry
                    if (entryRecordLength == 0 || entryOffset + entryRecordLength > attrListData.Length)
                        break;

                    // A zero or overlong entry length ends the walk before this advance, so a bad
                    // length can neither loop nor read past the list.
                    entryOffset += entryRecordLength;
                }
            }
            catch (Exception)
            {
                // Silently handle attribute list parsing errors
            }

            return (0, 0);
        }

        /// <summary>
        /// Returns a patched copy of the recordSize bytes at offset. The ushort at 0x04 gives the
        /// update sequence array's offset and the one at 0x06 gives its entry count. A zero offset,
        /// a count of 1 or less, or an array reaching past the record returns the copy unpatched.
        /// Null comes back only on an exception, such as offset + recordSize exceeding data.
        /// </summary>
        private byte[] ApplyFixup(byte[] data, int offset, int recordSize)
        {
            try
            {
                byte[] record = new byte[recordSize];
                Array.Copy(data, offset, record, 0, recordSize);

                ushort fixupOffset = BitConverter.ToUInt16(record, 0x04);
                ushort fixupCount = BitConverter.ToUInt16(record, 0x06);

                if (fixupOffset == 0 || fixupCount <= 1 || fixupOffset + (fixupCount * 2) > recordSize)
                    return record;  // No fixup or invalid - return as-is

                // Array entry 0 is the value that occupies the last two bytes of every sector as
                // stored.
                ushort checkValue = BitConverter.ToUInt16(record, fixupOffset);
                int stride = 512;  // Standard sector-based fixup

                for (int i = 1; i < fixupCount; i++)
                {
                    // Example: a 1024-byte record with count 3 has tags at 510 and 1022, restored
                    // from array entries 1 and 2.
                    int tagOffset = (i * stride) - 2;
                    if (tagOffset + 2 > recordSize)
                        break;

                    if (BitConverter.ToUInt16(record, tagOffset) == checkValue)
                        BitConverter.GetBytes(BitConverter.ToUInt16(record, fixupOffset + (i * 2))).CopyTo(record, tagOffset);
                }

                return record;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region SDS Parsing

        /// <summary>
        /// Inspects the self-relative security descriptor at sdsOffset in an $SDS stream.
        /// isNullDacl reports a descriptor whose DACL-present flag is clear or whose DACL offset is
        /// 0, and trustTier comes from MapSidToTrustTier applied to the owner SID. Short data, a
        /// zero owner offset or a malformed SID yield UnownedOrNull. A null stream or an
        /// out-of-range offset yields (false, UnknownOwned).
        /// </summary>
        public (bool isNullDacl, string trustTier) ResolveSdsProfile(byte[] sdsData, ulong sdsOffset)
        {
            bool isNullDacl = false;
            string trustTier = "UnknownOwned";

            try
            {
                // sdsOffset is a byte position within sdsData. The cast to int below relies on
                // this check keeping it under the array length.
                if (sdsData == null || sdsOffset >= (ulong)sdsData.Length)
                    return (false, "UnknownOwned");

                // Skip the 20-byte SDS entry header to get to the self-relative security descriptor
                int sdOffset = (int)sdsOffset + 20;
                // 20 bytes cover the descriptor header up to and including the 32-bit DACL offset
                // at 16, the last header field read.
                if (sdOffset + 20 > sdsData.Length)
                    return (false, "UnknownOwned");

                // Check control flags at offset 2 for DACL_PRESENT flag
                ushort controlFlags = BitConverter.ToUInt16(sdsData, sdOffset + 2);
                bool daclPresent = (controlFlags & 0x0004) != 0;  // SE_DACL_PRESENT

                uint daclOffset = BitConverter.ToUInt32(sdsData, sdOffset + 16);
                // An exception after this point leaves isNullDacl as set here while trustTier
                // keeps its UnknownOwned default.
                if (!daclPresent || daclOffset == 0)
                {
                    isNullDacl = true;
                }

                // Get owner offset from header (at offset 4)
                uint ownerOffset = BitConverter.ToUInt32(sdsData, sdOffset + 4);
                // This first check needs only the 8-byte SID prefix; the sub-authority count is
                // verified once it has been read.
                if (ownerOffset == 0 || sdOffset + ownerOffset + 8 > sdsData.Length)
                {
                    trustTier = "UnownedOrNull";
                    return (isNullDacl, trustTier);
                }

                // Extract owner SID
                int ownerSidStart = sdOffset + (int)ownerOffset;

                // Simple SID parsing (first 8 bytes: revision + count + 6 bytes authority)
                byte revision = sdsData[ownerSidStart];
                byte subAuthCount = sdsData[ownerSidStart + 1];
                
                // Revision 0 or zero sub-authorities is treated as no owner, the same as a zero
                // owner offset.
                if (revision == 0 || subAuthCount == 0 || ownerSidStart + 8 + (subAuthCount * 4) > sdsData.Length)
                {
                    trustTier = "UnownedOrNull";
                    return (isNullDacl, trustTier);
                }

                // Extract authority (6 bytes at offset 2)
                byte[] authorityBytes = new byte[6];
                Array.Copy(sdsData, ownerSidStart + 2, authorityBytes, 0, 6);
                ulong authority = 0;
                // The 6-byte authority is big-endian, unlike the other fields read here: the bytes
                // 00 00 00 00 00 05 give 5.
                for (int i = 0; i < 6; i++)
                    authority = (authority << 8) | authorityBytes[i];

                // Sub-authorities (4 bytes each, starting at offset 8)
                uint[] subAuthorities = new uint[subAuthCount];
                // Sub-authorities are little-endian 32-bit values that follow the 8-byte prefix.
                for (int i = 0; i < subAuthCount; i++)
                    subAuthorities[i] = BitConverter.ToUInt32(sdsData, ownerSidStart + 8 + (i * 4));

                // Build SID string representation
                string sidString = $"S-{revision}-{authority}";
                // Example: revision 1, authority 5 and sub-authorities 32 and 544 build
                // S-1-5-32-544, which maps to AdminOwned.
                foreach (var subAuth in subAuthorities)
                    sidString += $"-{subAuth}";

                // Map well-known SIDs to trust tiers
                trustTier = MapSidToTrustTier(sidString);
            }
            catch (Exception)
            {
                // Silently handle SDS parsing errors
            }

            return (isNullDacl, trustTier);
        }
        
        /// <summary>
        /// Returns the $SDS stream of record 9 as one array. Returns null when the image is too
        /// short, record 9 lacks its FILE signature, no $SDS attribute is found or anything throws.
        /// With an attribute list, the first listed $SDS extent sizes the array and later extents
        /// are written into it. Without a list, or when the list names no usable extension record,
        /// the base record is searched instead.
        /// </summary>
        public byte[] ExtractSdsData(byte[] rawMftData, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            try
            {
                if (rawMftData == null || rawMftData.Length < 10 * MFT_RECORD_SIZE)
                    return null;
                
                // $Secure, which holds $SDS, is MFT record #9
                int secureOffset = 9 * MFT_RECORD_SIZE;
                
                if (rawMftData[secureOffset] != 'F' || rawMftData[secureOffset+1] != 'I' ||
                    rawMftData[secureOffset+2] != 'L' || rawMftData[secureOffset+3] != 'E')
                    return null;
                
                byte[] record = ApplyFixup(rawMftData, secureOffset, MFT_RECORD_SIZE);
                if (record == null)
                    return null;
                
                // Check for attribute list
                bool hasAttrList = false;
                // Same attribute walk as ParseSecureAttributes, used here only to detect an
                // attribute list.
                int offset = BitConverter.ToUInt16(record, 0x14);
                
                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);
                    if (attrType == 0xFFFFFFFF) break;
                    if (attrType == ATTR_ATTRIBUTE_LIST)
                    {
                        hasAttrList = true;
                        break;
                    }
                    
                    uint attrSize = BitConverter.ToUInt32(record, offset + 4);
                    if (attrSize == 0 || attrSize > MFT_RECORD_SIZE || offset + attrSize > MFT_RECORD_SIZE)
                        break;
                    
                    offset += (int)attrSize;
                }
                
                // If attribute list exists, find $SDS in extension records
                if (hasAttrList)
                {
                    // Record number 0 from ParseAttributeList means $SDS is not listed, and
                    // control falls through to the base record.
                    var (dataExtNum, _) = ParseAttributeList(record, rawMftData, ATTR_DATA, "$SDS");
                    if (dataExtNum != 0)
                    {
                        byte[] extensionRecord = GetExtensionRecord(rawMftData, dataExtNum);
                        if (extensionRecord != null)
                        {
                            // The first extent is read with no streamSoFar, so its array is sized
                            // by the attribute's full data size. Bytes beyond its own runs stay
                            // zero until later extents fill them.
                            byte[] sdsData = ExtractSdsFromRecord(extensionRecord, diskReader, bootSector);
                            // A $SDS split over several records has one list entry per extent, in
                            // VCN order, and each later extent fills its own span of the stream.
                            for (int extent = 1; sdsData != null; extent++)
                            {
                                // extent counts matching list entries, so the loop asks for the
                                // second, third and later $SDS entries until one is missing or its
                                // record cannot be loaded.
                                var (nextExtNum, _) = ParseAttributeList(record, rawMftData, ATTR_DATA, "$SDS", extent);
                                byte[] nextRecord = nextExtNum == 0 ? null : GetExtensionRecord(rawMftData, nextExtNum);
                                if (nextRecord == null)
                                    break;
                                // The return value is not needed here, because
                                // ExtractSdsFromRecord writes the extent straight into sdsData.
                                ExtractSdsFromRecord(nextRecord, diskReader, bootSector, sdsData);
                            }
                            // A null first extent is returned as is. The base record is tried only
                            // when no extension record was found.
                            return sdsData;
                        }
                    }
                }
                
                // If no attribute list or $SDS not in extension records, try base record
                return ExtractSdsFromRecord(record, diskReader, bootSector);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Finds the DATA attribute named $SDS in one record and returns its content. A resident
        /// value is copied out and returned on its own, whether or not streamSoFar is given. For a
        /// non-resident attribute without streamSoFar, dataSize bytes are read from its runs into a
        /// new array. With streamSoFar, the extent is copied into that array at its starting
        /// position and that same array is returned, even if the read failed. Returns null when no
        /// $SDS attribute is found or its size or runs are unusable.
        /// </summary>
        private byte[] ExtractSdsFromRecord(byte[] record, RawDiskReader diskReader, NTFSBootSector bootSector, byte[] streamSoFar = null)
        {
            try
            {
                int offset = BitConverter.ToUInt16(record, 0x14);
                
                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);
                    if (attrType == 0xFFFFFFFF) break;
                    
                    uint attrSize = BitConverter.ToUInt32(record, offset + 4);
                    if (attrSize == 0 || attrSize > MFT_RECORD_SIZE || offset + attrSize > MFT_RECORD_SIZE)
                        break;
                    
                    if (attrType == ATTR_DATA)  // Named DATA attribute - may be $SDS
                    {
                        // Check if it's $SDS by name
                        byte nameLen = record[offset + 9];
                        // Names are located as in ParseAttributesInRecord: the length in UTF-16
                        // characters at +9 and the offset from the attribute start at +10.
                        ushort nameOff = BitConverter.ToUInt16(record, offset + 10);
                        
                        if (nameLen > 0 && offset + nameOff + (nameLen * 2) <= record.Length)
                        {
                            string attrName = System.Text.Encoding.Unicode.GetString(
                                record, offset + nameOff, nameLen * 2);
                            if (attrName == "$SDS")  // Found $SDS DATA attribute
                            {
                                // Check if resident or non-resident
                                if (record[offset + 8] == 0)  // Resident
                                {
                                    ushort valOffset = BitConverter.ToUInt16(record, offset + 0x14);
                                    uint valLength = BitConverter.ToUInt32(record, offset + 0x10);
                                    
                                    byte[] sdsData = new byte[valLength];
                                    Array.Copy(record, offset + valOffset, sdsData, 0, valLength);
                                    return sdsData;
                                }
                                else  // Non-resident
                                {
                                    // Get data runs and read from disk
                                    ushort dataRunsOffset = BitConverter.ToUInt16(record, offset + 0x20);
                                    // The 64-bit value at +0x30 is the size used for a first or
                                    // only extent. The 64-bit value at +0x10 is the extent's
                                    // starting VCN, which is turned into a byte position in the
                                    // stream.
                                    long dataSize = BitConverter.ToInt64(record, offset + 0x30);
                                    // A later extent of a split $SDS has no size of its own: it is
                                    // read from its starting VCN to the end of streamSoFar.
                                    long extentStart = BitConverter.ToInt64(record, offset + 0x10) * bootSector.BytesPerCluster;
                                    // Example: a later extent starting at VCN 64 with 4096-byte
                                    // clusters begins at byte 262144, so in a 1048576-byte stream
                                    // it is read for 786432 bytes.
                                    if (streamSoFar != null)
                                        dataSize = streamSoFar.Length - extentStart;
                                    
                                    // A zero or negative size, including an extent that starts at
                                    // or past the end of streamSoFar, gives null.
                                    if (dataSize <= 0)
                                        return null;
                                    
                                    long currentCluster = 0;
                                    // Runs are decoded from this record alone, so their cluster
                                    // offsets chain from 0 within the extent.
                                    var dataRuns = ParseDataRuns(record, offset + dataRunsOffset, ref currentCluster);
                                    
                                    if (dataRuns.Count == 0)
                                        return null;
                                    
                                    // Reading starts at offset 0 of the extent's own runs, because
                                    // those runs map only this extent's clusters.
                                    byte[] extentData = ReadDataFromRuns(diskReader, dataRuns, bootSector, 0, dataSize);
                                    // dataSize was set to reach exactly the end of streamSoFar, so
                                    // the copy fills the stream from extentStart to its last byte.
                                    if (streamSoFar != null && extentData != null)
                                        Array.Copy(extentData, 0, streamSoFar, extentStart, dataSize);
                                    return streamSoFar ?? extentData;
                                }
                            }
                        }
                    }
                    
                    offset += (int)attrSize;
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Returns the tier of the first test that matches, in the order written. Single SIDs are
        /// compared as exact strings, and whole families are matched by prefix. A string that
        /// matches no test gives UnknownOwned, and a null or empty string gives UnownedOrNull.
        /// </summary>
        private string MapSidToTrustTier(string sidString)
        {
            if (string.IsNullOrEmpty(sidString))
                return "UnownedOrNull";
            
            // Well-known SIDs
            if (sidString == "S-1-5-18" || sidString == "S-1-5-19" || sidString == "S-1-5-20" || 
                sidString.StartsWith("S-1-5-80-"))  // SYSTEM, LOCAL SERVICE, NETWORK SERVICE, NT SERVICE
                return "SystemOwned";
            if (sidString == "S-1-5-32-544")  // BUILTIN\Administrators
                return "AdminOwned";
            // The prefix tests include the trailing hyphen, so S-1-5-21 on its own, with nothing
            // after it, matches none of them.
            if (sidString.StartsWith("S-1-5-21-") || sidString == "S-1-5-32-545" || 
                sidString == "S-1-3-0" || sidString == "S-1-3-1")  // Domain users, local users, creator owner, creator group
                return "UserOwned";
            if (sidString == "S-1-1-0")  // Everyone
                return "PublicOwned";
            
            // Default for unrecognized SIDs
            return "UnknownOwned";
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// One extent of a non-resident stream, produced by ParseDataRuns and consumed in order by
        /// ReadDataFromRuns.
        /// </summary>
        private class DataRun
        {
            /// <summary>
            /// Absolute cluster number, or -1 for a sparse run that ReadDataFromRuns leaves as
            /// zeros.
            /// </summary>
            public long StartCluster { get; set; }
            /// <summary>
            /// Length in clusters; ReadDataFromRuns multiplies it by BytesPerCluster to get bytes.
            /// </summary>
            public long ClusterCount { get; set; }
        }

        #endregion
    }
}
