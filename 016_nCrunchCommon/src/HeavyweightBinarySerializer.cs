/*
 * Writes objects to a binary stream and reads them back using BinaryFormatter. A single object
 * gets a boolean presence flag before its formatter payload, so null round-trips as null. A list
 * gets an Int32 count followed by that many formatter payloads, with no flags. Each read call must
 * mirror the write call used, since nothing records which layout was written.
 */
namespace nCrunch.Common
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Runtime.Serialization.Formatters.Binary;

    public class HeavyweightBinarySerializer
    {
        private readonly BinaryFormatter formatter;

        public HeavyweightBinarySerializer()
        {
            this.formatter = new BinaryFormatter();
        }

        public void Serialize(object obj, BinaryWriter writer)
        {
            if (obj == null)
            {
                writer.Write(false);
                return;
            }

            writer.Write(true);
            var stream = new MemoryStream();
            this.formatter.Serialize(stream, obj);
            // GetBuffer returns the whole internal buffer, so only the first Length bytes are
            // written, skipping unused capacity.
            writer.Write(stream.GetBuffer(), 0, (int)stream.Length);
        }

        public T Deserialize<T>(BinaryReader reader) where T : class
        {
            if (!reader.ReadBoolean())
                return default(T);

            return (T)this.formatter.Deserialize(reader.BaseStream);
        }

        public void SerializeList<T>(IList<T> list, BinaryWriter writer)
        {
            writer.Write(list.Count);
            foreach (var item in list)
                this.formatter.Serialize(writer.BaseStream, item);
        }

        public IList<T> DeserializeList<T>(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            var list = new List<T>(count);

            for (; count > 0; count--)
                list.Add((T)this.formatter.Deserialize(reader.BaseStream));

            return list;
        }
    }
}
