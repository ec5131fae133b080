/*
 * Offers a contextual "Show exceptions" command for a single coverage marker. It is enabled only
 * when the context holds exactly one CoverageMarker, one Point and one IntPtr, and that marker has
 * at least one covering exception. Running it queues a UI action that asks PopupHudService to show
 * the tooltip for that marker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.VSAddIn.BuildMonitoring;
using nCrunch.VSAddIn.UI.ProjectLargeIcon;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ContextualCommands.Commands
{
    public class ShowExceptionCommand : IContextualCommand
    {
        public Type[] GetApplicableContextualObjectTypes()
        {
            // These three types are the same ones CanExecute requires exactly once each.
            return new[] { typeof(CoverageMarker), typeof(Point), typeof(IntPtr) };
        }

        public IDictionary<String, Object> GetSubmenuData()
        {
            return null;
        }

        public String GetDescription(Object[] contextualObjects, String adjective)
        {
            return "Show exceptions";

        }

        /// <summary>
        /// Nothing in this class assigns this, so it reads null.
        /// </summary>
        public String SubmenuName { get; private set; }

        public void Execute(Object[] contextualObjects)
        {
            // Single() throws unless there is exactly one marker, which CanExecute checks. The
            // marker is looked up inside the queued lambda, so it is resolved when the action
            // runs.
            QueuedActionHandler.QueueUIAction(() => PopupHudService.Instance.ShowToolTipForCoverageMarker(contextualObjects.OfType<CoverageMarker>().Single()), false);
        }

        public Boolean CanExecute(Object[] contextualObjects)
        {
            // A missing or duplicated object of any of the three types disables the command.
            if (contextualObjects.OfType<CoverageMarker>().Count() != 1)
                return false;

            if (contextualObjects.OfType<Point>().Count() != 1)
                return false;

            if (contextualObjects.OfType<IntPtr>().Count() != 1)
                return false;

            var coverageMarker = contextualObjects.OfType<CoverageMarker>().Single();
            // A null collection and an empty one both give false, so the command is hidden for
            // markers without exceptions.
            return coverageMarker.CoveringExceptions != null && coverageMarker.CoveringExceptions.Any();
        }

        public Int32 Precedence
        {
            // This is 4 here, against 5 in ShowTestsCommand.
            get { return 4; }
        }

        public Image Image
        {
            get { return NCrunchVSAddInResources.ImageProjectSummaryIconInactive; }
        }
    }
}
