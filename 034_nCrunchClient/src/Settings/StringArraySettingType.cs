/*
 * Base for settings that hold a list of strings. The public constructor converts each given object
 * with ToString into the stored array, and ToString describes the list by its count for display.
 */
using System;
using System.Collections;
using System.Linq;

namespace nCrunch.Common
{
    public abstract class StringArraySettingType : IEnumerable
    {
        protected string[] _values;

        /// <summary>
        /// Leaves _values null, so a subclass must assign it before Values, ToString or enumeration
        /// are used.
        /// </summary>
        protected StringArraySettingType()
        {
        }

        public StringArraySettingType(object[] values)
        {
            _values = values.Select(x => x.ToString()).ToArray();
        }

        public string[] Values
        {
            get { return _values; }
        }

        public override string ToString()
        {
            int count = Values.Length;

            // Example: zero values give an empty string, one gives "1 file", and three give "3
            // files".
            if (count == 0)
                return String.Empty;

            if (count == 1)
                return "1 file";

            return count + " files";
        }

        public IEnumerator GetEnumerator()
        {
            return Values.GetEnumerator();
        }
    }
}
