/*
 * Picks the first "New mode" name that no existing engine mode uses.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
	public static class NewEngineModeNameGenerator
	{
		public static string GenerateName(IList<EngineMode> availableEngineModes)
		{
			var name = "New mode";

			// A name like "New mode 1" is never produced. If "New mode" and "New mode 2" exist,
			// i=1 tries "New mode 2", and i=2 returns "New mode 3".
			for (var i = 1; NameIsUsed(availableEngineModes, name); i++)
			{
				name = "New mode " + (i + 1);
			}

			return name;
		}

		static bool NameIsUsed(IList<EngineMode> availableEngineModes, string name)
		{
			return availableEngineModes.Any(mode => mode.ModeName == name);
		}
	}
}
