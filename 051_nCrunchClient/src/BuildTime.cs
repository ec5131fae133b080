/*
 * Holds the build's year, month and day as compile-time integer constants.
 */
namespace nCrunch.Client
{
    public static class BuildTime
    {
        public const int BuildYear = 2026;
		public const int BuildMonth = 11;
        public const int BuildDay = 12;
    }
}
