/*
 * Holds a column name, its search text and an integer mode.
 */
namespace Vortex.UI.Controls
{
	public class ColumnFilterInfo
	{
		public string ColumnName { get; set; }
		public string SearchText { get; set; }
		public int Mode { get; set; }

	}
}
