/*
 * Writes objects and lists to a binary stream through BinaryFormatter and reads them back. Each
 * single object is preceded by a boolean presence flag, so null round-trips to the default; a list
 * is preceded by its Int32 count. Nothing else marks where payloads begin, so reads must mirror
 * writes call for call.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
	public class HeavyweightBinarySerializer
	{
		private readonly BinaryFormatter formatter;

		public HeavyweightBinarySerializer()
		{
			formatter = new BinaryFormatter();
		}

		public void Serialize(object obj, BinaryWriter writer)
		{
			if (obj == null)
			{
				writer.Write(false);
				return;
			}
			writer.Write(true);

			MemoryStream workStream = new MemoryStream();
			formatter.Serialize(workStream, obj);
			// GetBuffer can be longer than the data written, so only Length bytes are copied.
			writer.Write(workStream.GetBuffer(), 0, (int) workStream.Length);
		}

		public T Deserialize<T>(BinaryReader reader) where T : class
		{
			if (!reader.ReadBoolean())
				return default(T);

			return (T) formatter.Deserialize(reader.BaseStream);
		}

		public void SerializeList<T>(IList<T> list, BinaryWriter writer)
		{
			writer.Write(list.Count);
			foreach (var item in list)
			{
				formatter.Serialize(writer.BaseStream, item);
			}
		}

		public IList<T> DeserializeList<T>(BinaryReader reader)
		{
			int itemCount = reader.ReadInt32();
			List<T> itemList = new List<T>(itemCount);
			while (itemCount > 0)
			{
				itemList.Add((T) (formatter.Deserialize(reader.BaseStream)));
				itemCount--;
			}
			return itemList;
		}
	}
}
