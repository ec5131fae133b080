/*
 * Describes a user type to XAML from reflection data gathered once in the constructor: the
 * ContentProperty name, the parameterless constructor, and the Add methods and generic arguments
 * of any IDictionary or ICollection interface. The Is... properties report which of these were
 * found. KeyType, ItemType, ContentProperty and GetMember resolve lazily through the provider's
 * caches. ActivateInstance, AddToMap and AddToVector invoke the stored reflection members.
 */
using System;
using System.Collections.Generic;
using Windows.UI.Xaml.Markup;
using System.Reflection;
using Windows.UI.Xaml;
using System.Runtime.CompilerServices;

namespace NCrunch.AppContainer
{
    class RunTimeXamlUserType : RunTimeXamlSystemBaseType
    {
        RunTimeXamlInfoProvider provider;
        IXamlType baseType;
        string contentPropertyName;
        string itemTypeName;
        string keyTypeName;
        ConstructorInfo constructor;
        MethodInfo dictionaryAddMethod;
        MethodInfo collectionAddMethod;
        public RunTimeXamlUserType(RunTimeXamlInfoProvider provider, string fullName, Type fullType, IXamlType baseType):base(fullName, fullType)
        {
            this.provider = provider;
            this.baseType = baseType;
            // Reads attribute data without building the attribute, and only its named argument
            // "Name" counts.
            var contentPropertyName = GetAttributeNamedValue<ContentPropertyAttribute>(fullType, "Name");
            if (contentPropertyName != null)
            {
                this.contentPropertyName = contentPropertyName;
            }
            // Null when there is no public parameterless constructor, which makes IsConstructible
            // false.
            constructor = fullType.GetConstructor(Type.EmptyTypes);
            // GetInterface matches by the generic name "IDictionary`2", so any closed
            // IDictionary<K,V> is found, and its arguments give the key and item types.
            var dictionaryType = fullType.GetInterface(typeof(System.Collections.Generic.IDictionary<object, object>).Name);
            if (dictionaryType != null)
            {
                dictionaryAddMethod = dictionaryType.GetMethod("Add");
                var generics = dictionaryType.GetGenericArguments();
                keyTypeName = generics[0].FullName;
                itemTypeName = generics[1].FullName;
            }
            // A dictionary type also matches here through its ICollection<KeyValuePair<K,V>>, so
            // itemTypeName becomes the KeyValuePair type name and IsCollection is true as well.
            var collectionType = fullType.GetInterface(typeof(System.Collections.Generic.ICollection<object>).Name);
            if (collectionType != null)
            {
                collectionAddMethod = collectionType.GetMethod("Add");
                var generics = collectionType.GetGenericArguments();
                itemTypeName = generics[0].FullName;
            }
        }

        private string GetAttributeNamedValue<T>(MemberInfo memberInfo, string namedValueName) where T : Attribute
        {
            var attributes = memberInfo.GetCustomAttributesData();
            foreach (var attribute in attributes)
            {
                // Matches the exact attribute type only; a subclass of T is not recognised.
                if (attribute.Constructor.DeclaringType == typeof(T))
                {
                    foreach (var namedArgument in attribute.NamedArguments)
                    {
                        if (namedArgument.MemberInfo.Name == namedValueName)
                        {
                            // The first matching named argument is returned, and its value is cast
                            // to string.
                            return (string)namedArgument.TypedValue.Value;
                        }
                    }
                }
            }
            return null;
        }

        public override bool IsSystemType { get { return false; } }
        public override IXamlType BaseType
        {
            get { return baseType; }
        }

        public override IXamlMember ContentProperty
        {
            get
            {
                // With no ContentProperty attribute the name is null and the provider returns
                // null.
                return provider.GetMemberByName(UnderlyingType, contentPropertyName);

            }
        }

        public override bool IsArray
        {
            get { return UnderlyingType.IsArray; }
        }

        public override bool IsMarkupExtension
        {
            get { return false; }
        }

        public override bool IsCollection
        {
            get { return collectionAddMethod != null; }
        }

        public override bool IsConstructible
        {
            get { return constructor != null; }
        }

        public override bool IsDictionary
        {
            get { return dictionaryAddMethod != null; }
        }

        public override IXamlType KeyType
        {
            // Non-dictionaries leave keyTypeName null, which the provider turns into a null
            // result.
            get { return provider.GetXamlTypeByFullName(keyTypeName); }
        }

        public override IXamlType ItemType
        {
            get { return provider.GetXamlTypeByFullName(itemTypeName); }
        }

        public override IXamlMember GetMember(string name)
        {
            var member =  provider.GetMemberByName(UnderlyingType, name);
            return member;
        }

        public override object ActivateInstance()
        {
            // Call only when IsConstructible is true, because otherwise constructor is null.
            return constructor.Invoke(new object[] { });
        }

        public override void AddToMap(object instance, object key, object item)
        {
            // Reflection invocation wraps exceptions thrown by Add in TargetInvocationException.
            dictionaryAddMethod.Invoke(instance, new[] { key, item });
        }

        public override void AddToVector(object instance, object item)
        {
            collectionAddMethod.Invoke(instance, new[] { item });
        }

        public override void RunInitializer()
        {
            // The runtime runs a static constructor at most once, so repeated calls are harmless.
            RuntimeHelpers.RunClassConstructor(UnderlyingType.TypeHandle);
        }
    }
}
