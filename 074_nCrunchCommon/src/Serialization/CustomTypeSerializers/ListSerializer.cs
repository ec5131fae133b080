/*
 * Serializes generic List instances as a UInt32 item count followed by each item written with the
 * list's element type. Deserialize creates the list with its parameterless constructor and appends
 * the items through the non-generic IList interface in the order they were written, so the
 * original order is kept.
 */
using System;
using System.Collections;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class ListSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type.IsGenericType() && type.GetGenericTypeDefinition().FullName.StartsWith( "System.Collections.Generic.List`" );
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            var result = (IList)Activator.CreateInstance( type.ClrType );
            var itemCount = context.Reader.ReadUInt32();
            var genericArguments = type.ClrType.GetGenericArguments();

            while ( itemCount > 0 )
            {
                var item = context.Serializer.Deserialize(context, genericArguments[0], cacheCollectionContents);
                result.Add( item );
                itemCount--;
            }

            return result;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            var itemCount = ((IList)value).Count;
            // Written as uint to match the ReadUInt32 in Deserialize; the two must stay the same
            // width.
            context.Writer.Write( (uint)itemCount );
            var genericArguments = type.ClrType.GetGenericArguments();

            if ( itemCount > 0 )
                foreach ( var item in (IList)value )
                    context.Serializer.Serialize(context, item, genericArguments[0], cacheCollectionContents);
        }

        /// <summary>
        /// Reports the element type argument as the type this kind of field brings in.
        /// </summary>
        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return fieldType.GetGenericArguments();
        }
    }
}
