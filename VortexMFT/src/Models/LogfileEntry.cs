/*
 * Defines a row for one transaction log record: its LSN with the client's previous and undo-next
 * LSNs, the transaction id, redo and undo operation codes with their names, the target's file
 * reference, entry and sequence numbers, VCN and LCN, and the drive, path, name, extension and
 * child fields. Each string property starts as an empty string rather than null, and the two
 * [Ignore] flags are kept out of the SQLite table.
 */
using System;
using VortexMFT.RawIO;
using VortexMFT.Parsers;
using VortexMFT.Models;
using System.IO;
using SQLite;

namespace VortexMFT.Models
{
    public class LogfileEntry
    {
        // --- UI & Hygiene Flags ---
        [Ignore]
        public bool IsDeleted { get; set; }

        [Ignore]
        public bool HasNullDacl { get; set; }

        // --- Database Columns ---
        public long LSN { get; set; }
        public long ClientPreviousLSN { get; set; }
        public long ClientUndoNextLSN { get; set; }
        public uint TransactionId { get; set; }

        public ushort RedoOperation { get; set; }
        public string RedoOperationName { get; set; } = string.Empty;

        public ushort UndoOperation { get; set; }
        public string UndoOperationName { get; set; } = string.Empty;

        public long TargetFileReferenceNumber { get; set; }
        public long TargetEntryNumber { get; set; }
        public ushort TargetSequenceNumber { get; set; }
        public ulong TargetVCN { get; set; }
        public ulong TargetLCN { get; set; }

        public string DriveLetter { get; set; } = string.Empty;
        public string TargetPath { get; set; } = string.Empty;

        // File Components
        public string FileName { get; set; } = string.Empty;
        public string Extension { get; set; } = string.Empty;

        public long ChildEntryNumber { get; set; }

        public string ChildContext { get; set; } = string.Empty;

        // Nullable timestamps
        public DateTime? MFTLastRecordChange { get; set; }
    }
}
