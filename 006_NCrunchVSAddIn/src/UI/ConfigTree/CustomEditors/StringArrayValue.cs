namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
	/// <summary>
	/// A plain string-array setting value, shown as its number of values.
	/// </summary>
	public class StringArrayValue : TypedStringArrayValue
	{
		public StringArrayValue(string[] valueContent) : base("No values", "value", valueContent)
		{
		}
	}
}
