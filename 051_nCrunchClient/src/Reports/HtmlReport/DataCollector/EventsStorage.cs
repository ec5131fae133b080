/*
 * Converts an EventsCollection to and from an XML string with XmlSerializer. Because events are
 * held as CollectedEvent subclasses, the serializer is given every type in this class's assembly
 * that is assignable to CollectedEvent, plus RollingEventsCollection, so that derived instances
 * can be written and read back.
 */
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Client.Reports.HtmlReport.DataCollector.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
	public class EventsStorage
	{
		public string Store(EventsCollection events)
		{
			StringBuilder builder = new StringBuilder();
			using (StringWriter sw = new StringWriter(builder))
			{
				XmlSerializer x = serializer();
				x.Serialize(sw, events);
			}

			return builder.ToString();
		}

		public EventsCollection Restore(string input)
		{
			XmlSerializer x = serializer();
			using (StringReader sr = new StringReader(input))
			{
				return (EventsCollection)x.Deserialize(sr);
			}
		}

		/// <summary>
		/// Building an XmlSerializer with extra types is costly, so one serializer is cached per
		/// runtime type of the storage object and shared through a thread-safe dictionary.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, XmlSerializer> serializers = new ConcurrentDictionary<Type, XmlSerializer>();

		private XmlSerializer serializer()
		{
			return serializers.GetOrAdd(GetType(), t => new XmlSerializer(typeof(EventsCollection), extraTypes().ToArray()));
		}

		private IEnumerable<Type> extraTypes()
		{
			return FindDerivedTypes(GetType().Assembly, typeof(CollectedEvent))
						.Concat(new[] { typeof(RollingEventsCollection) });
		}

		public IEnumerable<Type> FindDerivedTypes(Assembly assembly, Type baseType)
		{
			// IsAssignableFrom also matches baseType itself, so CollectedEvent appears in the list
			// together with its subclasses.
			return assembly.GetTypes().Where(baseType.IsAssignableFrom);
		}
	}
}
