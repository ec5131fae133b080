/*
 * Writes a method handle as its declaring type's assembly-qualified name, the method name and its
 * parameter types, and reads it back by looking that signature up again. Nothing else about the
 * method is written, so a method with the same signature must exist where the data is read.
 */
using System;
using System.Linq;
using System.Reflection;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class MethodInfoSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            // Also matches types whose direct base is MethodInfo, which covers the concrete
            // subclasses the runtime hands out.
            return type == typeof (MethodInfo) || ExecutionPlatform.GetBaseType(type) == typeof (MethodInfo);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            string typeName = context.Serializer.DeserializeKnownType<string>(context, true, false);
            string methodName = context.Serializer.DeserializeKnownType<string>(context, true, false);
            // The parameter types pick one overload among methods that share the same name.
            Type[] parameterTypes = context.Serializer.DeserializeKnownType<Type[]>(context, false, true);

            // The lookup covers instance and static methods, both public and non-public.
            MethodInfo result = ExecutionPlatform.GetMethod(BinarySerializer.ConvertTypeStringToType(typeName), methodName,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                parameterTypes);

            // A null result means no method on the resolved type matched both the name and the
            // parameter types.
            if (result == null)
                throw new Exception("Unable to deserialize a handle to method " + typeName + "." + methodName + ".  This may be due to the method not being public and attempting to deserialize into a .NET Core environment.  Deserialization of non-public method pointers is not supported in a .NET Core runtime environment.");

            return result;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            MethodInfo methodInfo = (MethodInfo)value;
            context.Serializer.SerializeKnownType(context, methodInfo.DeclaringType.AssemblyQualifiedName, true, false);
            context.Serializer.SerializeKnownType(context, methodInfo.Name, true, false);
            context.Serializer.SerializeKnownType(context, methodInfo.GetParameters().Select(p => p.ParameterType).ToArray(), false, true);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}
