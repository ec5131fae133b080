namespace nCrunch.Client.ProgressReporting
{
    public enum ProgressActivityType
    {
        /// <summary>
        /// Gives the category of a progress activity.
        /// </summary>
        Critical,
        TestsWindow,
        Inline,
        RdiSearch
    }
}
