/*
 * Turns a captured error into a row for a node's error list, with a one-line summary, the full
 * details and the time it was reported.
 */
using System;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;

namespace nCrunch.Client.UI.GridManagement
{
    [Serializable]
    public class NodeErrorRow : TreeGridRow
    {
        public NodeErrorRow(CapturedError error) : base(error.Id)
        {
            // Summary keeps the text before the first carriage return, so "Build failed\r\nat X"
            // gives "Build failed". A null message gives a null summary.
            if (error.Message != null && error.Message.Contains("\r"))
                Summary = error.Message.Substring(0, error.Message.IndexOf("\r"));
            else
                Summary = error.Message;

            // Falls back to the whole message when there are no details.
            Details = error.Details ?? error.Message;
            // Converted to local time for display.
            ReportedAt = error.ReportedAt.ToLocalTime();
            PrimaryImageIndex = 2;
        }

        [DisplayAsString(600, 0)]
        public string Summary { get; private set; }

        [DisplayAsString(150, 0)]
        [Title("Reported At")]
        public DateTime ReportedAt { get; private set; }

        public string Details { get; private set; }
    }
}
