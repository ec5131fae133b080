/*
 * Tree-grid row showing one value found for a data point, with the execution point at which it was
 * logged. Its static helper packs the selected rows' values into a command context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    [Serializable]
    public class RdiDataPointSearchRow : TreeGridRow
    {
        /// <summary>
        /// The attribute arguments set this column's display (120, 0) and the value column's (400,
        /// 1).
        /// </summary>
        [DisplayAsString(120, 0)]
        [Title("Execution Point")]
        public ulong LogSequence { get; }

        [DisplayAsString(400, 1)]
        public string Value { get; }

        /// <summary>
        /// Rows built from a plain string leave LogSequence at its default of zero.
        /// </summary>
        public RdiDataPointSearchRow(string id, string value) : base(id)
        {
            Value = value;
            ReserveImageSpaces = false;
        }

	    public RdiDataPointSearchRow(string id, RdiDataValueDetails value) : base(id)
	    {
			// The value is shown through its ToString text, so the row keeps only the string and
			// not the original object.
			Value = value.Value.ToString();
		    LogSequence = value.LogSequence;
            ReserveImageSpaces = false;
        }

        public static CommandContext GetCommandContextForNodes(RdiDataPointDurableId dataPointId, IEnumerable<RdiDataPointSearchRow> nodes, RdiDataPointFilterContext filterContext, Guid requestId)
        {
            var context = new CommandContext();

            // Only the rows' display strings are passed on, in the order the nodes are enumerated.
            context.WithObject(new RdiDataPointContextualValues(dataPointId, nodes.Select(n => n.Value).ToArray(), filterContext, requestId));

            return context;
        }
    }
}
