/*
 * Serializes generic HashSet instances as a UInt32 item count followed by each item written with
 * the set's element type. Deserialize creates the set with its parameterless constructor and adds
 * items through a public Add method found by reflection, since the element type is only known at
 * run time.
 */
using System;
using System.Collections;
using System.Reflection;
using nCrunch.Common.Containers;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class HashSetSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type.IsGenericType() && type.GetGenericTypeDefinition().FullName.StartsWith( "System.Collections.Generic.HashSet`" );
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            var itemCount = context.Reader.ReadUInt32();
            var genericArguments = type.ClrType.GetGenericArguments();

            var result = Activator.CreateInstance( type.ClrType );
            // The found Add method is reused for every item, with one argument array refilled on
            // each pass.
            var addItemMethod = result.GetType().GetMethod("Add", BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            var valueParameterArray = new object[1];
            while ( itemCount > 0 )
            {
                valueParameterArray[0] = context.Serializer.Deserialize(context, genericArguments[0], cacheCollectionContents);
                // HashSet Add ignores a value already present, so a repeated item leaves the set
                // one smaller than the count read.
                addItemMethod.Invoke(result, valueParameterArray);
                itemCount--;
            }

            return result;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            var genericArguments = type.ClrType.GetGenericArguments();

            var dictionary = (IEnumerable)value;
            // The count is written before the items, as Deserialize reads it first to know how
            // many to take.
            var itemCount = dictionary.Count();
            context.Writer.Write( (uint)itemCount );

            foreach ( var item in dictionary )
                context.Serializer.Serialize(context, item, genericArguments[0], cacheCollectionContents);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return fieldType.GetGenericArguments();
        }
    }
}
