/*
 * Writes a delegate as its type, the number of entries in its invocation list, and then the target
 * method and target object of each entry. On reading, it rebuilds one delegate per entry and
 * combines them in the same order.
 */
using System;
using System.Reflection;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class DelegateSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return ExecutionPlatform.IsSubclassOf(type, typeof(Delegate));
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            // The read order must match Serialize: delegate type, entry count, then one method and
            // one target per entry.
            Type delegateType = context.Serializer.DeserializeKnownType<Type>(context, knownTypeLikelyToDeserializedWithReferenceCaching: true, cacheCollectionContents: false);
            int invocationCount = context.Reader.ReadInt32();

            Delegate[] delegateList = new Delegate[invocationCount];
            for (int invocationIndex = 0; invocationIndex < invocationCount; invocationIndex++)
            {
                MethodInfo methodInfo = context.Serializer.DeserializeKnownType<MethodInfo>(context, false, false);
                // The target is read with no static type. A static method's target comes back as
                // null, which CreateDelegate accepts for static methods.
                object targetObject = context.Serializer.Deserialize(context, null, cacheCollectionContents: true);
                delegateList[invocationIndex] = methodInfo.CreateDelegate(delegateType, targetObject);
            }

            // Combine keeps the order of the array, and with a count of zero it returns null.
            return Delegate.Combine(delegateList);
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            context.Serializer.SerializeKnownType(context, value.GetType(), knownTypeLikelyToDeserializedWithReferenceCaching: true);
            Delegate[] delegateList = ((Delegate)value).GetInvocationList();
            context.Writer.Write(delegateList.Length);
            foreach (Delegate @delegate in delegateList)
            {
                context.Serializer.SerializeKnownType(context, @delegate.GetMethodInfo(), false);
                context.Serializer.Serialize(context, @delegate.Target, null, cacheCollectionContents: true);
            }
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new[] { typeof(MethodInfo) };
        }
    }
}
