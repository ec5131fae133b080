/*
 * Describes a storage directory with a data limit, a pruning threshold percentage and a reserved
 * disk space, encoded as text such as "Path=D:\Data;DataLimit=500". FromString parses that form.
 * ToString writes it, leaving out any value equal to its default, so a directory with default
 * settings prints only its path. Equals compares all four settings.
 */
using System;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
	[Serializable]
	public class RdiStorageDirectory 
	{
		/// <summary>
		/// These defaults apply when a setting is absent from the text, and they decide what
		/// ToString leaves out.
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

		public static RdiStorageDirectory FromString(string encodedStorageDirectory)
		{
			// For example, "Path=D:\Data;DataLimit=500" gives the path D:\Data, a data limit of
			// 500 and default values for the other two settings.
			var components = encodedStorageDirectory.Split(';');

			var storageDirectory = components[0].GetAllTextAfterSubstring("=");
			// An empty path returns a directory with a null path and default settings, and any
			// later components are ignored.
			if (storageDirectory.IsEmptyOrNull())
				return new RdiStorageDirectory(null);

			var result = new RdiStorageDirectory(DirectoryPath.FromAbsoluteOrRelativePath(storageDirectory));

			foreach (var component in components.Skip(1))
			{
				// Unknown keys are skipped. uint.Parse throws on values that are non-numeric,
				// negative or too large.
				var keyValues = component.Split('=');
				var key = keyValues[0];
				var value = keyValues[1];

				if (key == "DataLimit")
					result.DataLimitInMB = uint.Parse(value);
                else if (key == "DataPruningThreshold")
                    result.DataPruningThresholdPercentage = uint.Parse(value);
                else if (key == "ReservedDiskSpace")
                    result.ReservedDiskSpaceInMB = uint.Parse(value);
			}

			return result;
		}
		
		public override bool Equals(object obj)
		{
			var directory = obj as RdiStorageDirectory;

			if (directory == null)
				return false;

			// The paths are compared with DirectoryPath's == operator.
			var result = StoragePath == directory.StoragePath &&
			             DataLimitInMB == directory.DataLimitInMB &&
                         DataPruningThresholdPercentage == directory.DataPruningThresholdPercentage &&
                         ReservedDiskSpaceInMB == directory.ReservedDiskSpaceInMB;

			return result;
		}
		
		public override string ToString()
		{
			var builder = new StringBuilder("Path=" + StoragePath);

			// Only values that differ from their defaults are written, and FromString fills absent
			// keys with defaults, so parsing this output restores the same settings.
			if (DataLimitInMB != DefaultDataLimitInMB)
				builder.Append(";DataLimit=" + DataLimitInMB);

            if (DataPruningThresholdPercentage != DefaultDataPruningThresholdPercentage)
                builder.Append(";DataPruningThreshold=" + DataPruningThresholdPercentage);

            if (ReservedDiskSpaceInMB != DefaultReservedDiskSpaceInMB)
                builder.Append(";ReservedDiskSpace=" + ReservedDiskSpaceInMB);

			return builder.ToString();
		}

		public DirectoryPath StoragePath { get; set; }
        
		public uint DataLimitInMB { get; set; }
        
        public uint DataPruningThresholdPercentage { get; set; }

        public uint ReservedDiskSpaceInMB { get; set; }
	}
}
