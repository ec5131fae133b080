/*
 * Shared event carrying one load-percentage reading taken by EngineCoreUtilisationMonitor and
 * marked as an express event.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineCoreUtilisationUpdatedEvent : SharedEvent
    {
        public EngineCoreUtilisationUpdatedEvent(int utilisationPercentage)
        {
            UtilisationPercentage = utilisationPercentage;
        }

        public int UtilisationPercentage
        {
            get;
            private set;
        }

        /// <summary>
        /// Every instance reports itself as express, whatever the percentage.
        /// </summary>
        public override bool IsExpressEvent
        {
            get
            {
                return true;
            }
        }

        protected override string GetEventSummary()
        {
            // The summary is the bare number, for example 37 for 37 percent.
            return UtilisationPercentage.ToString();
        }
    }
}
