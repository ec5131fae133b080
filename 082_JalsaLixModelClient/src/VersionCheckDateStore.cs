/*
 * Persists one date per product and version pair as a tick count, in a file under the local
 * application data folder. Storing and retrieving swallow every exception, so a failed write is
 * silently lost. A missing, unreadable or malformed file reads back as null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace JalsaLix.Model.Client
{
    public class VersionCheckDateStore
    {
        public void StoreVersionCheckDate(string productId, string versionId, DateTime expiryDate)
        {
            try
            {
                var storagePath = getStoragePath(productId, versionId);
                WriteDate(storagePath, expiryDate);
            }
            catch
            {
            }
        }

        public DateTime? RetrieveVersionCheckDate(string productId, string versionId)
        {
            try
            {
                var storagePath = getStoragePath(productId, versionId);
                return ReadDate(storagePath);
            }
            catch
            {
                return null;
            }
        }

        public static string getStoragePath(string productId, string versionId)
        {
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            // The folder is created on demand, so the first store on a machine works without
            // setup.
            folder = Path.Combine(folder, "GARMEREL");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            // The file name is the two ids joined directly, so "A" and "1.2" give "A1.2". This
            // also means "A1" with ".2" maps to the same file.
            return folder + @"\" + generateFileName(productId,versionId);
        }

        private static string generateFileName(string productId, string versionId)
        {
            return new string((productId + versionId).ToArray());
        }

        private DateTime? ReadDate(string storagePath)
        {
            if (!File.Exists(storagePath))
                return null;

            using (var streamReader = new FileStream(storagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var binaryReader = new BinaryReader(streamReader, Encoding.Unicode))
            {
                // ReadString expects the length-prefixed Unicode string that WriteDate produces,
                // so both methods must keep the same format and encoding.
                var storedDate = binaryReader.ReadString();
                // Only ticks are stored, so the returned DateTime has Unspecified kind.
                // Non-numeric content throws here and becomes null in the caller.
                return new DateTime(Int64.Parse(storedDate));
            }
        }

        private void WriteDate(string storagePath, DateTime date)
        {
            // FileMode.Create replaces any earlier date for the same pair.
            using (var streamWriter = new FileStream(storagePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var binaryWriter = new BinaryWriter(streamWriter, Encoding.Unicode))
            {
                var dateString = date.Ticks.ToString();
                binaryWriter.Write(dateString);
            }
        }
    }
}
