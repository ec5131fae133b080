/*
 * Pair of a remote host-or-IP string and a remote task id, as listed by
 * CollectedGridTaskForOtherClientEvent; the constructor takes the address first.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedOtherGridTask
    {
        public CollectedOtherGridTask()
        {
        }

        public CollectedOtherGridTask(string remoteAddressHostOrIp, Guid remoteTaskId)
        {
            RemoteTaskId = remoteTaskId;
            RemoteAddressHostOrIp = remoteAddressHostOrIp;
        }

        public string RemoteAddressHostOrIp { get; set; }
        public Guid RemoteTaskId { get; set; }
    }
}
