/*
 * Writes objects with BinaryFormatter into a caller-owned BinaryWriter and reads them back from a
 * BinaryReader's underlying stream. A single object is prefixed by a boolean presence flag, and a
 * list is prefixed by its Int32 count. Reads must mirror the same sequence of calls that produced
 * the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace nCrunch.Common.Serialization
{
    public class HeavyweightBinarySerializer
    {
        private readonly BinaryFormatter _binaryFormatter;

        public HeavyweightBinarySerializer()
        {
            _binaryFormatter = new BinaryFormatter();
        }

        public void Serialize(object obj, BinaryWriter writer)
        {
            if (obj == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);

                var stream = new MemoryStream();

                _binaryFormatter.Serialize(stream, obj);
                // GetBuffer can be longer than the data, so only Length bytes are copied.
                writer.Write(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        public T Deserialize<T>(BinaryReader reader) where T : class
        {
            if (!reader.ReadBoolean())
                return default(T);

            // The formatter reads straight from the base stream, just past the flag.
            return (T)_binaryFormatter.Deserialize(reader.BaseStream);
        }

        public void SerializeList<T>(IList<T> list, BinaryWriter writer)
        {
            // List items carry no presence flag, unlike Serialize.
            writer.Write(list.Count);

            foreach (var i in list)
                _binaryFormatter.Serialize(writer.BaseStream, i);    
        }

        public IList<T> DeserializeList<T>(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            // A negative count makes the List constructor throw ArgumentOutOfRangeException, while
            // zero yields an empty list.
            var list = new List<T>(count);

            for (; count > 0; count--)
                list.Add((T)_binaryFormatter.Deserialize(reader.BaseStream));

            return list;
        }
    }
}
