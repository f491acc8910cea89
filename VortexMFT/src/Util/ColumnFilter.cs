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

        /// <summary>
        /// The mode numbers the GUI sends in Mode: 0 contains, 1 does not contain, 2 greater than,
        /// 3 less than, 4 range "a-b", 5 equals.
        /// </summary>
        public static class FilterMode
        {
            public const int Text = 0;
            public const int Negated = 1;
            public const int GreaterThan = 2;
            public const int LessThan = 3;
            public const int InRange = 4;
            public const int ExactMatch = 5;
        }
    }

}
