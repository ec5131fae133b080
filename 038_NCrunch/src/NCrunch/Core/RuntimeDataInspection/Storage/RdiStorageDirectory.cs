/*
 * Describes one storage directory with a size limit, a pruning threshold percentage and a reserved
 * disk space figure, and converts it to and from a semicolon-separated text form. ToString writes
 * "Path=" first and then appends only the settings that differ from their defaults. FromString
 * reads the path from the first segment and leaves the default in place for any key it does not
 * find. Equals compares all four values.
 */
using System;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    [Serializable]
    public class RdiStorageDirectory
    {
        /// <summary>
        /// ToString omits any value equal to these defaults, so changing a default also changes
        /// what previously saved strings read back as.
        /// </summary>
        private const uint DefaultDataLimitInMB = 100000;
        private const uint DefaultDataPruningThresholdPercentage = 95;
        private const uint DefaultReservedDiskSpaceInMB = 5000;

        public RdiStorageDirectory(DirectoryPath storagePath)
        {
            StoragePath = storagePath;
            DataLimitInMB = DefaultDataLimitInMB;
            DataPruningThresholdPercentage = DefaultDataPruningThresholdPercentage;
            ReservedDiskSpaceInMB = DefaultReservedDiskSpaceInMB;
        }

        public DirectoryPath StoragePath
        {
            get;
            set;
        }

        public uint DataLimitInMB
        {
            get;
            set;
        }

        public uint DataPruningThresholdPercentage
        {
            get;
            set;
        }

        public uint ReservedDiskSpaceInMB
        {
            get; 
            set;
        }

        public static RdiStorageDirectory FromString(string encodedStorageDirectory)
        {
            var split = encodedStorageDirectory.Split(';');
            RdiStorageDirectory result = null;
            // The first segment is taken as the path entry whatever its key. For example,
            // "Path=C:\Rdi;DataLimit=500" gives path C:\Rdi and DataLimitInMB 500, and the other
            // two settings keep their defaults.
            var encodedPath = split[0].GetAllTextAfterSubstring("=");
            if (encodedPath.IsEmptyOrNull())
            {
                // With no path, the remaining segments are never read, so the result has a null
                // StoragePath and all default settings.
                result = new RdiStorageDirectory(null);
            }
            else
            {
                result = new RdiStorageDirectory(DirectoryPath.FromAbsoluteOrRelativePath(encodedPath, null));
                foreach (var encodedProperty in split.Skip(1))
                {
                    // Unknown keys are skipped. A segment without "=" throws on keyValue[1], and a
                    // non-numeric value throws from uint.Parse.
                    var keyValue = encodedProperty.Split('=');
                    var key = keyValue[0];
                    var value = keyValue[1];

                    if (key == "DataLimit")
                        result.DataLimitInMB = uint.Parse(value);
                    else if (key == "DataPruningThreshold")
                        result.DataPruningThresholdPercentage = uint.Parse(value);
                    else if (key == "ReservedDiskSpace")
                        result.ReservedDiskSpaceInMB = uint.Parse(value);
                }
            }

            return result;
        }

        public override bool Equals(object obj)
        {
            var other = obj as RdiStorageDirectory;
            if (other == null)
                return false;

            return StoragePath == other.StoragePath
                   && DataLimitInMB == other.DataLimitInMB
                   && DataPruningThresholdPercentage == other.DataPruningThresholdPercentage
                   && ReservedDiskSpaceInMB == other.ReservedDiskSpaceInMB;
        }

        public override string ToString()
        {
            // A null StoragePath produces just "Path=", which FromString reads back as a directory
            // with a null path.
            var result = new StringBuilder("Path=" + StoragePath);
            if (DataLimitInMB != DefaultDataLimitInMB)
                result.Append(";DataLimit=" + DataLimitInMB);
            if (DataPruningThresholdPercentage != DefaultDataPruningThresholdPercentage)
                result.Append(";DataPruningThreshold=" + DataPruningThresholdPercentage);
            if (ReservedDiskSpaceInMB != DefaultReservedDiskSpaceInMB)
                result.Append(";ReservedDiskSpace=" + ReservedDiskSpaceInMB);
            return result.ToString();
        }
    }
}
