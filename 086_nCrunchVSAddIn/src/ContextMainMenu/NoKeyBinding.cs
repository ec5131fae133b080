/*
 * A key binding that renders as an empty string.
 */
namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class NoKeyBinding : KeyBinding
	{
		#region Overrides of Object

		public override string ToString()
		{
			return string.Empty;
		}

		#endregion
	}
}
