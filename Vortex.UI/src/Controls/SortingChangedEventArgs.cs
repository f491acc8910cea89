/*
 * Event data naming the sorted column and whether sorting ascends.
 */
using System;

namespace Vortex.UI.Controls
{
	public class SortingChangedEventArgs : EventArgs
	{
		public string ColumnName { get; set; }
		public bool Ascending { get; set; }
	}
}
