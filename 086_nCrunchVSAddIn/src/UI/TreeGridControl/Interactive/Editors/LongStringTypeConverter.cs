/*
 * Validates and converts cell text to an Int64; Convert throws if given text that IsValid rejects.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class LongStringTypeConverter : IStringTypeConverter
	{
		public bool IsValid(string str)
		{
			long number;
			return long.TryParse(str, out number);
		}

		public object Convert(string str)
		{
			return long.Parse(str);
		}
	}
}
