/*
 * Reads the $ObjId system file's $O index straight from a raw copy of the MFT and from the volume,
 * turning each index entry into an ObjectIdEntry. ParseObjIdFile takes record 25 from the MFT
 * bytes and applies the update sequence fixup. It then either walks the record's own $O INDEX_ROOT
 * and INDEX_ALLOCATION attributes or, when an ATTRIBUTE_LIST is present, follows that list to
 * extension records and walks theirs. Resident index roots are parsed in place; allocation
 * attributes are resolved through their data runs, read from disk, cut into 4096-byte INDX
 * buffers, fixed up and parsed. Most stages catch their own exceptions and return what they have
 * collected, so bad data yields fewer entries rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VortexMFT.Models;
using VortexMFT.RawIO;

namespace VortexMFT.Parsers
{
    /// <summary>
    /// Parser for $Extend\$ObjId:$O index view - tracks distributed link tracking object IDs
    /// </summary>
    public class ObjIdParser
    {
        /// <summary>
        /// Record size is fixed at 1024 bytes. It is used to locate record N at N * 1024 in
        /// rawMftData, to size the fixup copy and to bound the attribute walks.
        /// </summary>
        private const int MFT_RECORD_SIZE = 1024;
        /// <summary>
        /// NTFS attribute type codes, compared with the 4-byte type at the start of each attribute
        /// header.
        /// </summary>
        private const uint ATTR_ATTRIBUTE_LIST = 0x20;
        private const uint ATTR_INDEX_ROOT = 0x90;
        private const uint ATTR_INDEX_ALLOCATION = 0xA0;
        /// <summary>
        /// Index buffers are taken to be 4096 bytes. ParseIndexBuffers steps through each run's
        /// bytes in slots of this size and ignores a trailing remainder shorter than one slot.
        /// </summary>
        private const int DEFAULT_INDEX_BUFFER_SIZE = 4096;

        /// <summary>
        /// Returns the object ID entries found. The list is empty when rawMftData is null, holds
        /// fewer than 26 records or lacks the FILE signature at record 25. driveLetter is copied
        /// onto every entry; diskReader and bootSector are used only for non-resident index
        /// allocation.
        /// </summary>
        public List<ObjectIdEntry> ParseObjIdFile(byte[] rawMftData, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<ObjectIdEntry>();

            try
            {
                // ObjId is entry 25 in $MFT
                if (rawMftData == null || rawMftData.Length < 26 * MFT_RECORD_SIZE)
                {
                    return entries;
                }

                // Record 25 starts at 25 * 1024 = 25600, and the length check above guarantees
                // that all 1024 bytes of it are present.
                int offset = 25 * MFT_RECORD_SIZE;
                if (rawMftData[offset] == 'F' && rawMftData[offset + 1] == 'I' &&
                    rawMftData[offset + 2] == 'L' && rawMftData[offset + 3] == 'E')
                {
                    // The fixup works on a copy, so rawMftData keeps its raw bytes and can still
                    // be read later for extension records.
                    byte[] record = ApplyFixup(rawMftData, offset, MFT_RECORD_SIZE);
                    if (record == null) return entries;

                    entries = ParseObjIdAttributes(record, rawMftData, driveLetter, diskReader, bootSector);
                }
            }
            catch (Exception)
            {
            }

            return entries;
        }

        /// <summary>
        /// Makes two passes over the fixed-up base record. The first pass only looks for an
        /// ATTRIBUTE_LIST; when one is found, the $O attributes are taken solely from the records
        /// that list names. Otherwise the second pass parses every $O index attribute in the base
        /// record itself.
        /// </summary>
        private List<ObjectIdEntry> ParseObjIdAttributes(byte[] record, byte[] rawMftData, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<ObjectIdEntry>();

            try
            {
                bool hasAttributeList = false;
                // Offset of the first attribute, read from the word at 0x14 of the record header.
                ushort firstAttrOffset = BitConverter.ToUInt16(record, 0x14);

                int offset = firstAttrOffset;
                // Stopping at 1020 keeps the 4-byte type read inside the record. The 0xFFFFFFFF
                // end marker, a zero length, or a length running past 1024 also ends the walk.
                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);
                    if (attrType == 0xFFFFFFFF) break;
                    if (attrType == ATTR_ATTRIBUTE_LIST) { hasAttributeList = true; break; }

                    uint attrLength = BitConverter.ToUInt32(record, offset + 4);
                    if (attrLength == 0 || offset + attrLength > MFT_RECORD_SIZE) break;
                    offset += (int)attrLength;
                }

                if (hasAttributeList)
                {
                    entries = ParseObjIdViaAttributeList(record, rawMftData, driveLetter, diskReader, bootSector);
                }
                else
                {
                    int scanOffset = firstAttrOffset;
                    while (scanOffset < 1020)
                    {
                        uint attrType = BitConverter.ToUInt32(record, scanOffset);
                        if (attrType == 0xFFFFFFFF) break;

                        uint attrLength = BitConverter.ToUInt32(record, scanOffset + 4);
                        if (attrLength == 0 || scanOffset + attrLength > MFT_RECORD_SIZE) break;

                        if (attrType == ATTR_INDEX_ROOT || attrType == ATTR_INDEX_ALLOCATION)
                        {
                            // In an attribute header the name length, counted in UTF-16
                            // characters, is the byte at 0x09 and the name offset is the word at
                            // 0x0A. Unnamed attributes are passed over, because only the index
                            // named $O is wanted.
                            byte nameLength = record[scanOffset + 0x09];
                            ushort nameOffset = BitConverter.ToUInt16(record, scanOffset + 0x0A);
                            if (nameLength > 0 && scanOffset + nameOffset + (nameLength * 2) <= record.Length)
                            {
                                string name = Encoding.Unicode.GetString(record, scanOffset + nameOffset, nameLength * 2);
                                if (name == "$O")
                                {
                                    // Both index attributes feed the same list, so the result
                                    // holds root entries in attribute order with allocation
                                    // entries.
                                    if (attrType == ATTR_INDEX_ROOT) entries.AddRange(ParseIndexRoot(record, scanOffset, driveLetter));
                                    else if (attrType == ATTR_INDEX_ALLOCATION) entries.AddRange(ParseIndexAllocation(record, scanOffset, driveLetter, diskReader, bootSector));
                                }
                            }
                        }
                        scanOffset += (int)attrLength;
                    }
                }
            }
            catch (Exception)
            {
            }

            return entries;
        }

        /// <summary>
        /// Finds the first ATTRIBUTE_LIST in the base record and passes its content on. Only a
        /// resident list is handled; a non-resident list, or one whose content overruns the record,
        /// yields no entries.
        /// </summary>
        private List<ObjectIdEntry> ParseObjIdViaAttributeList(byte[] baseRecord, byte[] rawMftData, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<ObjectIdEntry>();

            try
            {
                ushort firstAttrOffset = BitConverter.ToUInt16(baseRecord, 0x14);
                int offset = firstAttrOffset;
                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(baseRecord, offset);
                    if (attrType == 0xFFFFFFFF) break;
                    uint attrLength = BitConverter.ToUInt32(baseRecord, offset + 4);
                    if (attrLength == 0 || offset + attrLength > MFT_RECORD_SIZE) break;

                    if (attrType == ATTR_ATTRIBUTE_LIST)
                    {
                        byte nonResidentFlag = baseRecord[offset + 0x08];
                        byte[] attrListData = null;
                        if (nonResidentFlag == 0)
                        {
                            // For a resident attribute, the content length is the dword at 0x10
                            // and its offset is the word at 0x14, both relative to the attribute
                            // start.
                            ushort contentOffset = BitConverter.ToUInt16(baseRecord, offset + 0x14);
                            uint contentLength = BitConverter.ToUInt32(baseRecord, offset + 0x10);
                            int contentAbsOffset = offset + contentOffset;
                            if (contentAbsOffset + contentLength <= baseRecord.Length)
                            {
                                attrListData = new byte[contentLength];
                                // The content is copied out so that the list can be parsed with
                                // offsets starting at 0.
                                Array.Copy(baseRecord, contentAbsOffset, attrListData, 0, (int)contentLength);
                            }
                        }
                        if (attrListData == null) break;
                        entries.AddRange(ParseAttributeListForOIndex(attrListData, rawMftData, driveLetter, diskReader, bootSector));
                        break;
                    }
                    offset += (int)attrLength;
                }
            }
            catch (Exception)
            {
            }

            return entries;
        }

        /// <summary>
        /// Walks attribute list entries, each sized by the word at 0x04. For every $O index root or
        /// allocation entry, it loads the MFT record the entry points to and parses that record's
        /// $O attributes.
        /// </summary>
        private List<ObjectIdEntry> ParseAttributeListForOIndex(byte[] attrListData, byte[] rawMftData, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<ObjectIdEntry>();
            try
            {
                int offset = 0;
                // The bound leaves at least 0x18 bytes for the fixed part of an entry, so the
                // reads of the type, length, name fields and the 8-byte reference at 0x10 stay in
                // range.
                while (offset < attrListData.Length - 0x18)
                {
                    uint attrType = BitConverter.ToUInt32(attrListData, offset);
                    ushort recLen = BitConverter.ToUInt16(attrListData, offset + 0x04);
                    byte nameLength = attrListData[offset + 0x06];
                    byte nameOffset = attrListData[offset + 0x07];
                    if (recLen == 0 || offset + recLen > attrListData.Length) break;

                    if (attrType == ATTR_INDEX_ROOT || attrType == ATTR_INDEX_ALLOCATION)
                    {
                        // In attribute list entries the name offset is the byte at 0x07; the
                        // attribute id sits at 0x18.
                        if (nameLength > 0 && offset + nameOffset + (nameLength * 2) <= attrListData.Length)
                        {
                            string name = Encoding.Unicode.GetString(attrListData, offset + nameOffset, nameLength * 2);
                            if (name == "$O")
                            {
                                // The eight bytes at 0x10 are a file reference: the low 48 bits
                                // are the MFT entry number and the high 16 bits are a sequence
                                // number, which is not checked here. For example,
                                // 0x0005000000000040 gives entry 64, read from offset 64 * 1024 =
                                // 65536.
                                long childRef = BitConverter.ToInt64(attrListData, offset + 0x10);
                                long entryNum = childRef & 0x0000FFFFFFFFFFFFL;
                                // Entry 0 is skipped, and the record's start must fall inside
                                // rawMftData.
                                if (entryNum > 0 && entryNum * MFT_RECORD_SIZE < rawMftData.Length)
                                {
                                    int recOff = (int)(entryNum * MFT_RECORD_SIZE);
                                    byte[] extRecord = ApplyFixup(rawMftData, recOff, MFT_RECORD_SIZE);
                                    if (extRecord != null) entries.AddRange(ParseExtensionRecordForOIndex(extRecord, driveLetter, diskReader, bootSector));
                                }
                            }
                        }
                    }
                    offset += recLen;
                }
            }
            catch (Exception)
            {
            }
            return entries;
        }

        /// <summary>
        /// Runs the same attribute walk as the base-record pass in ParseObjIdAttributes, applied to
        /// an extension record. ATTRIBUTE_LIST attributes found here are not followed.
        /// </summary>
        private List<ObjectIdEntry> ParseExtensionRecordForOIndex(byte[] extRecord, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<ObjectIdEntry>();
            try
            {
                int offset = BitConverter.ToUInt16(extRecord, 0x14);
                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(extRecord, offset);
                    if (attrType == 0xFFFFFFFF) break;
                    uint attrLength = BitConverter.ToUInt32(extRecord, offset + 4);
                    if (attrLength == 0 || offset + attrLength > MFT_RECORD_SIZE) break;

                    if (attrType == ATTR_INDEX_ROOT || attrType == ATTR_INDEX_ALLOCATION)
                    {
                        byte nameLength = extRecord[offset + 0x09];
                        ushort nameOffset = BitConverter.ToUInt16(extRecord, offset + 0x0A);
                        if (nameLength > 0 && offset + nameOffset + (nameLength * 2) <= extRecord.Length)
                        {
                            string name = Encoding.Unicode.GetString(extRecord, offset + nameOffset, nameLength * 2);
                            if (name == "$O")
                            {
                                if (attrType == ATTR_INDEX_ROOT) entries.AddRange(ParseIndexRoot(extRecord, offset, driveLetter));
                                else if (attrType == ATTR_INDEX_ALLOCATION) entries.AddRange(ParseIndexAllocation(extRecord, offset, driveLetter, diskReader, bootSector));
                            }
                        }
                    }
                    offset += (int)attrLength;
                }
            }
            catch (Exception)
            {
            }
            return entries;
        }

        /// <summary>
        /// Parses a resident INDEX_ROOT. Its value starts with a 16-byte root header, followed by
        /// the index node header. The node header's first two dwords give the first-entry offset
        /// and the total size of the entries, both relative to that node header.
        /// </summary>
        private List<ObjectIdEntry> ParseIndexRoot(byte[] record, int attrOffset, string driveLetter)
        {
            var entries = new List<ObjectIdEntry>();
            try
            {
                ushort contentOffset = BitConverter.ToUInt16(record, attrOffset + 0x14);
                int indexRootOffset = attrOffset + contentOffset;
                if (indexRootOffset + 16 > record.Length) return entries;

                int indexHeaderOffset = indexRootOffset + 0x10;
                if (indexHeaderOffset + 8 > record.Length) return entries;

                uint firstEntryOffset = BitConverter.ToUInt32(record, indexHeaderOffset);
                uint totalEntriesSize = BitConverter.ToUInt32(record, indexHeaderOffset + 4);
                // Example: with the node header at 0x98, a first-entry offset of 0x10 and a total
                // size of 0x88, entries run from 0xA8 up to 0x120.
                int entriesStart = indexHeaderOffset + (int)firstEntryOffset;
                int entriesEnd = indexHeaderOffset + (int)totalEntriesSize;
                int currentOffset = entriesStart;

                while (currentOffset < entriesEnd && currentOffset < record.Length)
                {
                    // A null result ends the walk. That happens on the end-marker entry, on
                    // truncated data or on a parse error, and no entries after it are read.
                    var entry = ParseObjIdIndexEntry(record, currentOffset, driveLetter);
                    if (entry == null) break;
                    entries.Add(entry);

                    if (currentOffset + 8 > record.Length) break;
                    // Each entry's total length is the word at 0x08 of its header. A zero length
                    // would never advance the offset, so it stops the walk.
                    ushort entrySize = BitConverter.ToUInt16(record, currentOffset + 0x08);
                    if (entrySize == 0) break;
                    currentOffset += entrySize;
                }
            }
            catch (Exception)
            {
            }
            return entries;
        }

        /// <summary>
        /// Only a non-resident allocation is handled. Its run list begins at the offset stored in
        /// the word at 0x20 of the attribute header.
        /// </summary>
        private List<ObjectIdEntry> ParseIndexAllocation(byte[] record, int attrOffset, string driveLetter, RawDiskReader diskReader, NTFSBootSector bootSector)
        {
            var entries = new List<ObjectIdEntry>();
            try
            {
                byte nonResidentFlag = record[attrOffset + 0x08];
                if (nonResidentFlag != 1) return entries;

                ushort dataRunsOffset = BitConverter.ToUInt16(record, attrOffset + 0x20);
                int dataRunsStart = attrOffset + dataRunsOffset;
                if (dataRunsStart >= record.Length) return entries;

                var dataRuns = ParseDataRuns(record, dataRunsStart);
                foreach (var run in dataRuns)
                {
                    // Runs with LCN 0 are skipped. LCN and length are in clusters: with a
                    // BytesPerCluster of 4096, an LCN of 100 and a length of 2 read 8192 bytes
                    // starting at byte 409600.
                    if (run.LCN == 0) continue;
                    long diskOffset = run.LCN * bootSector.BytesPerCluster;
                    long totalBytes = run.Length * bootSector.BytesPerCluster;
                    // The whole run is read in one call. A null result skips only this run, and
                    // the next run is still tried.
                    byte[] indexData = diskReader.ReadBytes(diskOffset, (uint)totalBytes);
                    if (indexData == null) continue;

                    entries.AddRange(ParseIndexBuffers(indexData, driveLetter));
                }
            }
            catch (Exception)
            {
            }
            return entries;
        }

        /// <summary>
        /// Slices run data into 4096-byte slots and parses only the slots carrying the INDX
        /// signature, so unused slots are passed over. Each slot is fixed up on its own copy before
        /// parsing.
        /// </summary>
        private List<ObjectIdEntry> ParseIndexBuffers(byte[] data, string driveLetter)
        {
            var entries = new List<ObjectIdEntry>();
            try
            {
                for (int offset = 0; offset + DEFAULT_INDEX_BUFFER_SIZE <= data.Length; offset += DEFAULT_INDEX_BUFFER_SIZE)
                {
                    if (data[offset] == 'I' && data[offset + 1] == 'N' && data[offset + 2] == 'D' && data[offset + 3] == 'X')
                    {
                        byte[] indxRecord = ApplyFixupToIndexBuffer(data, offset, DEFAULT_INDEX_BUFFER_SIZE);
                        if (indxRecord == null) continue;
                        entries.AddRange(ParseIndexBuffer(indxRecord, driveLetter));
                    }
                }
            }
            catch (Exception)
            {
            }
            return entries;
        }

        /// <summary>
        /// In an INDX buffer the node header starts at 0x18, after the buffer header, and entry
        /// offsets are relative to it as in ParseIndexRoot. Example: a first-entry offset of 0x28
        /// puts the first entry at 0x40.
        /// </summary>
        private List<ObjectIdEntry> ParseIndexBuffer(byte[] buffer, string driveLetter)
        {
            var entries = new List<ObjectIdEntry>();
            try
            {
                int indexHeaderOffset = 0x18;
                if (indexHeaderOffset + 8 > buffer.Length) return entries;

                uint firstEntryOffset = BitConverter.ToUInt32(buffer, indexHeaderOffset);
                uint totalEntriesSize = BitConverter.ToUInt32(buffer, indexHeaderOffset + 4);
                int entriesStart = indexHeaderOffset + (int)firstEntryOffset;
                int entriesEnd = indexHeaderOffset + (int)totalEntriesSize;
                int currentOffset = entriesStart;

                while (currentOffset < entriesEnd && currentOffset < buffer.Length)
                {
                    var entry = ParseObjIdIndexEntry(buffer, currentOffset, driveLetter);
                    if (entry == null) break;
                    entries.Add(entry);

                    if (currentOffset + 8 > buffer.Length) break;
                    ushort entrySize = BitConverter.ToUInt16(buffer, currentOffset + 0x08);
                    if (entrySize == 0) break;
                    currentOffset += entrySize;
                }
            }
            catch (Exception)
            {
            }
            return entries;
        }

        /// <summary>
        /// Decodes one $O index entry: a 16-byte header, the 16-byte object ID as the key at 0x10,
        /// and the data right after the key. Returns null for the end-marker entry, for too little
        /// data or on any exception; callers treat null as the end of the node.
        /// </summary>
        private ObjectIdEntry ParseObjIdIndexEntry(byte[] data, int offset, string driveLetter)
        {
            try
            {
                // The 24 bytes cover the header and the start of the key; the key's full 16 bytes
                // are checked separately below.
                if (offset + 24 > data.Length) return null;

                // The data length at 0x02 of the index entry header gates how many of the
                // following fields are present.
                ushort dataLength = BitConverter.ToUInt16(data, offset + 0x02);
                ushort flags = BitConverter.ToUInt16(data, offset + 0x0C);
                // Flag 0x02 marks the last entry of a node, which carries no object ID.
                if ((flags & 0x02) != 0) return null;

                int keyOffset = offset + 0x10;
                if (keyOffset + 16 > data.Length) return null;

                byte[] objectIdBytes = new byte[16];
                Array.Copy(data, keyOffset, objectIdBytes, 0, 16);
                // The Guid constructor reads the first three fields little-endian, so the first
                // groups of the string show those bytes in reverse order.
                var entry = new ObjectIdEntry
                {
                    ObjectId = new Guid(objectIdBytes).ToString(),
                    DriveLetter = driveLetter
                };

                // Version 1 details come from the key itself, before any data field is read.
                ExtractV1UuidData(objectIdBytes, entry);

                int dataOffset = keyOffset + 16;
                // Each optional field is set only when dataLength reaches that field's end and the
                // bytes lie within the buffer. With dataLength 0x38 all four fields are filled;
                // with 0x08 only the file reference is.
                if (dataLength >= 0x08 && dataOffset + 8 <= data.Length)
                {
                    long fileRef = BitConverter.ToInt64(data, dataOffset);
                    entry.TargetFileReferenceNumber = fileRef;
                    // The low 48 bits are the target's MFT entry number and the high 16 bits its
                    // sequence number. For example, 0x0003000000001234 gives entry 0x1234 and
                    // sequence 3.
                    entry.TargetEntryNumber = fileRef & 0x0000FFFFFFFFFFFFL;
                    entry.TargetSequenceNumber = (int)((fileRef >> 48) & 0xFFFF);
                }

                if (dataLength >= 0x18 && dataOffset + 24 <= data.Length)
                {
                    byte[] birthVolumeIdBytes = new byte[16];
                    Array.Copy(data, dataOffset + 8, birthVolumeIdBytes, 0, 16);
                    entry.BirthVolumeId = new Guid(birthVolumeIdBytes).ToString();
                }

                if (dataLength >= 0x28 && dataOffset + 40 <= data.Length)
                {
                    byte[] birthObjIdBytes = new byte[16];
                    Array.Copy(data, dataOffset + 24, birthObjIdBytes, 0, 16);
                    entry.BirthObjectId = new Guid(birthObjIdBytes).ToString();
                }

                if (dataLength >= 0x38 && dataOffset + 56 <= data.Length)
                {
                    byte[] domainIdBytes = new byte[16];
                    Array.Copy(data, dataOffset + 40, domainIdBytes, 0, 16);
                    entry.DomainId = new Guid(domainIdBytes).ToString();
                }

                return entry;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Fills in the MAC address and timestamp only when the key is a version 1 UUID; other
        /// versions leave the entry untouched.
        /// </summary>
        private void ExtractV1UuidData(byte[] guidBytes, ObjectIdEntry entry)
        {
            try
            {
                // Byte 7 is the high byte of the little-endian time_hi_and_version field, so its
                // upper nibble is the UUID version.
                byte versionNibble = (byte)((guidBytes[7] >> 4) & 0x0F);
                if (versionNibble == 1)
                {
                    entry.IsV1Uuid = true;
                    // Bytes 10 to 15 are the node field, formatted as six colon-separated hex
                    // pairs such as 00:1A:2B:3C:4D:5E.
                    byte[] macBytes = guidBytes.Skip(10).Take(6).ToArray();
                    entry.ExtractedMacAddress = string.Join(":", macBytes.Select(b => b.ToString("X2")));

                    long low = BitConverter.ToUInt32(guidBytes, 0);
                    long mid = BitConverter.ToUInt16(guidBytes, 4);
                    long high = BitConverter.ToUInt16(guidBytes, 6) & 0x0FFF;
                    // The 60-bit time is rebuilt from time_low (bytes 0 to 3), time_mid (bytes 4
                    // to 5) and time_hi with its version bits masked off (bytes 6 to 7), giving a
                    // count of 100-nanosecond ticks.
                    long gregorianTicks = (high << 48) | (mid << 32) | low;
                    // Subtracting the constant moves the count onto the FILETIME base that
                    // FromFileTimeUtc expects. A negative result would fall before that base and
                    // is skipped; an out-of-range value is caught and leaves the timestamp unset.
                    long fileTime = gregorianTicks - 5748192000000000L;

                    if (fileTime >= 0)
                    {
                        try { entry.ExtractedTimestamp = DateTime.FromFileTimeUtc(fileTime); }
                        catch { }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decodes an NTFS run list into absolute cluster runs. In each header byte, the low nibble
        /// gives the byte count of the length and the high nibble the byte count of the signed LCN
        /// delta. Deltas accumulate, so each run's LCN is relative to the previous run. Example: 21
        /// 18 34 56 00 yields one run of 0x18 = 24 clusters at LCN 0x5634 = 22068. A run with no
        /// offset bytes keeps the previous LCN.
        /// </summary>
        private List<DataRun> ParseDataRuns(byte[] record, int offset)
        {
            var runs = new List<DataRun>();
            long currentLCN = 0;
            try
            {
                while (offset < record.Length)
                {
                    byte header = record[offset];
                    if (header == 0x00) break;

                    int lengthSize = header & 0x0F;
                    int offsetSize = (header >> 4) & 0x0F;
                    // A zero length size, or a run whose bytes pass the end of the record, ends
                    // the list, as does the 0x00 header above.
                    if (lengthSize == 0 || offset + 1 + lengthSize + offsetSize > record.Length) break;

                    long length = ReadVariableLengthInt(record, offset + 1, lengthSize);
                    long offsetChange = ReadVariableLengthInt(record, offset + 1 + lengthSize, offsetSize);
                    currentLCN += offsetChange;

                    runs.Add(new DataRun { Length = length, LCN = currentLCN });
                    offset += 1 + lengthSize + offsetSize;
                }
            }
            catch (Exception)
            {
            }
            return runs;
        }

        /// <summary>
        /// Reads 1 to 8 bytes little-endian and sign-extends from the top bit of the last byte.
        /// Example: FF 00 gives 255, while 00 FF gives -256. A zero length or a read past the array
        /// returns 0.
        /// </summary>
        private long ReadVariableLengthInt(byte[] data, int offset, int length)
        {
            if (length == 0 || offset + length > data.Length) return 0;
            long result = 0;
            bool isNegative = (data[offset + length - 1] & 0x80) != 0;
            for (int i = 0; i < length; i++)
            {
                result |= ((long)data[offset + i]) << (i * 8);
            }
            if (isNegative && length < 8)
            {
                for (int i = length; i < 8; i++) result |= ((long)0xFF) << (i * 8);
            }
            return result;
        }

        /// <summary>
        /// Returns a fixed-up copy of one record. The update sequence array, at the offset given by
        /// the word at 0x04, holds the sequence number first and then the saved last two bytes of
        /// each 512-byte sector. Wherever a sector end still holds that sequence number, the saved
        /// bytes are put back. A missing or oversized array returns the copy unchanged; a copy
        /// running past the end of data returns null.
        /// </summary>
        private byte[] ApplyFixup(byte[] data, int offset, int recordSize)
        {
            try
            {
                byte[] record = new byte[recordSize];
                Array.Copy(data, offset, record, 0, recordSize);

                ushort usaOffset = BitConverter.ToUInt16(record, 4);
                ushort usaCount = BitConverter.ToUInt16(record, 6);
                if (usaOffset == 0 || usaCount <= 1 || usaOffset + (usaCount * 2) > recordSize) return record;

                ushort usn = BitConverter.ToUInt16(record, usaOffset);
                for (int i = 1; i < usaCount; i++)
                {
                    // For i = 1 the sector end is bytes 510 and 511, and for i = 2 it is bytes
                    // 1022 and 1023. A sector end that does not match the sequence number is left
                    // as it is.
                    int sectorEnd = (i * 512) - 2;
                    if (sectorEnd + 2 > recordSize) break;
                    if (BitConverter.ToUInt16(record, sectorEnd) == usn)
                    {
                        BitConverter.GetBytes(BitConverter.ToUInt16(record, usaOffset + (i * 2))).CopyTo(record, sectorEnd);
                    }
                }
                return record;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies the same fixup as ApplyFixup to one INDX buffer. With usaCount 9, array entries
        /// 1 to 8 restore the ends of the eight 512-byte sectors in a 4096-byte buffer.
        /// </summary>
        private byte[] ApplyFixupToIndexBuffer(byte[] data, int offset, int bufferSize)
        {
            try
            {
                byte[] buffer = new byte[bufferSize];
                Array.Copy(data, offset, buffer, 0, bufferSize);

                ushort usaOffset = BitConverter.ToUInt16(buffer, 0x04);
                ushort usaCount = BitConverter.ToUInt16(buffer, 0x06);
                if (usaOffset == 0 || usaCount <= 1 || usaOffset + (usaCount * 2) > bufferSize) return buffer;

                ushort usn = BitConverter.ToUInt16(buffer, usaOffset);
                for (int i = 1; i < usaCount; i++)
                {
                    int sectorEnd = (i * 512) - 2;
                    if (sectorEnd + 2 > bufferSize) break;
                    if (BitConverter.ToUInt16(buffer, sectorEnd) == usn)
                    {
                        BitConverter.GetBytes(BitConverter.ToUInt16(buffer, usaOffset + (i * 2))).CopyTo(buffer, sectorEnd);
                    }
                }
                return buffer;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A run of Length clusters starting at absolute cluster LCN, as built by ParseDataRuns.
        /// </summary>
        private class DataRun
        {
            public long Length { get; set; }
            public long LCN { get; set; }
        }
    }
}
