using VortexMFT.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VortexMFT.Parsers
{
    /// <summary>
    /// Parses $MFT raw file records for comprehensive file metadata
    /// Extracts $STANDARD_INFORMATION, $FILE_NAME, and $DATA attributes
    /// </summary>
    public class MFTParser
    {
        /// <summary>
        /// Records are always taken as 1024 bytes here. The volume's own record size is not used.
        /// </summary>
        private const int MFT_RECORD_SIZE = 1024;

        /// <summary>
        /// Parse MFT records from raw byte data
        /// </summary>
        public List<MFTEntry> ParseMFTData(byte[] rawData, string driveLetter)
        {
            var entries = new List<MFTEntry>();

            try
            {
                if (rawData == null || rawData.Length == 0)
                    return entries;

                // A trailing partial record is ignored. The index i becomes the EntryNumber, so
                // rawData is expected to start at record 0 and be continuous.
                int recordCount = rawData.Length / MFT_RECORD_SIZE;

                for (int i = 0; i < recordCount; i++)
                {
                    int offset = i * MFT_RECORD_SIZE;

                    if (offset + MFT_RECORD_SIZE > rawData.Length)
                        break;

                    // Check if this is a valid file record
                    if (rawData[offset] != 'F' || rawData[offset + 1] != 'I' ||
                        rawData[offset + 2] != 'L' || rawData[offset + 3] != 'E')
                        continue;

                    var entry = ParseMFTRecord(rawData, offset, i, driveLetter);
                    // Records with no resolved file name, such as those without a resident
                    // $FILE_NAME, are left out. This means their paths and lookups are never
                    // available.
                    if (entry != null && !string.IsNullOrEmpty(entry.FileName))
                    {
                        entries.Add(entry);
                    }
                }

                // After parsing all records, build parent paths
                BuildParentPaths(entries);
            }
            catch (Exception)
            {
                // Handle error silently or log it
            }

            return entries;
        }

        /// <summary>
        /// Parse a single MFT record
        /// </summary>
        private MFTEntry ParseMFTRecord(byte[] data, int offset, int recordNumber, string driveLetter)
        {
            try
            {
                // Apply fixup array corrections
                byte[] fixedData = ApplyFixup(data, offset, MFT_RECORD_SIZE);
                if (fixedData == null)
                    return null;

                var entry = new MFTEntry
                {
                    EntryNumber = recordNumber,
                    DriveLetter = driveLetter
                };

                // Parse record header
                entry.SequenceNumber = BitConverter.ToUInt16(fixedData, 0x10);
                ushort usaOffset = BitConverter.ToUInt16(fixedData, 0x04);
                if (usaOffset < MFT_RECORD_SIZE)
                    entry.UpdateSequenceNumber = BitConverter.ToUInt16(fixedData, usaOffset);
                entry.LogfileSequenceNumber = BitConverter.ToInt64(fixedData, 0x08);

                // Parse flags
                ushort flags = BitConverter.ToUInt16(fixedData, 0x16);
                // In-use is bit 0x0001, so any record with that bit clear is reported as deleted.
                entry.IsDeleted = (flags & 0x0001) == 0;
                entry.IsDirectory = (flags & 0x0002) != 0;

                // Parse attributes
                int attributeOffset = BitConverter.ToUInt16(fixedData, 0x14);

                while (true)
                {
                    if (attributeOffset >= MFT_RECORD_SIZE)
                        break;

                    uint attributeType = BitConverter.ToUInt32(fixedData, attributeOffset);
                    if (attributeType == 0xFFFFFFFF)
                        break;

                    uint attributeLength = BitConverter.ToUInt32(fixedData, attributeOffset + 0x04);
                    // Stops at any attribute length that is zero or goes past the record, so a
                    // corrupt record cannot loop or read past the buffer.
                    if (attributeLength == 0 || attributeLength > MFT_RECORD_SIZE || (attributeOffset + attributeLength > MFT_RECORD_SIZE))
                        break;

                    // Parse different attribute types
                    switch (attributeType)
                    {
                        case 0x10: // $STANDARD_INFORMATION
                            ParseStandardInformation(fixedData, attributeOffset, entry);
                            break;
                        case 0x30: // $FILE_NAME
                            ParseFileName(fixedData, attributeOffset, entry);
                            break;
                        case 0x80: // $DATA
                            ParseDataAttribute(fixedData, attributeOffset, entry);
                            break;
                    }

                    attributeOffset += (int)attributeLength;
                }

                return entry.FileName != null ? entry : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Apply fixup array corrections to MFT record
        /// </summary>
        private byte[] ApplyFixup(byte[] data, int offset, int recordSize)
        {
            try
            {
                byte[] recordBuffer = new byte[recordSize];
                Array.Copy(data, offset, recordBuffer, 0, recordSize);

                ushort fixupArrayOffset = BitConverter.ToUInt16(recordBuffer, 0x04);
                ushort fixupArraySize = BitConverter.ToUInt16(recordBuffer, 0x06);

                if (fixupArrayOffset == 0 || fixupArraySize <= 1 ||
                    fixupArrayOffset + (fixupArraySize * 2) > recordSize)
                    return recordBuffer;

                ushort usa0 = BitConverter.ToUInt16(recordBuffer, fixupArrayOffset);
                int sectorSize = 512; // Standard sector size

                for (int i = 1; i < fixupArraySize; i++)
                {
                    int sectorEnd = (i * sectorSize) - 2;
                    if (sectorEnd + 2 > recordSize)
                        break;

                    ushort checkValue = BitConverter.ToUInt16(recordBuffer, sectorEnd);
                    if (checkValue == usa0)
                    {
                        ushort usaValue = BitConverter.ToUInt16(recordBuffer,
                            fixupArrayOffset + (i * 2));
                        BitConverter.GetBytes(usaValue).CopyTo(recordBuffer, sectorEnd);
                    }
                }

                return recordBuffer;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parse $STANDARD_INFORMATION attribute
        /// </summary>
        private void ParseStandardInformation(byte[] data, int attrOffset, MFTEntry entry)
        {
            try
            {
                byte nonResidentFlag = data[attrOffset + 0x08];
                if (nonResidentFlag != 0)
                    return;

                ushort valueOffset = BitConverter.ToUInt16(data, attrOffset + 0x14);
                // Offset 0x14 holds where the resident value starts, measured from the attribute.
                // The $SI value holds four FILETIMEs (created, modified, record change, accessed)
                // and then flags at 0x20.
                int contentOffset = attrOffset + valueOffset;

                if (contentOffset + 0x20 <= data.Length)
                {
                    // FILETIME for $SI
                    entry.Created0x10 = FileTimeToDateTime(
                        BitConverter.ToInt64(data, contentOffset));
                    entry.LastModified0x10 = FileTimeToDateTime(
                        BitConverter.ToInt64(data, contentOffset + 0x08));
                    entry.LastRecordChange0x10 = FileTimeToDateTime(
                        BitConverter.ToInt64(data, contentOffset + 0x10));
                    entry.LastAccess0x10 = FileTimeToDateTime(
                        BitConverter.ToInt64(data, contentOffset + 0x18));

                    // Parse $SI flags
                    if (contentOffset + 0x24 <= data.Length)
                    {
                        entry.SiFlags = BitConverter.ToUInt32(data, contentOffset + 0x20);
                        // The flags are also stored as eight hex digits. For example, 0x20 gives
                        // "00000020".
                        entry.FileAttributes = entry.SiFlags.ToString("X8");

                        // Decode flag meanings
                        var flagTexts = new List<string>();
                        if ((entry.SiFlags & 0x0001) != 0) flagTexts.Add("ReadOnly");
                        if ((entry.SiFlags & 0x0002) != 0) flagTexts.Add("Hidden");
                        if ((entry.SiFlags & 0x0004) != 0) flagTexts.Add("System");
                        if ((entry.SiFlags & 0x0010) != 0) flagTexts.Add("Directory");
                        if ((entry.SiFlags & 0x0020) != 0) flagTexts.Add("Archive");
                        if ((entry.SiFlags & 0x0040) != 0) flagTexts.Add("Device");
                        if ((entry.SiFlags & 0x0080) != 0) flagTexts.Add("Normal");
                        if ((entry.SiFlags & 0x0100) != 0) flagTexts.Add("Temporary");
                        if ((entry.SiFlags & 0x0200) != 0) flagTexts.Add("Sparse");
                        if ((entry.SiFlags & 0x0400) != 0) flagTexts.Add("ReparsePoint");
                        if ((entry.SiFlags & 0x0800) != 0) flagTexts.Add("Compressed");
                        if ((entry.SiFlags & 0x1000) != 0) flagTexts.Add("Offline");
                        if ((entry.SiFlags & 0x2000) != 0) flagTexts.Add("NotContentIndexed");
                        if ((entry.SiFlags & 0x4000) != 0) flagTexts.Add("Encrypted");

                        entry.SiFlagsText = string.Join("|", flagTexts);
                    }

                    // Parse $SECURITY_DESCRIPTOR reference
                    if (contentOffset + 0x38 <= data.Length)
                    {
                        entry.SecurityId = BitConverter.ToUInt32(data, contentOffset + 0x34);
                    }
                }
            }
            catch (Exception)
            {
                // Continue processing on error
            }
        }

        /// <summary>
        /// Parse $FILE_NAME attribute
        /// </summary>
        private void ParseFileName(byte[] data, int attrOffset, MFTEntry entry)
        {
            try
            {
                byte nonResidentFlag = data[attrOffset + 0x08];
                if (nonResidentFlag != 0)
                    return;

                ushort valueOffset = BitConverter.ToUInt16(data, attrOffset + 0x14);
                int contentOffset = attrOffset + valueOffset;

                if (contentOffset + 0x08 <= data.Length)
                {
                    // Parent directory reference
                    long parentRef = BitConverter.ToInt64(data, contentOffset);
                    entry.ParentEntryNumber = parentRef & 0xFFFFFFFFFFFF;
                    // The top 16 bits of the parent reference are its sequence number. BuildPath
                    // uses it with the number to pick the matching directory version.
                    entry.ParentSequenceNumber = (parentRef >> 48) & 0xFFFF;
                }

                if (contentOffset + 0x42 <= data.Length)
                {
                    byte nameLength = data[contentOffset + 0x40];
                    byte namespaceType = data[contentOffset + 0x41];

                    if (contentOffset + 0x42 + (nameLength * 2) <= data.Length)
                    {
                        string fileName = Encoding.Unicode.GetString(
                            data, contentOffset + 0x42, nameLength * 2);

                        // A DOS (8.3) short name is only used when no other name is known yet
                        bool isShortName = namespaceType == 2;

                        // A DOS name (namespace 2) is used only when no name exists yet. Any other
                        // namespace replaces what is there, so the last non-DOS $FILE_NAME wins.
                        // The $FN timestamps are taken from the same attribute as the chosen name.
                        if (string.IsNullOrEmpty(entry.FileName) || !isShortName)
                        {
                            entry.FileName = fileName;

                            // Split filename and extension
                            int dotIndex = fileName.LastIndexOf('.');
                            // A trailing dot or no dot at all leaves Extension unset. A leading
                            // dot, as in ".gitignore", gives the extension "gitignore".
                            if (dotIndex >= 0 && dotIndex < fileName.Length - 1)
                            {
                                entry.Extension = fileName.Substring(dotIndex + 1);
                            }

                            // Parse $FN timestamps
                            entry.Created0x30 = FileTimeToDateTime(
                                BitConverter.ToInt64(data, contentOffset + 0x08));
                            entry.LastModified0x30 = FileTimeToDateTime(
                                BitConverter.ToInt64(data, contentOffset + 0x10));
                            entry.LastRecordChange0x30 = FileTimeToDateTime(
                                BitConverter.ToInt64(data, contentOffset + 0x18));
                            entry.LastAccess0x30 = FileTimeToDateTime(
                                BitConverter.ToInt64(data, contentOffset + 0x20));
                        }
                    }
                }

                // Detect potential timestomping indicators
                if (entry.Created0x10.HasValue && entry.Created0x30.HasValue)
                {
                    entry.SILessThanFN = (entry.Created0x10.Value < entry.Created0x30.Value ||
                        (entry.LastModified0x10.HasValue && entry.LastModified0x30.HasValue &&
                         entry.LastModified0x10.Value < entry.LastModified0x30.Value));
                }
            }
            catch (Exception)
            {
                // Continue processing on error
            }
        }

        /// <summary>
        /// Parse $DATA attribute (simplified)
        /// </summary>
        private void ParseDataAttribute(byte[] data, int attrOffset, MFTEntry entry)
        {
            try
            {
                // Check if this is a named data stream (ADS)
                byte nonResidentFlag = data[attrOffset + 0x08];
                byte nameLength = data[attrOffset + 0x09];
                ushort nameOffset = BitConverter.ToUInt16(data, attrOffset + 0x0A);

                string streamName = string.Empty;
                // Only named streams that fit inside the buffer are decoded. A name that cannot be
                // read is treated as the unnamed primary stream.
                if (nameLength > 0 && nameOffset > 0 && (attrOffset + nameOffset + nameLength * 2 <= data.Length))
                {
                    streamName = Encoding.Unicode.GetString(data, attrOffset + nameOffset, nameLength * 2);
                }

                // If it's the Zone.Identifier Alternate Data Stream
                if (!string.IsNullOrEmpty(streamName) && streamName.Equals("Zone.Identifier", StringComparison.OrdinalIgnoreCase))
                {
                    // Nonresident Zone.Identifier streams are not read, so ZoneIdContents stays
                    // unset for them.
                    if (nonResidentFlag == 0)
                    {
                        // Resident ADS (data is stored directly in the MFT record)
                        ushort contentOffsetToValue = BitConverter.ToUInt16(data, attrOffset + 0x14);
                        uint valueLength = BitConverter.ToUInt32(data, attrOffset + 0x10);

                        int contentStart = attrOffset + contentOffsetToValue;
                        if (contentStart < data.Length && valueLength > 0)
                        {
                            uint safeLen = Math.Min(valueLength, (uint)(data.Length - contentStart));
                            byte[] adsContent = new byte[safeLen];
                            Array.Copy(data, contentStart, adsContent, 0, safeLen);
                            
                            // Zone.Identifier is typically UTF-8 or ANSI, e.g. "[ZoneTransfer]\r\nZoneId=3\r\n"
                            entry.ZoneIdContents = Encoding.UTF8.GetString(adsContent).Trim('\0');
                        }
                    }
                }
                else if (string.IsNullOrEmpty(streamName))
                {
                    // Parse primary data stream (only for primary data, not attribute lists etc.)
                    if (nonResidentFlag == 0)
                    {
                        // Resident file
                        uint dataSize = BitConverter.ToUInt32(data, attrOffset + 0x10);
                        entry.FileSize = dataSize;
                    }
                    else
                    {
                        // Non-resident file
                        if (attrOffset + 0x38 <= data.Length)
                        {
                            // For nonresident data, the real size at +0x30 is used. Allocated size
                            // and valid length are not used.
                            long dataSize = BitConverter.ToInt64(data, attrOffset + 0x30);
                            entry.FileSize = dataSize;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Continue processing on error
            }
        }

        /// <summary>
        /// Convert Windows FILETIME (100-nanosecond intervals since 1601) to DateTime
        /// </summary>
        private DateTime? FileTimeToDateTime(long fileTime)
        {
            try
            {
                // A FILETIME of 0 means the value is not set. Values outside the range DateTime
                // can hold throw, and those also give null.
                if (fileTime == 0)
                    return null;
                return DateTime.FromFileTimeUtc(fileTime);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Build parent directory paths for all entries
        /// </summary>
        private void BuildParentPaths(List<MFTEntry> entries)
        {
            try
            {
                var entryDict = new Dictionary<long, MFTEntry>();
                
                // Use a composite key of EntryNumber and SequenceNumber to uniquely identify files
                // This prevents "ghost directory" issues where a parent reference points to a deleted directory
                // that has the same Entry Number as a currently active directory.

                foreach (var entry in entries)
                {
                    // The key puts the sequence number in the top 16 bits above the 48-bit record
                    // number, matching the layout of parent references. The first entry with a
                    // given key is kept.
                    long compositeKey = entry.EntryNumber | ((long)entry.SequenceNumber << 48);
                    if (!entryDict.ContainsKey(compositeKey))
                    {
                        entryDict[compositeKey] = entry;
                    }
                }

                var pathCache = new Dictionary<long, string>();

                foreach (var entry in entries)
                {
                    string path = BuildPath(entry, entryDict, pathCache);
                    if (!string.IsNullOrEmpty(path))
                    {
                        string dl = entry.DriveLetter ?? "";
                        if (!string.IsNullOrEmpty(dl))
                        {
                            // The drive letter is simply placed in front of the path. For example,
                            // "C:" and "\Users" give "C:\Users", and a root parent gives "C:\".
                            entry.ParentPath = dl + path;
                        }
                        else
                        {
                            entry.ParentPath = path;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Continue on error
            }
        }

        /// <summary>
        /// Builds the folder path of an entry's parent by walking parent references up to record 5,
        /// the root. The result is cached under the parent's key, so siblings share one walk. The
        /// walk stops at a cycle, a depth of 100, or a parent that cannot be found, and returns the
        /// part built so far. A parent of record 0 gives an empty string.
        /// </summary>
        private string BuildPath(MFTEntry entry, Dictionary<long, MFTEntry> entryDict,
            Dictionary<long, string> pathCache)
        {
            try
            {
                // The immediate parent's composite key
                long parentCompositeKey = entry.ParentEntryNumber | ((long)entry.ParentSequenceNumber << 48);
                long parentEntryNum = entry.ParentEntryNumber;

                // MFT Entry 5 is the absolute NTFS root (\)
                if (parentEntryNum == 5)
                    return "\\";

                // Invalid parent
                if (parentEntryNum == 0)
                    return string.Empty;

                // Check cache using the immediate Composite Key
                if (pathCache.TryGetValue(parentCompositeKey, out string cachedPath))
                    return cachedPath;

                // Build the path backwards recursively
                var pathSegments = new List<string>();
                var visitedKeys = new HashSet<long>();
                long currentCompositeKey = parentCompositeKey;
                int maxDepth = 100;
                int depth = 0;

                // Stopping at record number 5, whatever its sequence, means the root is never
                // added as a named segment.
                while (currentCompositeKey != 0 && (currentCompositeKey & 0xFFFFFFFFFFFF) != 5 && depth < maxDepth)
                {
                    if (visitedKeys.Contains(currentCompositeKey))
                        break; // Cycle detected

                    visitedKeys.Add(currentCompositeKey);

                    // Check if we found a cached path for an intermediate parent
                    if (pathCache.TryGetValue(currentCompositeKey, out string intermediatePath))
                    {
                        // A cached value is a full path that starts with "\", or empty for an
                        // ancestor that could not be resolved. The leading slash is removed so the
                        // final join does not double it, and an empty value adds no segment.
                        if (intermediatePath != "\\" && intermediatePath != string.Empty) // It's not the root
                        {
                            // Intermediate paths are already normalized without trailing slashes
                            pathSegments.Insert(0, intermediatePath.TrimStart('\\'));
                        }
                        break; // Stop walking, we have the rest of the path
                    }

                    // Look up the specific directory using the Composite Key
                    if (!entryDict.TryGetValue(currentCompositeKey, out MFTEntry currentParent))
                        break;

                    if (!string.IsNullOrEmpty(currentParent.FileName))
                    {
                        pathSegments.Insert(0, currentParent.FileName);
                    }

                    // Move to the next parent up the tree
                    currentCompositeKey = currentParent.ParentEntryNumber | ((long)currentParent.ParentSequenceNumber << 48);
                    depth++;
                }

                // Never ends with a backslash (unless it's just the root "\")
                string resultPath = pathSegments.Count > 0
                    ? "\\" + string.Join("\\", pathSegments)
                    : string.Empty;

                // Cache the result for this specific Composite Key
                pathCache[parentCompositeKey] = resultPath;
                return resultPath;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
