/*
 * Picks a name for a new engine mode that no existing mode's Id name matches exactly.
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
            var name = "New engine mode";
            var nextSequenceIndex = 1;

            while (engineModesContainsId(availableEngineModes, name))
            {
                // The pre-increment skips 1: if the bare name is taken, "New engine mode 2" is
                // tried next, then 3, until a free one is found.
                name = "New engine mode " + ++nextSequenceIndex;
            }

            return name;
        }

        private static bool engineModesContainsId(IList<EngineMode> availableEngineModes, string name)
        {
            return availableEngineModes.Any(e => e.Id.Name == name);
        }
    }
}
