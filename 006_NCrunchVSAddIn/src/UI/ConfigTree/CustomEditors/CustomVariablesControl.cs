using System.Linq;
using nCrunch.Compiler;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
	/// <summary>
	/// Dialog editing custom variables (environment variables, build properties) as one
	/// "name=value" line each.
	/// </summary>
	public class CustomVariablesControl : StringArrayControl
	{
		public CustomVariablesControl()
		{
			Text = "Custom Variables";
		}

		/// <summary>
		/// Blank lines are dropped; a line without '=' is a variable with an empty value. A null
		/// value shows as an empty box and reads back as an empty array.
		/// </summary>
		public new CustomVariable[] Values
		{
			get => base.Values.Select(CustomVariable.FromString).ToArray();
			set => base.Values = value?.Select(v => v.ToString()).ToArray();
		}
	}
}
