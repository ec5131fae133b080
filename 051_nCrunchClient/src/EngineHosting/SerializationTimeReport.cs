/*
 * Sums elapsed milliseconds per type from the Windows tick counter: a start call stores the tick
 * count, the matching end call adds the difference to that type's total under a lock, and the
 * report lists totals from largest down. Only one start tick is kept per report, so start and end
 * calls must pair up one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using nCrunch.Common;

namespace nCrunch.Client.EngineHosting
{
    public class SerializationTimeReport
    {
        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();

        private string _reportName;
        private Dictionary<Type, long> _serializationTimesByType = new Dictionary<Type, long>();

        private long _start;

        public SerializationTimeReport(string reportName)
        {
            _reportName = reportName;
        }

        public long GetTotalTimeSpentInSerialization()
        {
            return _serializationTimesByType.Sum(p => p.Value);
        }

        public string GetReportText()
        {
            var reportBuilder = new StringBuilder("---- SERIALIZATION BOTTLENECK REPORT: " + _reportName);
            reportBuilder.AppendLine();
            reportBuilder.AppendLine("Serialization times:");

            lock (_serializationTimesByType)
            {
                foreach (var entry in _serializationTimesByType.OrderByDescending(p => p.Value))
                    reportBuilder.AppendLine(entry.Key.FullName + " = " + entry.Value.FormatAsSeparatedString());
            }

            reportBuilder.AppendLine();

            return reportBuilder.ToString();
        }

        public void LogSerializationActionStart()
        {
            _start = GetTickCount();
        }

        public void LogSerializationActionEnd(Type type)
        {
            // Example: start at tick 1000, end at 1250 adds 250 to the type's total.
            var duration = GetTickCount() - _start;
            lock (_serializationTimesByType)
            {
                // A new type starts at zero, so durations of 30 then 20 total 50.
                if (!_serializationTimesByType.TryGetValue(type, out long previousDuration))
                    previousDuration = 0;

                _serializationTimesByType[type] = previousDuration + duration;
            }
        }
    }
}
