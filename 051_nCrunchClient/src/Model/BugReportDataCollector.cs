/*
 * Gathers bug report entries through the event router in two steps. BeginBugReportDataCollection
 * publishes a request event. The request handler subscribed in the constructor asks every distinct
 * registered IBugReportDataProvider for its entries. It prefixes each key with this collector's
 * prefix and publishes the result as a provided event. The second handler merges those entries
 * into CollectedData. Every subscribed collector handles both events, so CollectedData can also
 * hold entries published by other collectors under their own prefixes.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    public class BugReportDataCollector
    {
        private class BugReportDataRequestedEvent : SharedEvent
        {
            protected override string GetEventSummary() => null;
        }

        private class BugReportDataProvidedEvent : SharedEvent
        {
            public BugReportDataProvidedEvent(Dictionary<string, string> reportData)
            {
                ReportData = reportData;
            }

            public Dictionary<string, string> ReportData { get; private set; }
                                                             
            protected override string GetEventSummary() => null;
        }

        private string _reportPrefix;
        private Dictionary<string, string> _collectedData = new Dictionary<string, string>();

        public BugReportDataCollector(string reportPrefix)
        {
            _reportPrefix = reportPrefix;
            EventRouter.SubscribeTo<BugReportDataRequestedEvent>(dataCollectionRequested);
            EventRouter.SubscribeTo<BugReportDataProvidedEvent>(dataProvided);
        }

        private void dataCollectionRequested(BugReportDataRequestedEvent e)
        {
            // Distinct drops a provider that the locator returns more than once. ToDictionary
            // throws if two providers yield the same key. With prefix "Client." the key "LogData"
            // becomes "Client.LogData".
            EventRouter.Publish(new BugReportDataProvidedEvent(
                ServiceLocator.Instance.GetAllServicesImplementingInterface<IBugReportDataProvider>()
                    .Distinct().SelectMany(p => p.GetBugReportEntries()).ToDictionary(
                        x => _reportPrefix + x.Key, x => x.Value)));
        }

        public void BeginBugReportDataCollection() => EventRouter.Publish(new BugReportDataRequestedEvent());

        private void dataProvided(BugReportDataProvidedEvent e)
        {
            // A later value for the same key overwrites the earlier one. Nothing clears the
            // dictionary, so entries build up across collections.
            foreach (var item in e.ReportData)
                _collectedData[item.Key] = item.Value;
        }

        /// <summary>
        /// Returns the live dictionary itself, so later events keep changing what a caller holds.
        /// </summary>
        public Dictionary<string, string> CollectedData => _collectedData;
    }
}
