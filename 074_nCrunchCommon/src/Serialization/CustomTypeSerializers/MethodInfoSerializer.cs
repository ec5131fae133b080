/*
 * Serializes a method handle as the assembly-qualified name of its declaring type, the method name
 * and the array of its parameter types, each written through the general serializer with reference
 * handling off for the two strings. Deserialize resolves the type with
 * BinarySerializer.ConvertTypeStringToType and looks the method up by name and exact parameter
 * types, throwing when nothing matches.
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
            // Matches MethodInfo itself or any type deriving directly from it, as runtime method
            // objects are such subclasses.
            return ( ( type == typeof( MethodInfo ) ) || ( type.GetBaseType() == typeof( MethodInfo ) ) );
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            var declaringTypeName = context.Serializer.DeserializeKnownType<string>( context, objectDeserializationReferencePossible: false );
            var methodName = context.Serializer.DeserializeKnownType<string>( context, objectDeserializationReferencePossible: false );
            // The two flags must match those passed when writing the parameter types.
            var parameterTypes = context.Serializer.DeserializeKnownType<Type[]>( context, false, true );

            // Lookup covers public and non-public instance and static methods, and parameter types pick
            // one overload by exact signature.
            var method = BinarySerializer.ConvertTypeStringToType( declaringTypeName ).GetMethod( methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, parameterTypes, null );

            // Failing here gives an error naming the declaring type and method instead of handing
            // back a null method.
            if ( method == null )
                throw new Exception( "Unable to deserialize a handle to method " + declaringTypeName + "." + methodName + ".  This may be due to the method not being public and attempting to deserialize into a .NET Core environment.  Deserialization of non-public method pointers is not supported in a .NET Core runtime environment." );

            return method;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            var methodHandle = ( (MethodInfo)value );

            context.Serializer.SerializeKnownType<string>( context, methodHandle.DeclaringType.AssemblyQualifiedName, objectSerializationReferencePossible: false );
            context.Serializer.SerializeKnownType<string>( context, methodHandle.Name, objectSerializationReferencePossible: false );
            // Parameter types are written so that one overload among several of the same name can
            // be picked when reading.
            context.Serializer.SerializeKnownType<Type[]>( context, methodHandle.GetParameters().Select( p => p.ParameterType ).ToArray(), false, true );
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}
