/*
 * Stores timestamped utilisation percentages and averages them over a time window.
 * UtilisationCollection guards its list with one lock for adds, counts, averaging, trimming and
 * XML round-trips. It implements IXmlSerializable by serialising the inner List<Utilisation> as a
 * whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class Utilisation
    {
        public Utilisation()
        {
        }

        public Utilisation(int percentage, DateTime collectedOn)
        {
            Percentage = percentage;
            CollectedOn = collectedOn;
        }

        public Utilisation(int percentage)
        {
            Percentage = percentage;
            // The single-argument form stamps local DateTime.Now, so such entries compare only
            // sensibly with other local times.
            CollectedOn = DateTime.Now;
        }

        public DateTime CollectedOn { get; set; }
        public int Percentage { get; set; }
    }

    public class UtilisationCollection : IXmlSerializable
    {
        private readonly object _utilisationCollectionLockHandle = new object();
        private List<Utilisation> _utilisations;

        public UtilisationCollection()
        {
            _utilisations = new List<Utilisation>();
        }

        public int Count 
        { 
            get 
            {
                lock (_utilisationCollectionLockHandle)
                    return _utilisations.Count;
            }
        }

        public void Add(int percentage)
        {
            addUtilisationToCollection(new Utilisation(percentage));
        }

        public int AverageBetween(DateTime start, DateTime end)
        {
            Utilisation[] utilisatitons;
            
            lock (_utilisationCollectionLockHandle)
                utilisatitons = _utilisations.Where(u => u.CollectedOn >= start && u.CollectedOn <= end).ToArray();

            if (!utilisatitons.Any())
                return 0;

            // Math.Round uses banker's rounding and the result is clamped to 0..100: 40 and 41
            // average 40.5 and give 40, while 120 and 90 average 105 and give 100.
            return returnBetween((int)Math.Round(utilisatitons.Average(u => u.Percentage)), 0, 100);
        }

        private static int returnBetween(int valueToBound, int lowerBound, int upperBound)
        {
            return Math.Max(lowerBound, Math.Min(upperBound, valueToBound));
        }

        public void Add(int utilisation, DateTime collectedOn)
        {
            addUtilisationToCollection(new Utilisation(utilisation, collectedOn));
        }

        private void addUtilisationToCollection(Utilisation utilisation)
        {
            lock (_utilisationCollectionLockHandle)
                _utilisations.Add(utilisation);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var serializer = new XmlSerializer(typeof(List<Utilisation>));

            // An empty element holds no list, so it is consumed and the current list kept;
            // otherwise the list is replaced wholesale and the closing tag read.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;

            lock (_utilisationCollectionLockHandle)
                _utilisations = (List<Utilisation>)serializer.Deserialize(reader);

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var serializer = new XmlSerializer(typeof(List<Utilisation>));
            lock (_utilisationCollectionLockHandle)
                serializer.Serialize(writer, _utilisations);
        }

        /// <summary>
        /// Trims from the front only, stopping at the first entry not older than maxAge, so it
        /// relies on entries being in time order: times 1, 3, 2 with maxAge 3 remove just the
        /// first.
        /// </summary>
        public void RemoveOlderThan(DateTime maxAge)
        {
            lock (_utilisationCollectionLockHandle)
                while (_utilisations.Count > 0 && _utilisations[0].CollectedOn < maxAge)
                    _utilisations.RemoveAt(0);
        }
    }
}
