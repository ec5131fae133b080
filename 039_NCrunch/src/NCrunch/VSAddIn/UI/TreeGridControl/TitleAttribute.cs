namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    /// <summary>
    /// The text that appears in the first column of the grid for a given member
    /// </summary>
    public class TitleAttribute : TreeGridAttribute
    {
        private string title;

        public string Title
        {
            get
            {
                return title;
            }
        }

        private void SetTitle(string value)
        {
            title = value;
        }
    }
}
