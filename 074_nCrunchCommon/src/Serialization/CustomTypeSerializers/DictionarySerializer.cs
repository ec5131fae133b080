/*
 * Serializes Dictionary and SortedDictionary instances, matched by generic type definition name,
 * as a UInt32 entry count followed by each key and value. Keys and values are written and read
 * with the dictionary's own generic argument types and with reference handling turned off on both
 * sides, so the two sides stay in step.
 */
using System;
using System.Collections;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class DictionarySerializer : ICustomTypeSerializer
    {
        public bool DoesApply( Type type )
        {
            return ( type.IsGenericType() &&
                     ( type.GetGenericTypeDefinition().FullName.StartsWith( "System.Collections.Generic.Dictionary`" ) ||
                       type.GetGenericTypeDefinition().FullName.StartsWith( "System.Collections.Generic.SortedDictionary`" ) ) );
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            // The dictionary is built with its parameterless constructor, so a comparer given at
            // construction is not carried over.
            var result = (IDictionary)Activator.CreateInstance( type.ClrType );
            var itemCount = context.Reader.ReadUInt32();

            var genericArguments = type.ClrType.GetGenericArguments();

            while ( itemCount > 0 )
            {
                var key = context.Serializer.Deserialize(context, genericArguments[0], cacheCollectionContents, objectDeserializationReferencePossible: false);
                var value = context.Serializer.Deserialize(context, genericArguments[1], cacheCollectionContents, objectDeserializationReferencePossible: false);
                // IDictionary.Add throws on a key that is already present, so a stream with a
                // repeated key fails here.
                result.Add( key, value );
                itemCount--;
            }

            return result;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            var dictionary = (IDictionary)value;
            var itemCount = dictionary.Count;
            context.Writer.Write( (uint)itemCount );

            var genericArguments = type.ClrType.GetGenericArguments();

            // Walks Keys and Values in parallel, relying on both enumerating in the same order,
            // which holds for Dictionary and SortedDictionary.
            var enumerator = dictionary.Values.GetEnumerator();
            foreach ( var key in dictionary.Keys )
            {
                enumerator.MoveNext();
                context.Serializer.Serialize(context, key, genericArguments[0], cacheCollectionContents, objectSerializationReferencePossible: false);
                context.Serializer.Serialize(context, enumerator.Current, genericArguments[1], cacheCollectionContents, objectSerializationReferencePossible: false);
            }
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            // This has to return the PARAMETERIZED types for a dictionary instance.
            return ( fieldType.GetGenericArguments() );
        }
    }
}
