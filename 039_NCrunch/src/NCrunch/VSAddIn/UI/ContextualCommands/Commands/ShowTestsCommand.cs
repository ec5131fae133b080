/*
 * Offers a contextual "Show … tests" command for a single coverage marker. It is enabled whenever
 * the context holds exactly one CoverageMarker, one Point and one IntPtr, with no check on the
 * marker's contents. Running it queues the same PopupHudService tooltip call as
 * ShowExceptionCommand.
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
    public class ShowTestsCommand : IContextualCommand
    {
        public IDictionary<String, Object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(CoverageMarker), typeof(Point), typeof(IntPtr) };
        }

        public String GetDescription(Object[] contextualObjects, String adjective)
        {
            // The adjective is spliced in as given, so "failing" yields "Show failing tests". An
            // empty adjective leaves a double space.
            return "Show " + adjective + " tests";

        }

        /// <summary>
        /// This is never assigned in this class, so it stays null.
        /// </summary>
        public String SubmenuName { get; private set; }

        public void Execute(Object[] contextualObjects)
        {
            // Single() throws unless the context holds exactly one CoverageMarker, the condition
            // CanExecute enforces.
            QueuedActionHandler.QueueUIAction(() => PopupHudService.Instance.ShowToolTipForCoverageMarker(contextualObjects.OfType<CoverageMarker>().Single()), false);
        }

        public Boolean CanExecute(Object[] contextualObjects)
        {
            if (contextualObjects.OfType<CoverageMarker>().Count() != 1)
                return false;

            if (contextualObjects.OfType<Point>().Count() != 1)
                return false;

            if (contextualObjects.OfType<IntPtr>().Count() != 1)
                return false;

            // Unlike ShowExceptionCommand, the marker's contents are not inspected here.
            return true;
        }

        public Int32 Precedence
        {
            get { return 5; }
        }

        public Image Image
        {
            get { return NCrunchVSAddInResources.ImageProjectSummaryIconInactive; }
        }
    }
}
