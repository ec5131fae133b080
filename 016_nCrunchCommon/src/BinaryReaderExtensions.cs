/*
 * Reads the layouts that BinaryWriterExtensions writes. String arrays and dictionaries start with
 * an Int32 count. Nullable strings, TimeSpans and DateTimes start with a boolean presence flag,
 * and the time values are stored as ticks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace nCrunch.Common
{
    public static class BinaryReaderExtensions
    {
        public static string[] ReadStringArray(this BinaryReader br)
        {
            var length = br.ReadInt32();
            var array = new string[length];

            for (var i = 0; i < array.Length; i++)
                array[i] = br.ReadString();

            return array;
        }

        public static Dictionary<string, string> ReadStringDictionary(this BinaryReader br)
        {
            var length = br.ReadInt32();
            var result = new Dictionary<string, string>(length);

            for (var i = 0; i < length; i++)
            {
                var key = br.ReadString();
                var value = br.ReadString();

                // The writer stores null values as empty strings, so an empty string always reads
                // back as null. A key repeated in the stream keeps its last value.
                if (value == string.Empty)
                    value = null;

                result[key] = value;
            }

            return result;
        }

        public static TimeSpan? ReadNullableTimeSpan(this BinaryReader br)
        {
            if (br.ReadBoolean())
                return new TimeSpan(br.ReadInt64());

            return null;
        }

        public static DateTime? ReadNullableDateTime(this BinaryReader br)
        {
            // Only ticks are stored, so the DateTime comes back with an unspecified Kind.
            if (br.ReadBoolean())
                return new DateTime(br.ReadInt64());

            return null;
        }

        public static string ReadNullableString(this BinaryReader br)
        {
            if (br.ReadBoolean())
                return br.ReadString();

            return null;
        }

        public static string TryReadString(this BinaryReader br)
        {
            // Returns null at the end of the stream instead of throwing, which lets a trailing
            // optional field be absent. The stream must support Position and Length.
            if (br.BaseStream.Position == br.BaseStream.Length)
                return null;

            return br.ReadString();
        }

        public static bool? TryReadBoolean(this BinaryReader br)
        {
            if (br.BaseStream.Position == br.BaseStream.Length)
                return null;

            return br.ReadBoolean();
        }
    }
}
