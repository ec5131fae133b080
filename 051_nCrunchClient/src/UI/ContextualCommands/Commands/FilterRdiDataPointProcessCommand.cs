/*
 * Adds an exact-match frame filter built from a runtime data inspection value the user picked.
 * Execute takes the first selected RdiDataPointContextualValues and publishes an
 * RdiDataPointFilterAddedEvent tagged with its request id. The filter is built from the value's
 * data point id, value and filter context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.RuntimeDataInspection;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class FilterRdiDataPointProcessCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                   {
                       typeof (RdiDataPointContextualValues),
                   };
        }

        public int Precedence => 10;

        public string GetName(object[] contextualObjects, string adjective)
        {
            // Uses plural wording whenever the number of selected values differs from one, zero
            // included.
            return "Filter frames by" + adjective + "value".PluraliseWhere(contextualObjects.OfType<RdiDataPointContextualValues>().Count() != 1);
        }

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            // Only the first matching value becomes a filter, even when several are selected.
            // First throws InvalidOperationException if no selected object is of this type.
            var obj = contextualObjects.OfType<RdiDataPointContextualValues>().First();
            EventRouter.Publish(new RdiDataPointFilterAddedEvent(obj.RequestId, new RdiDataPointFilter(obj.DataPointId, obj.Value, RdiDataPointFilterType.ExactMatch, obj.FilterContext)));
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Any();
        }

        public Image Image => ContextualCommandResources.Filter;
    }
}
