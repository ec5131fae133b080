/*
 * Holds an ordered list of storage directories and encodes it as each directory's string joined by
 * commas. FromString splits on commas and skips empty pieces. Clone round-trips through ToString
 * and FromString. Equals requires the same count and pairwise equal directories in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    [Serializable]
    public class RdiStorageSettings
    {
        public RdiStorageSettings()
        {
            Directories = new List<RdiStorageDirectory>();
        }

        public List<RdiStorageDirectory> Directories
        {
            get;
            set;
        }

        public static RdiStorageSettings FromString(string encodedData)
        {
            var encodedSnapshotStorageDirectories = encodedData.Split(',');
            var result = new RdiStorageSettings();
            result.Directories.Clear();
            foreach (var encodedStorageDirectory in encodedSnapshotStorageDirectories)
            {
                // Empty pieces, such as those from an empty string or a trailing comma, add
                // nothing, so "" yields an empty list.
                if (encodedStorageDirectory.Length > 0)
                    result.Directories.Add(RdiStorageDirectory.FromString(encodedStorageDirectory));
            }

            return result;
        }

        public RdiStorageSettings Clone()
        {
            // The copy is rebuilt from text, so it holds new directory objects and later edits to
            // its entries do not affect this instance.
            return RdiStorageSettings.FromString(ToString());
        }

        public override bool Equals(object obj)
        {
            var other = obj as RdiStorageSettings;
            if (other == null)
                return false;

            if (other.Directories.Count != Directories.Count)
                return false;

            for (int i = 0; i < Directories.Count; i++)
            {
                if (!Directories[i].Equals(other.Directories[i]))
                    return false;
            }

            return true;
        }

        public override string ToString()
        {
            var result = new StringBuilder();

            bool first = true;

            foreach (var directory in Directories)
            {
                if (first)
                    first = false;
                else
                    result.Append(',');

                result.Append(directory.ToString());
            }

            return result.ToString();
        }
    }
}
