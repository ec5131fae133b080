namespace nCrunch.Common
{
    public enum LogVerbosity
    {
        Detailed = 0,
        Medium = 1,
        /// <summary>
        /// Values rise with importance, from Detailed at zero to Summary at three.
        /// </summary>
        High = 2,
        Summary = 3
    }
}
