using System;
using SQLite;

namespace VortexMFT.Models
{
    /// <summary>
    /// One flagged finding from any source table, stored in the Anomalies table.
    /// </summary>
    [Table("Anomalies")]
    public class AnomalyEntry
    {
        // --- UI & Hygiene Flags ---
        [Ignore]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The [Ignore] flags are for display only and are never stored in the database.
        /// </summary>
        [Ignore]
        public bool HasNullDacl { get; set; }

        // --- Database Columns ---
        public string SourceTable { get; set; } // Pinpoints if the anomaly was found in MFT, LogFile, USN, etc.
        public long EntryNumber { get; set; }
        public string DriveLetter { get; set; }

        // --- Timestamp & File Details ---
        public string TimeStamp { get; set; }
        public string TimeStampType { get; set; }
        public string FileName { get; set; }
        public string Ext { get; set; }
        public string FullPath { get; set; }

        // --- Forensic Anomaly Details ---
        public string AnomalyType { get; set; }
        public string Description { get; set; }
        public string Other { get; set; }

        // --- Risk Scoring ---
        public string Severity { get; set; }      // e.g., "Info", "Low", "Mid", "High", "Severe"
        /// <summary>
        /// SeverityWeight drives the display text. For values outside 0 to 4, the stored Severity
        /// string is used instead.
        /// </summary>
        public int SeverityWeight { get; set; }   // 0 to 4

        [Ignore]
        public string SeverityDisplay
        {
            get
            {
                switch (SeverityWeight)
                {
                    case 0: return "0 - Info";
                    case 1: return "1 - Low";
                    case 2: return "2 - Mid";
                    case 3: return "3 - High";
                    case 4: return "4 - Severe";
                    default: return $"{SeverityWeight} - {Severity}";
                }
            }
        }
    }
}
