/*
 * Row classes filled by the parsers and written to SQLite, one per kind of record: an MFT entry,
 * an object ID entry, an SDH index entry and a USN journal record. Attributes from the SQLite
 * namespace shape the tables: Ignore keeps a property out of its table, and Column gives a
 * property a different column name. MFTEntry.HasNullDacl and SDHEntry.TrustTier are filled in
 * after parsing, when SDS security data is resolved.
 */
using System;
using SQLite;
namespace VortexMFT.Models
{
    public class MFTEntry
    {
        public long EntryNumber { get; set; }
        public long SequenceNumber { get; set; }
        public long ParentEntryNumber { get; set; }
        public long ParentSequenceNumber { get; set; }
        public string ParentPath { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public long FileSize { get; set; }
        public double FileSizeKB { get; set; }
        public double FileSizeMB { get; set; }
        public bool IsDirectory { get; set; }
        public bool SILessThanFN { get; set; }
        public uint SiFlags { get; set; }
        public string SiFlagsText { get; set; }

        /// <summary>
        /// Two groups of four nullable timestamps, distinguished by their suffix; each is null when
        /// unset.
        /// </summary>
        public DateTime? Created0x10 { get; set; }
        public DateTime? LastModified0x10 { get; set; }
        public DateTime? LastRecordChange0x10 { get; set; }
        public DateTime? LastAccess0x10 { get; set; }

        public DateTime? Created0x30 { get; set; }
        public DateTime? LastModified0x30 { get; set; }
        public DateTime? LastRecordChange0x30 { get; set; }
        public DateTime? LastAccess0x30 { get; set; }
        public long UpdateSequenceNumber { get; set; }
        public long LogfileSequenceNumber { get; set; }

        public string ZoneIdContents { get; set; }
        /// <summary>
        /// Matched against SDHEntry.SecurityId after parsing; HasNullDacl is written only on a
        /// match and otherwise keeps whatever it held.
        /// </summary>
        public uint SecurityId { get; set; }
        public bool HasNullDacl { get; set; }
        public string FullPath { get; set; }
        public string DriveLetter { get; set; }
        public bool IsDeleted { get; set; }
        public string FileAttributes { get; set; }
    }

    public class ObjectIdEntry
    {
        /// <summary>
        /// Marked Ignore, so this flag and HasNullDacl are not stored as columns.
        /// </summary>
        [Ignore]
        public bool IsDeleted { get; set; }
        [Ignore]
        public bool HasNullDacl { get; set; }

        public string ObjectId { get; set; }
        public long TargetFileReferenceNumber { get; set; }
        public long TargetEntryNumber { get; set; }
        public int TargetSequenceNumber { get; set; }
        public string BirthVolumeId { get; set; }
        public string BirthObjectId { get; set; }
        public string DomainId { get; set; }
        public string DriveLetter { get; set; }
        public string FullPath { get; set; }

        public bool IsV1Uuid { get; set; }
        public string ExtractedMacAddress { get; set; }

        /// <summary>
        /// The timestamp is stored as text under the column name ExtractedTimestamp, while the
        /// DateTime property of that name is ignored and converts on access.
        /// </summary>
        [Column("ExtractedTimestamp")]
        public string ExtractedTimestampString { get; set; }

        [Ignore]
        public DateTime? ExtractedTimestamp
        {
            // Parses with DateTime.TryParse under the current culture; a null or unparseable
            // string gives null.
            get
            {
                if (DateTime.TryParse(ExtractedTimestampString, out var dt))
                    return dt;
                return null;
            }
            // Writes the format yyyy-MM-dd HH:mm:ss.fff, which keeps milliseconds but not the
            // DateTime kind; assigning null clears the text.
            set => ExtractedTimestampString = value?.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        /// <summary>
        /// Text fields start empty rather than null. ExtractedTimestampString is not set here, so
        /// it starts null and ExtractedTimestamp reads null.
        /// </summary>
        public ObjectIdEntry()
        {
            ObjectId = string.Empty;
            BirthVolumeId = string.Empty;
            BirthObjectId = string.Empty;
            DomainId = string.Empty;
            DriveLetter = string.Empty;
            FullPath = string.Empty;
            ExtractedMacAddress = string.Empty;
        }
    }

    public class SDHEntry
    {
        public uint Hash { get; set; }
        public uint SecurityId { get; set; }
        /// <summary>
        /// Byte offset into the SDS data; entries at or past its length are skipped when profiles
        /// are resolved.
        /// </summary>
        public ulong SdsOffset { get; set; }
        public uint SdsLength { get; set; }
        public string DriveLetter { get; set; }
        /// <summary>
        /// Null until security enrichment sets it from the resolved SDS profile name.
        /// </summary>
        public string TrustTier { get; set; }
    }

    public class USNEntry
    {
        /// <summary>
        /// Both flags are ignored for storage, as in ObjectIdEntry.
        /// </summary>
        [Ignore]
        public bool IsDeleted { get; set; }
        [Ignore]
        public bool HasNullDacl { get; set; }
        public string Name { get; set; }
        public string Ext { get; set; }
        public long EntryNumber { get; set; }
        public ushort SequenceNumber { get; set; }
        public long ParentEntryNumber { get; set; }
        public ushort ParentSequenceNumber { get; set; }
        public string FullPath { get; set; }
        public string ParentPath { get; set; }
        public long UpdateSequenceNumber { get; set; }
        public DateTime? UpdateTimestamp { get; set; }
        public string ReasonHex { get; set; }
        public string UpdateReasons { get; set; }
        public string PrimaryAction { get; set; }
        public long FileReferenceNumber { get; set; }
        public long ParentFileReferenceNumber { get; set; }
        public uint FileAttributes { get; set; }
        public string DriveLetter { get; set; }

        // Boolean Reasons
        public bool IsDataOverwrite { get; set; }
        public bool IsDataExtend { get; set; }
        public bool IsDataTruncation { get; set; }
        public bool IsNamedDataOverwrite { get; set; }
        public bool IsNamedDataExtend { get; set; }
        public bool IsNamedDataTruncation { get; set; }
        public bool IsFileCreate { get; set; }
        public bool IsFileDelete { get; set; }
        public bool IsEAChange { get; set; }
        public bool IsSecurityChange { get; set; }
        public bool IsRenameOldName { get; set; }
        public bool IsRenameNewName { get; set; }
        public bool IsIndexableChange { get; set; }
        public bool IsBasicInfoChange { get; set; }
        public bool IsHardLinkChange { get; set; }
        public bool IsCompressionChange { get; set; }
        public bool IsEncryptionChange { get; set; }
        public bool IsObjectIdChange { get; set; }
        public bool IsReparsePointChange { get; set; }
        public bool IsStreamChange { get; set; }
        public bool IsClose { get; set; }

        /// <summary>
        /// String fields start empty rather than null, so name, path and reason text hold empty
        /// strings until a parser assigns them.
        /// </summary>
        public USNEntry()
        {
            Name = string.Empty;
            Ext = string.Empty;
            FullPath = string.Empty;
            ParentPath = string.Empty;
            ReasonHex = string.Empty;
            UpdateReasons = string.Empty;
        }
    }
}
