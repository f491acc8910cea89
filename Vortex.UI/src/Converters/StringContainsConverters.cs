/*
 * Two one-way converters report whether a bound value's text contains "Deleted" or "Unknown",
 * ignoring case. The shared base class does the test, and each subclass supplies only its term.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Vortex.UI.Converters
{
	public class ContainsDeletedConverter : StringContainsConverterBase
	{
		protected override string SearchTerm => "Deleted";
	}
	public class ContainsUnknownConverter : StringContainsConverterBase
	{
		protected override string SearchTerm => "Unknown";
	}

	public abstract class StringContainsConverterBase : IValueConverter
	{
		protected abstract string SearchTerm { get; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Null input, or input whose text is empty, yields false instead of throwing.
			if (value == null)
				return false;

			string str = value.ToString();
			if (string.IsNullOrEmpty(str))
				return false;

			// Ordinal, case-insensitive match anywhere in the text, so "File (deleted)" gives
			// true.
			return str.IndexOf(SearchTerm, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
