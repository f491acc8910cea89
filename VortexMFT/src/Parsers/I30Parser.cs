/*
 * Scans a raw MFT buffer in 1024-byte records and turns the file-name entries held in each
 * directory's resident $INDEX_ROOT into I30Entry objects. ParseI30Indexes keeps records that have
 * the signature and the directory flag, after ApplyFixup has repaired a private copy of each one.
 * ParseDirectoryIndexes builds the directory's path from the MFTEntry lookup and walks the
 * record's attributes. ParseIndexRoot reads the live entries and then carves the unused tail of
 * the index node for leftover ones. ParseIndexEntry decodes one entry with its file-name body.
 * Each stage catches its own exceptions and returns what it has collected so far.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VortexMFT.Models;

namespace VortexMFT.Parsers
{
    /// <summary>
    /// Parser for NTFS $I30 directory index attributes.
    /// Extracts directory index entries with FileName, CreationTime, LastModifiedTime, MFTRecordChangeTime, LastAccessTime, NamespaceType.
    /// </summary>
    public class I30Parser
    {
        /// <summary>
        /// Record size used both to slice rawMftData into records and to size the fixup copy;
        /// buffer slot i is treated as MFT entry i.
        /// </summary>
        private const int MFT_RECORD_SIZE = 1024;
        private const uint ATTR_INDEX_ROOT = 0x90;      // $INDEX_ROOT
        private const uint ATTR_INDEX_ALLOCATION = 0xA0; // $INDEX_ALLOCATION

        /// <summary>
        /// Parse all directory $I30 index attributes from raw MFT data.
        /// </summary>
        public List<I30Entry> ParseI30Indexes(byte[] rawMftData, string driveLetter, List<MFTEntry> mftEntries)
        {
            var indexEntries = new List<I30Entry>();

            try
            {
                // A null or empty buffer gives an empty list; a trailing partial record is never
                // read, since recordCount rounds down.
                if (rawMftData == null || rawMftData.Length == 0)
                {
                    return indexEntries;
                }

                // Create lookup dictionary for parent path resolution
                var mftLookup = new Dictionary<long, MFTEntry>();
                foreach (var entry in mftEntries)
                {
                    // Keyed by entry number; when mftEntries holds the same number twice, the
                    // first one is kept.
                    if (!mftLookup.ContainsKey(entry.EntryNumber))
                    {
                        mftLookup[entry.EntryNumber] = entry;
                    }
                }

                // Parse all MFT records looking for directories
                int recordCount = rawMftData.Length / MFT_RECORD_SIZE;
                for (int recordIdx = 0; recordIdx < recordCount; recordIdx++)
                {
                    // The record index doubles as the MFT entry number, which is why recordIdx is
                    // passed on as the parent entry number for path lookup.
                    int offset = recordIdx * MFT_RECORD_SIZE;
                    if (offset + MFT_RECORD_SIZE > rawMftData.Length)
                        break;

                    // Records whose first four bytes don't match the NTFS file-record signature
                    // are skipped before any further parsing.
                    if (rawMftData[offset] != 0x46 || rawMftData[offset + 1] != 0x49 ||
                        rawMftData[offset + 2] != 0x4C || rawMftData[offset + 3] != 0x45)
                        continue;

                    // Fixup works on a copy, so rawMftData itself is left unchanged; a null result
                    // means the copy failed and the record is skipped.
                    byte[] record = ApplyFixup(rawMftData, offset, MFT_RECORD_SIZE);
                    if (record == null) continue;

                    // Offset 22 of the record header holds the record flags, and bit 0x0002 marks
                    // a directory, so only directory records reach index parsing.
                    ushort flags = BitConverter.ToUInt16(record, 22);
                    bool isDirectory = (flags & 0x0002) != 0;
                    if (!isDirectory) continue;

                    // Parse $INDEX_ROOT attribute (0x90)
                    var indexes = ParseDirectoryIndexes(record, recordIdx, driveLetter, mftLookup);
                    if (indexes.Count > 0)
                    {
                        indexEntries.AddRange(indexes);
                    }
                }
            }
            catch (Exception)
            {
            }

            // An exception part-way through keeps the entries already collected from earlier
            // records.
            return indexEntries;
        }

        /// <summary>
        /// Parse directory indexes from the $INDEX_ROOT attribute.
        /// </summary>
        private List<I30Entry> ParseDirectoryIndexes(byte[] record, int parentEntryNumber, string driveLetter, Dictionary<long, MFTEntry> mftLookup)
        {
            var entries = new List<I30Entry>();

            try
            {
                string parentPath = string.Empty;
                // The directory's own path is ParentPath without trailing backslashes plus its
                // name, e.g. "C:\Users\" and "Docs" give "C:\Users\Docs"; with no ParentPath the
                // bare name is used, and with no lookup entry the path stays empty.
                if (mftLookup.ContainsKey(parentEntryNumber))
                {
                    var parent = mftLookup[parentEntryNumber];
                    if (!string.IsNullOrEmpty(parent.ParentPath) && !string.IsNullOrEmpty(parent.FileName))
                    {
                        parentPath = parent.ParentPath.TrimEnd('\\') + "\\" + parent.FileName;
                    }
                    else if (!string.IsNullOrEmpty(parent.FileName))
                    {
                        parentPath = parent.FileName;
                    }
                }

                // Locate attributes
                ushort attrStart = BitConverter.ToUInt16(record, 20);
                // Offset 20 of the record header gives the first attribute, and each attribute's
                // length at +4 leads to the next.
                int offset = attrStart;

                // The bound keeps the 4-byte type read inside the 1024-byte record; type
                // 0xFFFFFFFF ends the attribute list.
                while (offset < 1020)
                {
                    uint attrType = BitConverter.ToUInt32(record, offset);
                    if (attrType == 0xFFFFFFFF) break;

                    uint attrLen = BitConverter.ToUInt32(record, offset + 4);
                    // A zero length would revisit the same offset forever, and a length past the
                    // record would read outside it, so both end the walk.
                    if (attrLen == 0 || attrLen > MFT_RECORD_SIZE || offset + attrLen > MFT_RECORD_SIZE) break;

                    // $INDEX_ROOT (0x90)
                    if (attrType == ATTR_INDEX_ROOT)
                    {
                        // Each $INDEX_ROOT in the record is matched by type alone, and the entries
                        // of all of them are merged into one list.
                        var rootEntries = ParseIndexRoot(record, offset, parentEntryNumber, driveLetter, parentPath);
                        entries.AddRange(rootEntries);
                    }

                    offset += (int)attrLen;
                }
            }
            catch (Exception)
            {
            }

            return entries;
        }

        /// <summary>
        /// Parse $INDEX_ROOT attribute entries.
        /// </summary>
        private List<I30Entry> ParseIndexRoot(byte[] record, int attrOffset, int parentEntryNumber, string driveLetter, string parentPath)
        {
            var entries = new List<I30Entry>();

            try
            {
                // Resident flag check
                if (record[attrOffset + 8] != 0) return entries;

                // Byte +8 of the attribute header is the non-resident flag and must be zero; +20
                // holds the content offset from the attribute start.
                ushort contentOffsetVal = BitConverter.ToUInt16(record, attrOffset + 20);
                // Index node header follows the 16-byte $INDEX_ROOT header
                int contentStart = attrOffset + contentOffsetVal + 16;

                if (contentStart + 16 > record.Length) return entries;

                // The three node-header fields are offsets relative to contentStart: the first
                // entry, the end of used entries and the end of allocated space.
                uint firstIndexEntryOffset = BitConverter.ToUInt32(record, contentStart);
                uint indexEntryUsedSize = BitConverter.ToUInt32(record, contentStart + 4);
                uint indexEntryAllocatedSize = BitConverter.ToUInt32(record, contentStart + 8);

                // Example: contentStart 0x68 with first offset 0x10, used 0x58 and allocated 0x58
                // gives entries from 0x78 up to 0xC0 and no slack to carve.
                int entryOffset = contentStart + (int)firstIndexEntryOffset;
                int entryEndLimit = contentStart + (int)indexEntryUsedSize;
                int allocatedEntryEnd = contentStart + (int)indexEntryAllocatedSize;

                // 1. Parse active index entries
                while (entryOffset < entryEndLimit && entryOffset < record.Length)
                {
                    // ParseIndexEntry returns null on the closing entry (last-entry flag or entry
                    // number 0), so the loop normally stops there before entryEndLimit.
                    var entry = ParseIndexEntry(record, entryOffset, parentEntryNumber, driveLetter, parentPath, false);
                    if (entry == null) break;
                    entries.Add(entry);

                    // Next offset
                    if (entryOffset + 8 > record.Length) break;
                    // The entry length at +8 advances to the next entry; a zero length would
                    // repeat the same entry forever.
                    ushort entryLen = BitConverter.ToUInt16(record, entryOffset + 8);
                    if (entryLen == 0) break;
                    entryOffset += entryLen;
                }

                // 2. Slack Index Entry Carving (Hidden/Deleted entries)
                if (allocatedEntryEnd > record.Length) allocatedEntryEnd = record.Length;

                // Carving runs from the end of the used entries to the allocated end, which was
                // clamped to the record so that reads stay in bounds.
                int slackOffset = entryEndLimit;
                while (slackOffset + 82 <= allocatedEntryEnd)
                {
                    // A candidate needs a length from 82 to 512 that is a multiple of 8, plus a
                    // nonzero file reference; e.g. 104 passes and 100 fails.
                    ushort entryLen = BitConverter.ToUInt16(record, slackOffset + 8);
                    // Signature characteristics: length is reasonable (>= 82 bytes and multiple of 8)
                    if (entryLen >= 82 && entryLen <= 512 && entryLen % 8 == 0)
                    {
                        // Extract potential reference number
                        long fileRef = BitConverter.ToInt64(record, slackOffset);
                        if (fileRef != 0)
                        {
                            // With isSlack set, the last-entry and zero-entry checks are bypassed,
                            // so only a non-empty decoded name accepts the candidate.
                            var entry = ParseIndexEntry(record, slackOffset, parentEntryNumber, driveLetter, parentPath, true);
                            if (entry != null && !string.IsNullOrEmpty(entry.FileName))
                            {
                                entry.IsSlackEntry = true;
                                entries.Add(entry);
                                // An accepted entry is skipped over whole, so its bytes are not
                                // retried as further candidates.
                                slackOffset += entryLen;
                                continue;
                            }
                        }
                    }
                    slackOffset += 8; // Align 8 bytes
                }
            }
            catch (Exception)
            {
            }

            return entries;
        }

        /// <summary>
        /// Parse a single Index Allocation or Index Root entry.
        /// </summary>
        private I30Entry ParseIndexEntry(byte[] data, int offset, int parentEntryNumber, string driveLetter, string parentPath, bool isSlack)
        {
            try
            {
                // 82 bytes is the 16-byte entry header plus the 66 fixed bytes of the file-name
                // body before the name; shorter remainders give null.
                if (offset + 82 > data.Length) return null;

                long fileRefRaw = BitConverter.ToInt64(data, offset);
                // Example: reference 0x0005000000000023 gives entry 0x23 (35) and sequence 5.
                long entryNumber = fileRefRaw & 0x0000FFFFFFFFFFFF; // Lower 48 bits
                int sequenceNum = (int)((fileRefRaw >> 48) & 0xFFFF); // Upper 16 bits

                ushort entryLength = BitConverter.ToUInt16(data, offset + 8);
                ushort flags = BitConverter.ToUInt16(data, offset + 12);
                // Flag 0x0002 marks the node's closing entry, which carries no file name.
                bool isLastEntry = (flags & 0x0002) != 0;

                if (!isSlack)
                {
                    if (isLastEntry || entryNumber == 0) return null; // Skip padding entries
                }

                // $INDEX_ENTRY body starts at offset + 16
                int bodyOffset = offset + 16;
                if (bodyOffset + 66 > data.Length) return null;

                var entry = new I30Entry
                {
                    ParentEntryNumber = parentEntryNumber,
                    FileReferenceNumber = fileRefRaw,
                    EntryNumber = entryNumber,
                    SequenceNumber = sequenceNum,
                    DriveLetter = driveLetter,
                    ParentPath = parentPath
                };

                // The body follows the $FILE_NAME layout: the parent reference at +0 is not read,
                // timestamps sit at +8 to +32, sizes at +40 and +48, attributes at +56, the name
                // length in characters at +64, the namespace at +65 and the name at +66.
                entry.CreationTime = FileTimeToDateTime(BitConverter.ToInt64(data, bodyOffset + 8));
                entry.LastModifiedTime = FileTimeToDateTime(BitConverter.ToInt64(data, bodyOffset + 16));
                entry.MFTRecordChangeTime = FileTimeToDateTime(BitConverter.ToInt64(data, bodyOffset + 24));
                entry.LastAccessTime = FileTimeToDateTime(BitConverter.ToInt64(data, bodyOffset + 32));
                entry.AllocatedSize = BitConverter.ToInt64(data, bodyOffset + 40);
                entry.FileSize = BitConverter.ToInt64(data, bodyOffset + 48);
                entry.FileAttributes = BitConverter.ToUInt32(data, bodyOffset + 56);
                // In a $FILE_NAME the directory flag is bit 0x10000000 (the index-view flag).
                entry.IsDirectory = (entry.FileAttributes & 0x10000000) != 0;

                byte fileNameLen = data[bodyOffset + 64];
                entry.NamespaceType = data[bodyOffset + 65];

                // The length counts UTF-16 characters, so length 8 reads 16 bytes; with no name
                // decoded, FileName and FullPath stay unset but the entry is still returned.
                if (fileNameLen > 0 && bodyOffset + 66 + fileNameLen * 2 <= data.Length)
                {
                    entry.FileName = Encoding.Unicode.GetString(data, bodyOffset + 66, fileNameLen * 2);

                    if (!string.IsNullOrEmpty(parentPath))
                    {
                        entry.FullPath = parentPath + "\\" + entry.FileName;
                    }
                    else
                    {
                        entry.FullPath = entry.FileName;
                    }
                }

                return entry;
            }
            catch (Exception)
            {
                // Any read error gives null, which stops the active-entry loop in ParseIndexRoot
                // and rejects a slack candidate.
                return null;
            }
        }

        /// <summary>
        /// Copies one record and undoes the update-sequence protection: +4 gives the array offset
        /// and +6 its count, whose first value is the sequence number and the rest the saved final
        /// two bytes of each 512-byte block.
        /// </summary>
        private byte[] ApplyFixup(byte[] data, int offset, int recordSize)
        {
            try
            {
                byte[] record = new byte[recordSize];
                Array.Copy(data, offset, record, 0, recordSize);

                ushort fixupOffset = BitConverter.ToUInt16(record, 4);
                ushort fixupEntries = BitConverter.ToUInt16(record, 6);

                // Header values that don't fit the record return the copy unrepaired rather than
                // null, so parsing goes on.
                if (fixupOffset == 0 || fixupEntries <= 1 || fixupOffset + fixupEntries * 2 > recordSize)
                    return record;

                ushort usn = BitConverter.ToUInt16(record, fixupOffset);
                int updateBlockSize = 512;

                for (int i = 1; i < fixupEntries; i++)
                {
                    // For a 1024-byte record with 3 entries, positions 510 and 1022 are checked;
                    // each is restored only when it still holds the sequence number.
                    int fixupPos = i * updateBlockSize - 2;
                    if (fixupPos + 2 > recordSize) break;

                    if (BitConverter.ToUInt16(record, fixupPos) == usn)
                    {
                        ushort originalValue = BitConverter.ToUInt16(record, fixupOffset + (i * 2));
                        BitConverter.GetBytes(originalValue).CopyTo(record, fixupPos);
                    }
                }

                return record;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Zero means no timestamp and gives null; values outside the DateTime range make
        /// FromFileTimeUtc throw, which also gives null.
        /// </summary>
        private DateTime? FileTimeToDateTime(long fileTime)
        {
            try
            {
                if (fileTime == 0) return null;
                return DateTime.FromFileTimeUtc(fileTime);
            }
            catch
            {
                return null;
            }
        }
    }
}
