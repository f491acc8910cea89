/*
 * Expands a bound MFT entry into an ordered list of label/value rows for a details view. Input
 * that is not an entry gives an empty list rather than null, so the view shows nothing. Missing
 * text becomes "N/A", flags become Yes/No, and the size goes through FormatFileSize. Converting
 * back is not supported.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Vortex.UI.Helpers;
using VortexMFT.Models;

namespace Vortex.UI.Converters
{
    public class EntryToDetailsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A new empty collection is returned on each call, so a null or wrong-typed source
            // still binds to a list.
            if (!(value is MFTEntry entry))
                return new ObservableCollection<DetailInfoExtended>();

            var details = new ObservableCollection<DetailInfoExtended>();

            // Combine path and filename for complete path display
            var fullPath = string.IsNullOrEmpty(entry.ParentPath) || string.IsNullOrEmpty(entry.FileName)
                ? entry.FileName ?? "N/A"
                : entry.ParentPath + "\\" + entry.FileName;

            // If either part is null or empty, only the file name is shown, or "N/A". For example,
            // parent "C:\Temp" and name "a.txt" give "C:\Temp\a.txt".
            details.Add(new DetailInfoExtended { Info = "Full Path", Value = fullPath });
            details.Add(new DetailInfoExtended { Info = "Record Number", Value = entry.EntryNumber.ToString() });
            details.Add(new DetailInfoExtended { Info = "Sequence Number", Value = entry.SequenceNumber.ToString() });
            details.Add(new DetailInfoExtended { Info = "Parent Entry", Value = entry.ParentEntryNumber.ToString() });
            details.Add(new DetailInfoExtended { Info = "File Size", Value = FormatFileSize(entry.FileSize) });
            details.Add(new DetailInfoExtended { Info = "Is Directory", Value = entry.IsDirectory ? "Yes" : "No" });
            details.Add(new DetailInfoExtended { Info = "Is Deleted", Value = entry.IsDeleted ? "Yes" : "No" });
            details.Add(new DetailInfoExtended { Info = "Extension", Value = entry.Extension ?? "N/A" });
            details.Add(new DetailInfoExtended { Info = "File Attributes", Value = entry.FileAttributes ?? "N/A" });
            details.Add(new DetailInfoExtended { Info = "SI Flags", Value = entry.SiFlagsText ?? "N/A" });
            details.Add(new DetailInfoExtended { Info = "Security ID", Value = entry.SecurityId.ToString() });
            details.Add(new DetailInfoExtended { Info = "Has Null DACL", Value = entry.HasNullDacl ? "Yes (Security Risk)" : "No" });
            details.Add(new DetailInfoExtended { Info = "USN", Value = entry.UpdateSequenceNumber.ToString() });
            details.Add(new DetailInfoExtended { Info = "LSN", Value = entry.LogfileSequenceNumber.ToString() });
            details.Add(new DetailInfoExtended { Info = "SI < FN", Value = entry.SILessThanFN ? "Yes (Timestomp?)" : "No" });

            // Add Zone Identifier if available
            if (!string.IsNullOrEmpty(entry.ZoneIdContents))
            {
                // This row is added last and only when present, so the list has 15 or 16 rows.
                details.Add(new DetailInfoExtended { Info = "Zone Identifier", Value = entry.ZoneIdContents });
            }

            return details;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or TB is reached, then prints up to two
        /// decimals and the exact count with the current culture's grouping. For example, 1536
        /// gives "1.5 KB (1,536 bytes)".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // The order cap keeps the index inside the unit array, so very large sizes stay in TB.
            // Negative sizes skip the loop and print in B.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]} ({bytes:N0} bytes)";
        }
    }
}
