namespace VortexMFT.Util
{
    /// <summary>
    /// Plain holder of a column name, search text and integer mode, with no validation.
    /// </summary>
    public class ColumnFilter
    {
        public string ColumnName { get; set; }
        public string SearchText { get; set; }
        public int Mode { get; set; }
    }

}
