/*
 * Serializes HashSet instances, matched by the name of their generic definition, as an unsigned
 * count followed by each element, typed by the set's single generic argument.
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
            return ExecutionPlatform.IsGenericType(type) && type.GetGenericTypeDefinition().FullName.StartsWith("System.Collections.Generic.HashSet`");
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            uint count = context.Reader.ReadUInt32();
            Type[] fieldTypes = type.ClrType.GetGenericArguments();
            // Built with the parameterless constructor, so the set gets the default equality
            // comparer.
            object result = Activator.CreateInstance(type.ClrType);
            // The generic Add is found by reflection because the set is only known as object here.
            // It is called once per element with a reused one-slot argument array.
            MethodInfo addMethod = result.GetType().GetMethod("Add", BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);

            object[] args = new object[1];
            while (count > 0)
            {
                args[0] = context.Serializer.Deserialize(context, fieldTypes[0], cacheCollectionContents);
                addMethod.Invoke(result, args);
                count--;
            }

            return result;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            Type[] fieldTypes = type.ClrType.GetGenericArguments();

            IEnumerable list = (IEnumerable)value;

            // The count is taken over the non-generic IEnumerable and written before the elements,
            // so the reader knows how many Add calls to make.
            int size = list.Count();
            context.Writer.Write((uint)size);
            foreach (object item in list)
                context.Serializer.Serialize(context, item, fieldTypes[0], cacheCollectionContents);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return fieldType.GetGenericArguments();
        }
    }
}
