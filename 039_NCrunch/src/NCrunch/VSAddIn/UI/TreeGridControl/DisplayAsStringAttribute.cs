namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    /// <summary>
    /// Indicates that the property should be displayed as string, with the additional option
    /// of overriding the string format.
    /// </summary>
    public class DisplayAsStringAttribute : PrimaryTreeGridAttribute
    {
        private string format;

        public string Format
        {
            get
            {
                return format;
            }
        }

        private void SetFormat(string value)
        {
            format = value;
        }
    }
}
