/*
 * Serializes arrays other than object[] as an Int32 element count followed by the elements.
 * One-dimensional arrays of byte, long, ulong, int, uint, bool and char go through bulk reader and
 * writer calls, with bools packed into bits. Arrays of rank above one write their rank and each
 * dimension length, then every element in row-major order through the general serializer. Other
 * element types also go element by element through context.Serializer with the element type as the
 * declared type. Deserialize must test the same cases in the same order as Serialize, or the two
 * disagree on what follows the count.
 */
using System;
using System.Collections;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class ArraySerializer : ICustomTypeSerializer
    {
        public bool DoesApply( Type type )
        {
            // object[] is left out here because ObjectArraySerializer handles it.
            return type.IsArray && ( type != typeof( object[] ) );
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            var elementCount = context.Reader.ReadInt32();
            var elementType = type.ClrType.GetElementType();
            // For rank above one the count read here is the total element count, so zero means no
            // rank or lengths were written; the empty result then has every dimension length set
            // to zero.
            if ( type.ClrType.IsArray && ( type.ClrType.GetArrayRank() > 1 ) )
            {
                if ( elementCount == 0 )
                    return Array.CreateInstance( elementType, new int[type.ClrType.GetArrayRank()] );
                return readMultiDimensionalArray( context, elementType, cacheCollectionContents );
            }
            else if ( elementType == typeof( byte ) )
                return context.Reader.ReadBytes( elementCount );
            else if ( elementType == typeof( long ) )
                return context.Reader.ReadLongArray( elementCount );
            else if ( elementType == typeof( ulong ) )
                return context.Reader.ReadULongArray( elementCount );
            else if ( elementType == typeof( int ) )
                return context.Reader.ReadIntArray( elementCount );
            else if ( elementType == typeof( uint ) )
                return context.Reader.ReadUIntArray( elementCount );
            else if ( elementType == typeof( bool ) )
                return ArrayConverter.UnpackBits( context.Reader.ReadBytes( ( elementCount + 7 ) / 8 ), elementCount );
            else if ( elementType == typeof( char ) )
                return context.Reader.ReadCharArray( elementCount );
            else
            {
                var result = Array.CreateInstance( elementType, elementCount );
                for ( var i = 0; i < elementCount; i++ )
                {
                    var value = context.Serializer.Deserialize(context, elementType, cacheCollectionContents);
                    // A value whose type does not fit the array's element type is turned into an
                    // exception naming the target array type, and naming a string value literally
                    // or else the value's type.
                    try
                    {
                        result.SetValue( value, i );
                    }
                    catch ( InvalidCastException )
                    {
                        var stringValue = ( value as string );
                        if (stringValue != null)
                            throw new Exception( "Cannot store '" + stringValue + "' inside " + result.GetType().FullName );

                        throw new Exception("Cannot store " + value.GetType().FullName + " inside " + result.GetType().FullName);
                    }
                }
                return result;
            }
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            // IList.Count on an array gives the total number of elements across all dimensions,
            // e.g. 6 for a 2x3 array.
            var arrayValue = (IList)value;
            var itemCount = arrayValue.Count;

            context.Writer.Write( itemCount );
            // An empty array writes only its count, which is why Deserialize stops early on zero
            // for any rank.
            if ( itemCount > 0 )
            {
                var instanceType = value.GetType().GetElementType();
                if ( instanceType == null )
                    throw new Exception( "Unable to identify instance type from list '" + value.GetType() + "'.  Check this data type is supported by the ArraySerializer" );
                // Rank is checked before the element-type cases, matching the order in
                // Deserialize.
                if ( value is Array arrayObject && ( arrayObject.Rank > 1 ) )
                    writeMultiDimensionalArray( context, arrayObject, instanceType, cacheCollectionContents );
                else if ( instanceType == typeof( byte ) )
                    context.Writer.Write( (byte[])value );
                else if ( instanceType == typeof( long ) )
                    context.Writer.Write( (long[])value );
                else if ( instanceType == typeof( ulong ) )
                    context.Writer.Write( (ulong[])value );
                else if ( instanceType == typeof( int ) )
                    context.Writer.Write( (int[])value );
                else if ( instanceType == typeof( uint ) )
                    context.Writer.Write( (uint[])value );
                else if ( instanceType == typeof( bool ) )
                    context.Writer.Write( ArrayConverter.PackBits( (bool[])value ) );
                else if ( instanceType == typeof( char ) )
                    context.Writer.Write( (char[])value );
                else
                    foreach ( var itemValue in (IList)value )
                        context.Serializer.Serialize(context, itemValue, instanceType, cacheCollectionContents);
            }
        }

        /// <summary>
        /// Writes the rank and each dimension length ahead of the elements, so
        /// readMultiDimensionalArray can build the array before reading values.
        /// </summary>
        private void writeMultiDimensionalArray(SerializationContext context, Array array, Type instanceType, bool cacheCollectionContents)
        {
            var coordinates = new int[array.Rank];
            var dimensionSizes = new int[array.Rank];

            context.Writer.Write( array.Rank );

            for ( var dimension = 0; dimension < array.Rank; dimension++ )
            {
                var size = array.GetLength( dimension );
                dimensionSizes[dimension] = size;

                context.Writer.Write( size );
            }

            writeArrayDimension( context, array, instanceType, cacheCollectionContents, 0, dimensionSizes, coordinates );
        }

        /// <summary>
        /// Recurses one dimension per level, reusing one coordinate array, so the last index varies
        /// fastest; a 2x3 array is written as [0,0], [0,1], [0,2], [1,0], [1,1], [1,2].
        /// </summary>
        private void writeArrayDimension(SerializationContext context, Array array, Type instanceType, bool cacheCollectionContents, int dimension, int[] dimensionSizes, int[] coords)
        {
            for ( var i = 0; i < dimensionSizes[dimension]; i++ )
            {
                coords[dimension] = i;

                if ( dimension == dimensionSizes.Length - 1 )
                    context.Serializer.Serialize(context, array.GetValue( coords ), instanceType, cacheCollectionContents);
                else
                    writeArrayDimension( context, array, instanceType, cacheCollectionContents, dimension + 1, dimensionSizes, coords );
            }
        }

        private object readMultiDimensionalArray(DeserializationContext context, Type instanceType, bool cacheCollectionContents)
        {
            var rank = context.Reader.ReadInt32();
            var dimensionSizes = new int[rank];

            for ( var i = 0; i < rank; i++ )
                dimensionSizes[i] = context.Reader.ReadInt32();

            var result = Array.CreateInstance( instanceType, dimensionSizes );
            var coords = new int[rank];

            readArrayDimension( context, result, instanceType, cacheCollectionContents, 0, dimensionSizes, coords );

            return result;
        }

        /// <summary>
        /// Mirrors writeArrayDimension exactly, so elements land at the same coordinates they were
        /// written from.
        /// </summary>
        private void readArrayDimension(DeserializationContext context, Array array, Type instanceType, bool cacheCollectionContents, int dimension, int[] dimensionSizes, int[] coords)
        {
            for ( var i = 0; i < dimensionSizes[dimension]; i++ )
            {
                coords[dimension] = i;

                if ( dimension == dimensionSizes.Length - 1 )
                {
                    var value = context.Serializer.Deserialize(context, instanceType, cacheCollectionContents);
                    array.SetValue( value, coords );
                }
                else
                    readArrayDimension( context, array, instanceType, cacheCollectionContents, dimension + 1, dimensionSizes, coords );
            }
        }

        /// <summary>
        /// Reports the element type as the type this kind of field brings in.
        /// </summary>
        public Type[] IdentifyApplicableTypesFromField( Type fieldType )
        {
            return new[] { fieldType.GetElementType() };
        }

        private static readonly char[] _nullCharArray = new char[ 0 ];
    }
}
