/*
 * Validates and converts cell text to an Int32; Convert assumes IsValid has already accepted the
 * string.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class IntStringTypeConverter : IStringTypeConverter
	{
		public bool IsValid(string str)
		{
			int number;
			return int.TryParse(str, out number);
		}

		public object Convert(string str)
		{
			return int.Parse(str);
		}
	}
}
