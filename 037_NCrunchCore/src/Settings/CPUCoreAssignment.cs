/*
 * Holds a set of CPU core indices parsed from, and written back to, a comma-separated descriptor
 * such as an XML element's value. Raw parsed values are kept and counted, duplicates and
 * out-of-range indices included. GetRealCores filters them against the shared, writable
 * NumberOfProcessorCores. Invert and both default builders also read that value, so changing it
 * changes their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.Core.Settings
{
    public class CPUCoreAssignment
    {
        public static int NumberOfProcessorCores = EnvironmentHelper.LogicalProcessorCount;
        private readonly int[] _cores;

        private string CoreDescriptor => createCoreDescriptor(_cores);

        /// <summary>
        /// Counts raw entries: "0,0,99" on 4 cores gives 3 here, while GetRealCores gives only [0].
        /// </summary>
        public int NumberOfCoresAssigned => _cores.Count();

        public CPUCoreAssignment(string coreDescriptor)
        {
            _cores = splitAndParse(coreDescriptor);
        }

        private CPUCoreAssignment(int[] cores)
        {
            _cores = cores;
        }

        public static CPUCoreAssignment FromXml(XElement xml)
        {
            return new CPUCoreAssignment(xml.Value);
        }

        public void ToXml(XElement xml)
        {
            xml.Value = CoreDescriptor;
        }

        public static CPUCoreAssignment FromNumberOfCores(int numberOfCores)
        {
            var cores = new List<int>();
            for (var n = 0; n < numberOfCores; n++)
                cores.Add(n);
            return new CPUCoreAssignment(cores.ToArray());
        }

        public CPUCoreAssignment Invert()
        {
            // Takes every machine core that is not a real assigned core: on 4 cores, "0,1" inverts
            // to [2,3].
            return new CPUCoreAssignment(getIntegerValuesFor(NumberOfProcessorCores).Except(GetRealCores()).ToArray());
        }

        private static string createCoreDescriptor(int[] cores)
        {
            return string.Join(",", cores.Select(i => i.ToString()).ToArray());
        }

        private static int[] getIntegerValuesFor(int number)
        {
            var result = new int[number];
            for (var n = 0; n < number; n++)
                result[n] = n;
            return result;
        }

        public int[] GetRealCores()
        {
            return _cores.Distinct().Where(checkCoreActuallyExists).ToArray();
        }

        private static int[] splitAndParse(string descriptor)
        {
            // Drops pieces that do not parse as integers, so "1,,x,3" yields [1,3]; the descriptor
            // must not be null, since Split is called on it.
            return descriptor.Split(',').Where(s => !s.IsEmptyOrNull() && int.TryParse(s, out _)).Select(int.Parse).ToArray();
        }

        private static bool checkCoreActuallyExists(int coreId)
        {
            return coreId >= 0 && coreId < NumberOfProcessorCores;
        }

        public static CPUCoreAssignment GetDefaultCrunchCoreDescriptor()
        {
            return new CPUCoreAssignment(getDefaultCrunchCoreDescriptor());
        }

        public static CPUCoreAssignment GetDefaultUICoreDescriptor()
        {
            return new CPUCoreAssignment(getDefaultUICores());
        }

        public static CPUCoreAssignment FromString(string coreDescriptor)
        {
            return new CPUCoreAssignment(coreDescriptor);
        }

        public override string ToString()
        {
            return CoreDescriptor;
        }

        public static bool IsValid(string coreDescriptor)
        {
            // True when every non-empty piece parses, so an empty string is valid and "1,a" is
            // not.
            return !coreDescriptor.Split(',').Any(s => !s.IsEmptyOrNull() && !int.TryParse(s, out _));
        }

        private static int[] getDefaultUICores()
        {
            var result = new List<int>();
            // Compares against a decimal half so odd counts round up: 4 cores give [0,1], 5 give
            // [0,1,2], and 1 gives [0].
            for (var n = 0; n < Math.Max(NumberOfProcessorCores / 2m, 1); n++)
                result.Add(n);
            return result.ToArray();
        }

        private static int[] getDefaultCrunchCoreDescriptor()
        {
            // With one core, the crunch and UI defaults both get core 0, because removing the UI
            // cores would otherwise leave nothing.
            if (NumberOfProcessorCores == 1)
                return new[] { 0 };

            var coreDescriptor = new List<int>();
            for (var n = 0; n < NumberOfProcessorCores; n++)
                coreDescriptor.Add(n);

            // Keeps the cores above the UI half: 4 cores give [2,3], and 5 give [3,4].
            return coreDescriptor.Except(getDefaultUICores()).ToArray();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is CPUCoreAssignment))
                return false;
            var p2 = ((CPUCoreAssignment)obj)._cores;
            return _cores.IsIdenticalTo(p2);
        }
    }
}
