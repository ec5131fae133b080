#if NCRUNCH1491_OR_GREATER
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.EventPiping;
using nCrunch.Client.UI;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class ShowRiderPopupCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
            {
                typeof(CoverageMarker),
                typeof(Point),
                typeof(IntPtr),
                typeof(SelectedDocumentLine)
            };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            return "Show coverage details in popup";
        }

        public string SubmenuName => null;
        
        public void Execute(object[] contextualObjects)
        {
            EventRouter.Publish(new RiderPopupRequestedEvent(contextualObjects.OfType<CoverageMarker>().Single(), contextualObjects.OfType<Point>().Single(), contextualObjects.OfType<IntPtr>().Single(), contextualObjects.OfType<SelectedDocumentLine>().Single()));
        }

        public bool CanExecute(object[] contextualObjects)
        {
            if (contextualObjects.OfType<CoverageMarker>().Count() != 1) return false;
            if (contextualObjects.OfType<Point>().Count() != 1) return false;
            if (contextualObjects.OfType<IntPtr>().Count() != 1) return false;
            if (contextualObjects.OfType<SelectedDocumentLine>().Count() != 1) return false;

            return true;
        }

        public int Precedence => 5;

        public Image Image => ContextualCommandResources.TestList;
    }
}
#endif
