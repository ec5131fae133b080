/*
 * Setting value that holds a string array; the string[] constructor casts each element to object
 * so both constructors reach the same base.
 */
using System.Collections;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Settings
{
	public class AdditionalFilesToInclude : StringArraySettingType
	{
		public AdditionalFilesToInclude(object[] value)
			: base(value)
		{
		}

		public AdditionalFilesToInclude(string[] value)
			: base(value.Cast<object>().ToArray())
		{
		}
	}
}
