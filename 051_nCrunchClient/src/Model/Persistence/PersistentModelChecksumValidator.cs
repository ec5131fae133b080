/*
 * Checks a buffered cache file whose last 8 bytes hold a hash of all the bytes before them. On a
 * match it rewinds to the start and returns true; on a mismatch it returns false and leaves the
 * position at the end.
 */
using System.IO;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model.Persistence
{
    public class PersistentModelChecksumValidator
    {
        public static bool IsChecksumValid(BufferStream persistentModelData)
        {
            var reader = new BinaryReader(persistentModelData);

            var hash = persistentModelData.Hash(persistentModelData.Length - 8);
            persistentModelData.Seek(persistentModelData.Length - 8, SeekOrigin.Begin);
            var checksum = reader.ReadUInt64();

            if (hash.Value != checksum)
                return false;

            persistentModelData.Seek(0, SeekOrigin.Begin);
            return true;
        }
    }
}
