/*
 * Builds the command context for a coverage marker at a screen position. The context bundles the
 * marker, its relevant tests and its covering exceptions, and labels them as covered or missing
 * coverage.
 */
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.CodeCoverage.UI;

namespace nCrunch.Client.UI.ContextualCommands
{
    public static class CoverageMarkerExtensions
    {
        public static CommandContext CreateCommandContext(this CoverageMarker marker, Point positionOnScreen)
        {
            // The adjective depends only on whether there are entering tests, not on the relevant
            // tests added above.
            return new CommandContext()
                .WithObject(marker)
                .WithObject(positionOnScreen)
                .WithObjects(marker.GetRelevantTests())
                .WithObjects(marker.CoveringExceptions)
                .WithAdjective(marker.EnteringTests.Any() ? "covered" : "missing test coverage");
        }
    }
}
