/*
 * Turns raw zone-identifier text into a readable label. The ZoneId number picks a description, and
 * any text left after removing the section header and the ZoneId pair is appended on one line.
 * Non-string or blank input gives an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Vortex.UI.Converters
{
	public class ZoneIdConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is not string zoneRaw || string.IsNullOrWhiteSpace(zoneRaw))
			{
				return string.Empty;
			}

			string zoneLevel = "Unknown";

			// Only the first ZoneId match is read. A missing number, or one outside 0 to 4, keeps
			// "Unknown".
			var match = Regex.Match(zoneRaw, @"ZoneId\s*=\s*(\d+)");
			if (match.Success && int.TryParse(match.Groups[1].Value, out int rawValue))
			{
				zoneLevel = rawValue switch
				{
					0 => "Local / My Computer",
					1 => "Local Network (Intranet)",
					2 => "Trusted Web Source",
					3 => "Downloaded from the Internet",
					4 => "Restricted / Unsafe Source",
					_ => "Unknown"
				};
			}

			string cleanValue = Regex.Replace(zoneRaw, @"\[ZoneTransfer\]", "", RegexOptions.IgnoreCase);
			cleanValue = Regex.Replace(cleanValue, @"ZoneId\s*=\s*\d+", "", RegexOptions.IgnoreCase);
			// Line breaks become spaces so the result fits on one line.
			cleanValue = cleanValue.Trim().Replace("\r\n", " ").Replace("\n", " ");

			// For "[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=a", the leftover text trims to
			// "ReferrerUrl=a", giving "Downloaded from the Internet ReferrerUrl=a".
			return string.IsNullOrWhiteSpace(cleanValue) ? zoneLevel : $"{zoneLevel} {cleanValue}".Trim();
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
