/*
 * Holds the serialisable report data, made up of the collected events and the utilisation samples,
 * with pass-through methods that add to either list or average the samples over a time range.
 */
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Client.Reports.HtmlReport.DataCollector.Model;
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
	public class EventsCollection
	{
		public CollectedEventCollection Events { get; }
		public UtilisationCollection Utilisations { get; set; }

		public EventsCollection()
		{
			Events = new CollectedEventCollection();
			Utilisations = new UtilisationCollection();
		}

		public virtual void AddEvent(CollectedEvent collectedEvent)
		{
			Events.Add(collectedEvent);
		}

		/// <summary>
		/// This overload stores a sample at a time the caller gives, while the one-argument
		/// overload below leaves the timestamp to UtilisationCollection.
		/// </summary>
		public void AddUtilisation(int utilisation, DateTime collectedOn)
		{
			Utilisations.Add(utilisation, collectedOn);
		}

		public int AverageUtilisationBetween(DateTime start, DateTime end)
		{
			return Utilisations.AverageBetween(start, end);
		}

		public void AddUtilisation(int utilisationPercentage)
		{
			Utilisations.Add(utilisationPercentage);
		}
	}
}
