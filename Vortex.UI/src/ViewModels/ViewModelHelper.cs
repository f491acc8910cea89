using System;
using System.Collections.Generic;

namespace Vortex.UI.ViewModels
{
    /// <summary>
    /// Helper utilities for view models to reduce duplication.
    /// </summary>
    public static class ViewModelHelper
    {
        /// <summary>
        /// Parses a timestamp string to DateTime.
        /// </summary>
        public static DateTime? ParseTimestamp(string timestamp)
        {
            // Null, whitespace and unparseable strings give null. DateTime.TryParse uses the
            // current culture, so the accepted formats depend on the machine's settings.
            if (string.IsNullOrWhiteSpace(timestamp))
                return null;

            if (DateTime.TryParse(timestamp, out DateTime dt))
                return dt;

            return null;
        }

        /// <summary>
        /// Sorts a list by timestamp in descending order (newest first).
        /// </summary>
        public static void SortByTimestampDescending<T>(List<T> list, Func<T, string> timestampSelector)
        {
            // A null list is left untouched.
            if (list == null)
                return;

            list.Sort((a, b) =>
            {
                // Missing or unparseable timestamps count as DateTime.MinValue and sort last.
                // List.Sort is unstable, so equal timestamps may change order.
                var tsA = ParseTimestamp(timestampSelector(a)) ?? DateTime.MinValue;
                var tsB = ParseTimestamp(timestampSelector(b)) ?? DateTime.MinValue;
                return tsB.CompareTo(tsA);
            });
        }
    }
}
