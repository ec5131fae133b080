/*
 * Formats a key binding as display text; NoKeyBinding stands in for commands without a binding and
 * prints nothing.
 */
using System;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class KeyBinding
	{
		public string Guid { get; set; }
		public string Id { get; set; }
		public string Editor { get; set; }
		public string Modifier1 { get; set; }
		public string Key1 { get; set; }
		public string Modifier2 { get; set; }
		public string Key2 { get; set; }

		public override string ToString()
		{
			var modifier2 = string.IsNullOrEmpty(Modifier2) 
				? "" 
				: Modifier2 + "+";
			// Modifier1 Ctrl, Key1 R, Modifier2 Ctrl, Key2 T gives "Ctrl+" + "R" + ", Ctrl+T",
			// which is "Ctrl+R, Ctrl+T".
			var secondKeyCombination = (string.IsNullOrEmpty(modifier2) && string.IsNullOrEmpty(convertKey(Key2))
				? ""
				: ", " + modifier2 + convertKey(Key2));

			return Modifier1 + "+" + convertKey(Key1) + secondKeyCombination;
		}

		private string convertKey(string key)
		{
			// Only the period and comma key names are mapped to symbols; others pass through
			// unchanged.
			if (key.Equals("VK_OEM_PERIOD"))
				return ".";

			if (key.Equals("VK_OEM_COMMA"))
				return ",";
			
			
			return key;
		}
	}
	
	public class NoKeyBinding : KeyBinding
	{
		public override string ToString()
		{
			return "";
		}
	}
}
