/*
 * Serializes a delegate as its runtime delegate type, the length of its invocation list, and a
 * method handle plus target object for each entry. Deserialize rebuilds each entry with
 * CreateDelegate against the stored type and target, then combines them, so multicast delegates
 * keep their entries in order.
 */
using System;
using System.Reflection;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class DelegateSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type.IsSubclassOf( typeof( Delegate ) );
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            var delegateType = context.Serializer.DeserializeKnownType<Type>( context );

            var delegateCount = context.Reader.ReadInt32();
            var delegates = new Delegate[delegateCount];

            for ( var i = 0; i < delegateCount; i++ )
            {
                // The two false arguments must match the flags passed on the write side, as they
                // shape how the method handle is read.
                var methodHandle = context.Serializer.DeserializeKnownType<System.Reflection.MethodInfo>( context, false, false );
                // No declared type is given, so the target, which is null for static methods, is
                // read through the general path.
                var targetObject = context.Serializer.Deserialize(context, null);
                delegates[i] = methodHandle.CreateDelegate( delegateType, targetObject );
            }

            // Delegate.Combine on an empty array gives null, so a delegate written with no entries
            // reads back as null.
            return Delegate.Combine( delegates );
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            context.Serializer.SerializeKnownType<Type>( context, value.GetType() );

            var invocationHandles = ( (Delegate)value ).GetInvocationList();
            context.Writer.Write( invocationHandles.Length );

            foreach ( var handle in invocationHandles )
            {
                context.Serializer.SerializeKnownType<System.Reflection.MethodInfo>( context, handle.GetMethodInfo(), false, false );
                context.Serializer.Serialize(context, handle.Target);
            }
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            // Reports MethodInfo as the type this kind of field brings in, as each entry carries a
            // method handle.
            return new[] { typeof( System.Reflection.MethodInfo ) };
        }
    }
}
