/*
 * Wraps the additional-file expression array as a typed string-array value, passing the base "No
 * additional files included" and the word "expression".
 */
using System.Windows.Forms.Design;
using System.Drawing.Design;
namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
	public class AdditionalFilesToIncludeValue : TypedStringArrayValue
	{
		public AdditionalFilesToIncludeValue(string[] valueContent) : base("No additional files included", "expression", valueContent)
		{

		}
	}

}
