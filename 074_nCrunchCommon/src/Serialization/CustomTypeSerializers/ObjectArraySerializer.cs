/*
 * Serializes object[] as an Int32 length followed by each element. Every element is written and
 * read with no declared type, so each one goes through the general path whatever its runtime type,
 * which lets one array hold mixed types.
 */
using System;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class ObjectArraySerializer : ICustomTypeSerializer
    {
        public bool DoesApply( Type type )
        {
            return ( type == typeof( object[] ) );
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            var elementCount = context.Reader.ReadInt32();
            var values = new object[elementCount];
            for ( var i = 0; i < elementCount; i++ )
                values[i] = context.Serializer.Deserialize(context, null, cacheCollectionContents );
            return values;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            var values = ( (object[])value );
            context.Writer.Write( values.Length );

            for ( var i = 0; i < values.Length; i++ )
            {
                var itemValue = values[i];
                context.Serializer.Serialize(context, itemValue, null, cacheCollectionContents);
            }
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}
