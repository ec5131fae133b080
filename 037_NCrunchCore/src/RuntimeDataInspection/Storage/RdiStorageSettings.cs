/*
 * Holds the list of storage directories and converts it to and from a comma-separated string, with
 * each entry in RdiStorageDirectory's own string form. Clone uses that round trip, and Equals
 * compares entries one by one in order.
 */
using System.Collections.Generic;
using System.Text;
using nCrunch.Common.IO;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    [System.Serializable]
    public class RdiStorageSettings
    {
        public List<RdiStorageDirectory> Directories { get; set; }

        public RdiStorageSettings()
        {
            Directories = new List<RdiStorageDirectory>();
        }

        /// <summary>
        /// Empty segments are skipped, so an empty string or a trailing comma adds no entry. For
        /// example, "a,,b" yields two directories, each parsed by RdiStorageDirectory.FromString.
        /// </summary>
        public static RdiStorageSettings FromString(string encodedData)
        {
            string[] directories = encodedData.Split(',');
            RdiStorageSettings storageSettings = new RdiStorageSettings();
            storageSettings.Directories.Clear();
            foreach (string encodedDirectory in directories)
            {
                if (encodedDirectory.Length > 0)
                    storageSettings.Directories.Add(RdiStorageDirectory.FromString(encodedDirectory));
            }
            return storageSettings;
        }

        /// <summary>
        /// Copies by writing to a string and parsing it back, so only what the string form carries
        /// is copied.
        /// </summary>
        public RdiStorageSettings Clone()
        {
            return FromString(ToString());
        }

        /// <summary>
        /// Order matters: the same directories in a different order are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            RdiStorageSettings other = obj as RdiStorageSettings;
            if (other == null)
                return false;

            if (other.Directories.Count != Directories.Count)
                return false;

            for (int i = 0; i < Directories.Count; i++)
                if (!Directories[i].Equals(other.Directories[i]))
                    return false;

            return true;
        }

        /// <summary>
        /// Joins the entries with commas, with no leading or trailing separator, which is the
        /// format FromString splits.
        /// </summary>
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();
            bool first = true;
            foreach (RdiStorageDirectory directory in Directories)
            {
                if (first)
                    first = false;
                else
                    buffer.Append(',');

                buffer.Append(directory.ToString());
            }
            return buffer.ToString();
        }
    }
}
