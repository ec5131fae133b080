namespace NCrunch.TaskRunner
{
    internal static class StringExtensions
    {
        /// <summary>
        /// string.Contains with a comparison, which .NET Framework lacks.
        /// </summary>
        public static bool Contains(this string value, string substring, StringComparison comparisonType)
        {
            return value.IndexOf(substring, comparisonType) >= 0;
        }
    }
}
