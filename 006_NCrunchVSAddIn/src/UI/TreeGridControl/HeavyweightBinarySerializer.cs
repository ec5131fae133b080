/*
 * Writes objects to a BinaryWriter with BinaryFormatter and reads them back. A single object gets
 * a presence flag before its payload, so null round-trips as default. A list gets an Int32 count
 * and then each item's payload straight onto the underlying stream, with no per-item flag. Reads
 * must follow the same order as the writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public class HeavyweightBinarySerializer
    {
        private readonly BinaryFormatter _formatter;

        public HeavyweightBinarySerializer()
        {
            _formatter = new BinaryFormatter();
        }

        public void Serialize(object obj, BinaryWriter writer)
        {
            if (obj == null)
                writer.Write(false);
            else
            {
                writer.Write(true);

                // The object is formatted into a memory stream first; GetBuffer returns the whole
                // backing array, which can be longer than the data, so only Length bytes are
                // written.
                var ms = new MemoryStream();
                _formatter.Serialize(ms, obj);
                writer.Write(ms.GetBuffer(), 0, (int)ms.Length);
            }
        }

        public T Deserialize<T>(BinaryReader reader) where T : class
        {
            // The payload is read from BaseStream directly, right after the flag read through the
            // reader.
            return reader.ReadBoolean()
                   ? (T)_formatter.Deserialize(reader.BaseStream)
                   : default(T);
        }

        public void SerializeList<T>(IList<T> list, BinaryWriter writer)
        {
            writer.Write(list.Count);

            foreach (var item in list)
                _formatter.Serialize(writer.BaseStream, item);
        }

        public IList<T> DeserializeList<T>(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            var result = new List<T>(count);

            // Counting down from count reads exactly count items; a count of zero yields an empty
            // list.
            for (var i = count; i > 0; i--)
                result.Add((T)_formatter.Deserialize(reader.BaseStream));

            return result;
        }
    }
}
