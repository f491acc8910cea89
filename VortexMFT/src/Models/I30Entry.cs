/*
 * Defines a row for one directory index entry: its own and parent record numbers with file
 * reference and sequence, name and namespace byte, attributes and sizes, four nullable timestamps,
 * path fields and a slack flag. IsDeleted and HasNullDacl carry [Ignore], so SQLite does not map
 * them to columns, while every other public property is mapped. A null timestamp stays empty in
 * the table instead of holding a default date.
 */
using System;
using VortexMFT.Parsers;
using SQLite;

namespace VortexMFT.Models
{
    public class I30Entry
    {
        // --- UI & Hygiene Flags ---
        [Ignore]
        public bool IsDeleted { get; set; }

        [Ignore]
        public bool HasNullDacl { get; set; }

        // --- Database Columns ---
        public long ParentEntryNumber { get; set; }
        public long FileReferenceNumber { get; set; }
        public long EntryNumber { get; set; }
        public int SequenceNumber { get; set; }
        public string FileName { get; set; }
        public byte NamespaceType { get; set; }

        // --- File Attributes ---
        public uint FileAttributes { get; set; }
        public long FileSize { get; set; }
        public long AllocatedSize { get; set; }

        // --- Nullable Timestamps (Database ready) ---
        public DateTime? CreationTime { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public DateTime? MFTRecordChangeTime { get; set; }
        public DateTime? LastAccessTime { get; set; }

        // --- Path & State ---
        public bool IsDirectory { get; set; }
        public string DriveLetter { get; set; }
        public string ParentPath { get; set; }
        public string FullPath { get; set; }

        // --- Forensics ---
        public bool IsSlackEntry { get; set; }
    }
}
