/*
 * Writes what BinaryReaderExtensions reads back. Nullable TimeSpan and DateTime values get a
 * presence flag, then their ticks. Nullable strings get a presence flag, then the string. String
 * arrays and dictionaries are prefixed with their count.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace nCrunch.Common
{
    public static class BinaryWriterExtensions
    {
        public static void Write(this BinaryWriter bw, TimeSpan? timeSpan)
        {
            if (timeSpan.HasValue)
            {
                bw.Write(true);
                bw.Write(timeSpan.Value.Ticks);
            }
            else
            {
                bw.Write(false);
            }
        }

        public static void Write(this BinaryWriter bw, DateTime? dateTime)
        {
            if (dateTime.HasValue)
            {
                bw.Write(true);
                bw.Write(dateTime.Value.Ticks);
            }
            else
            {
                bw.Write(false);
            }
        }

        public static void WriteNullableString(this BinaryWriter bw, string str)
        {
            if (str != null)
            {
                bw.Write(true);
                bw.Write(str);
            }
            else
            {
                bw.Write(false);
            }
        }

        public static void WriteStringArray(this BinaryWriter bw, string[] stringArray)
        {
            bw.Write(stringArray.Length);
            for (var i = 0; i < stringArray.Length; i++)
                bw.Write(stringArray[i]);
        }

        public static void WriteStringDictionary(this BinaryWriter bw, IDictionary<string, string> stringDictionary)
        {
            // A null dictionary is written as a count of zero, so it reads back as an empty
            // dictionary rather than null.
            if (stringDictionary == null)
            {
                bw.Write(0);
                return;
            }

            bw.Write(stringDictionary.Count);

            foreach (var kvp in stringDictionary)
            {
                bw.Write(kvp.Key);

                // Null values get no flag of their own and are written as empty strings, which the
                // reader turns back into null. A real empty-string value also comes back as null.
                if (kvp.Value == null)
                    bw.Write(string.Empty);
                else
                    bw.Write(kvp.Value);
            }
        }
    }
}
