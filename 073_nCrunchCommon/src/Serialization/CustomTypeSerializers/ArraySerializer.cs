/*
 * Writes and reads every array type except object[], which ObjectArraySerializer takes, as an
 * element count followed by the contents. Multi-dimensional arrays add their rank and the length
 * of each dimension, then their elements in row-major order through a recursive walk that shares
 * one coordinate array. One-dimensional arrays of byte, long, ulong, int, uint, bool and char go
 * straight through the reader and writer, with bools packed eight to a byte. Any other element
 * type is handed to the main serializer one item at a time.
 */
using System;
using nCrunch.Common.Containers;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class ArraySerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type.IsArray && type != typeof(object[]);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            // The length is read before the rank check, which mirrors the writer.
            // Multi-dimensional arrays write their total Count first and then their own rank and
            // dimension sizes, unless the Count is zero: then nothing follows, and the array is
            // rebuilt with every dimension sized zero.
            int size = context.Reader.ReadInt32();
            // The element type comes from the contract's CLR type, not from the stream, so the
            // reader must be given the same array type that was written.
            Type itemType = type.ClrType.GetElementType();

            if (type.ClrType.IsArray && type.ClrType.GetArrayRank() > 1)
            {
                if (size == 0)
                    return Array.CreateInstance(itemType, new int[type.ClrType.GetArrayRank()]);

                return readMultiDimensionalArray(context, itemType, cacheCollectionContents);
            }

            // These fast paths read exactly the count written earlier and rely on the writer
            // having used the matching typed Write.
            if (itemType == typeof(byte))
                return context.Reader.ReadBytes(size);

            if (itemType == typeof(long))
                return context.Reader.ReadLongArray(size);

            if (itemType == typeof(ulong))
                return context.Reader.ReadULongArray(size);

            if (itemType == typeof(int))
                return context.Reader.ReadIntArray(size);

            if (itemType == typeof(uint))
                return context.Reader.ReadUIntArray(size);

            // Bools arrive packed into bytes: 10 values take (10 + 7) / 8 = 2 bytes, and the count
            // 10 is passed to UnpackBits along with them.
            if (itemType == typeof(bool))
                return ArrayConverter.UnpackBits(context.Reader.ReadBytes((size + 7) / 8), size);

            if (itemType == typeof(char))
                return context.Reader.ReadCharArray(size);

            // Fallback for all other element types: each item is read through the main serializer
            // using the element type, then stored by index.
            Array list = Array.CreateInstance(itemType, size);
            for (int i = 0; i < size; i++)
            {
                object item = context.Serializer.Deserialize(context, itemType, cacheCollectionContents);

                try
                {
                    list.SetValue(item, i);
                }
                catch (InvalidCastException)
                {
                    string str = item as string;
                    if (str != null)
                        throw new Exception("Cannot store '" + str + "' inside " + list.GetType().FullName);
                    throw new Exception("Cannot store " + item.GetType().FullName + " inside " + list.GetType().FullName);
                }
            }

            return list;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            // For a multi-dimensional array IList.Count is the total element count, so a 2 by 3
            // array gives 6, which is what the reader sees first.
            int size = ((System.Collections.IList)value).Count;
            context.Writer.Write(size);

            // An empty array writes only its count of zero, which matches the reader's zero-size
            // shortcuts.
            if (size > 0)
            {
                Type itemType = value.GetType().GetElementType();
                if (itemType == null)
                    throw new Exception("Unable to identify instance type from list '" + value.GetType() + "'.  Check this data type is supported by the ArraySerializer");

                Array list = value as Array;
                // Rank is checked before the element-type fast paths, so a two-dimensional int
                // array goes through the element-by-element writer rather than Write(int[]).
                if (list != null && list.Rank > 1)
                {
                    writeMultiDimensionalArray(context, list, itemType, cacheCollectionContents);
                    return;
                }

                // The type checks here must keep the same order and membership as the reader's.
                if (itemType == typeof(byte))
                {
                    context.Writer.Write((byte[])value);
                    return;
                }

                if (itemType == typeof(long))
                {
                    context.Writer.Write((long[])value);
                    return;
                }

                if (itemType == typeof(ulong))
                {
                    context.Writer.Write((ulong[])value);
                    return;
                }

                if (itemType == typeof(int))
                {
                    context.Writer.Write((int[])value);
                    return;
                }

                if (itemType == typeof(uint))
                {
                    context.Writer.Write((uint[])value);
                    return;
                }

                if (itemType == typeof(bool))
                {
                    context.Writer.Write(ArrayConverter.PackBits((bool[])value));
                    return;
                }

                if (itemType == typeof(char))
                {
                    context.Writer.Write((char[])value);
                    return;
                }

                // Each item is written through the main serializer with the array's element type,
                // in index order, which is the order the reader's loop expects.
                System.Collections.IList items = (System.Collections.IList)value;
                foreach (object item in items)
                    context.Serializer.Serialize(context, item, itemType, cacheCollectionContents);
            }
        }

        /// <summary>
        /// Writes the rank, then each dimension's length, then the elements. After the count of 6,
        /// a 2 by 3 array produces 2, 2, 3, followed by [0,0], [0,1], [0,2], [1,0], [1,1], [1,2].
        /// </summary>
        private void writeMultiDimensionalArray(SerializationContext context, Array array, Type instanceType, bool cacheCollectionContents)
        {
            int[] coords = new int[array.Rank];
            int[] dimensionSizes = new int[array.Rank];
            context.Writer.Write(array.Rank);
            for (int dim = 0; dim < array.Rank; dim++)
            {
                int size = array.GetLength(dim);
                dimensionSizes[dim] = size;
                context.Writer.Write(size);
            }

            writeArrayDimension(context, array, instanceType, cacheCollectionContents, 0, dimensionSizes, coords);
        }

        /// <summary>
        /// Recurses one dimension per level and overwrites the shared coords in place. Only the
        /// last dimension reads values, so the last index varies fastest.
        /// </summary>
        private void writeArrayDimension(SerializationContext context, Array array, Type instanceType, bool cacheCollectionContents, int dimension, int[] dimensionSizes, int[] coords)
        {
            for (int i = 0; i < dimensionSizes[dimension]; i++)
            {
                coords[dimension] = i;
                if (dimension == dimensionSizes.Length - 1)
                    context.Serializer.Serialize(context, array.GetValue(coords), instanceType, cacheCollectionContents);
                else
                    writeArrayDimension(context, array, instanceType, cacheCollectionContents, dimension + 1, dimensionSizes, coords);
            }
        }

        /// <summary>
        /// Reads the rank and lengths that writeMultiDimensionalArray wrote after the count,
        /// allocates the array, and fills it in the same row-major order.
        /// </summary>
        private object readMultiDimensionalArray(DeserializationContext context, Type instanceType, bool cacheCollectionContents)
        {
            int dims = context.Reader.ReadInt32();
            int[] dimensionSizes = new int[dims];
            for (int dim = 0; dim < dims; dim++)
                dimensionSizes[dim] = context.Reader.ReadInt32();

            Array array = Array.CreateInstance(instanceType, dimensionSizes);
            int[] coords = new int[dims];
            readArrayDimension(context, array, instanceType, cacheCollectionContents, 0, dimensionSizes, coords);

            return array;
        }

        private void readArrayDimension(DeserializationContext context, Array array, Type instanceType, bool cacheCollectionContents, int dimension, int[] dimensionSizes, int[] coords)
        {
            for (int i = 0; i < dimensionSizes[dimension]; i++)
            {
                coords[dimension] = i;
                if (dimension == dimensionSizes.Length - 1)
                {
                    object value = context.Serializer.Deserialize(context, instanceType, cacheCollectionContents);
                    array.SetValue(value, coords);
                }
                else
                    readArrayDimension(context, array, instanceType, cacheCollectionContents, dimension + 1, dimensionSizes, coords);
            }
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new [] { fieldType.GetElementType() };
        }

        private static readonly char[] _nullCharArray = new char[0];
    }
}
