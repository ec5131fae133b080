/*
 * Setting value that holds a string array; the string[] constructor casts each element to object
 * before passing the array to the base constructor.
 */
using System.Collections;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Settings
{
	public class AdditionalFilesToIncludeForGridProcessing : StringArraySettingType
	{
		public AdditionalFilesToIncludeForGridProcessing(object[] value)
			: base(value)
		{
		}

		public AdditionalFilesToIncludeForGridProcessing(string[] value)
			: base(value.Cast<object>().ToArray())
		{
		}
	}
}
