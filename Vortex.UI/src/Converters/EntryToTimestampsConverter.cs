/*
 * One-way converter that turns an MFT entry into label and value rows for display. It lists the
 * four standard-information (0x10) timestamps, then a blank separator row, then the four file-name
 * (0x30) timestamps. Each value goes through FormatTimestamp. Any value that is not an entry
 * yields an empty collection.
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
	public class EntryToTimestampsConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Returning an empty collection rather than null leaves a bound list with no rows and
			// no error.
			if (!(value is VortexMFT.Models.MFTEntry entry))
			{
				return new ObservableCollection<DetailInfo>();
			}

			return new ObservableCollection<DetailInfo>
			{
				new DetailInfo { Info = "Created (SI 0x10)",          Value = FormatTimestamp(entry.Created0x10) },
				new DetailInfo { Info = "Modified (SI 0x10)",         Value = FormatTimestamp(entry.LastModified0x10) },
				new DetailInfo { Info = "Accessed (SI 0x10)",         Value = FormatTimestamp(entry.LastAccess0x10) },
				new DetailInfo { Info = "MFT Changed (SI 0x10)",      Value = FormatTimestamp(entry.LastRecordChange0x10) },
				new DetailInfo { Info = "",                           Value = "" },
				new DetailInfo { Info = "Created (FN 0x30)",          Value = FormatTimestamp(entry.Created0x30) },
				new DetailInfo { Info = "Modified (FN 0x30)",         Value = FormatTimestamp(entry.LastModified0x30) },
				new DetailInfo { Info = "Accessed (FN 0x30)",         Value = FormatTimestamp(entry.LastAccess0x30) },
				new DetailInfo { Info = "MFT Changed (FN 0x30)",      Value = FormatTimestamp(entry.LastRecordChange0x30) }
			};
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Display-only binding; nothing is converted back into an entry.
			throw new NotSupportedException();
		}

		private string FormatTimestamp(DateTime? timestamp)
		{
			// A missing timestamp shows as "N/A" instead of an empty cell.
			if (!timestamp.HasValue) return "N/A";
			// Uses 24-hour time with milliseconds, so two times in the same second still show as
			// different.
			return timestamp.Value.ToString("yyyy-MM-dd HH:mm:ss.fff");
		}
	}
}
