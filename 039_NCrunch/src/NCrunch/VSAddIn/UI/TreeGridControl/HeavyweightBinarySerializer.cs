/*
 * Writes objects and lists to a binary stream with BinaryFormatter and reads them back in the same
 * order. A single object is prefixed with a boolean presence flag, so null survives a round trip.
 * A list is prefixed with its Int32 count, followed by each item formatted directly onto the
 * writer's underlying stream.
 */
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
            {
                writer.Write(false);
                return;
            }

            writer.Write(true);

            var buffer = new MemoryStream();
            _formatter.Serialize(buffer, obj);
            // GetBuffer can return an array longer than the data written, so only Length bytes are
            // copied.
            writer.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
        }

        public T Deserialize<T>(BinaryReader reader) where T : class
        {
            var notNull = reader.ReadBoolean();

            if (notNull)
                return (T)_formatter.Deserialize(reader.BaseStream);

            return null;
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

            for (; count > 0; count--)
                result.Add((T)_formatter.Deserialize(reader.BaseStream));

            return result;
        }
    }
}
