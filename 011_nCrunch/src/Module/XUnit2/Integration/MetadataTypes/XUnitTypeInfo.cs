using System.Collections.Generic;
using System.Linq;
using Xunit.Abstractions;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.XUnit2.Integration.MetadataTypes
{
    /// <summary>
    /// Presents a ReflectedType as the ITypeInfo that xUnit.net 2 discovery works against, creating
    /// new wrappers on each call.
    /// </summary>
    public class XUnitTypeInfo : ITypeInfo
    {
        private ReflectedType _type;

        public XUnitTypeInfo(ReflectedType type)
        {
            _type = type;
        }

        /// <inheritdoc/>
        public IEnumerable<IAttributeInfo> GetCustomAttributes(string assemblyQualifiedAttributeTypeName)
        {
            // The attribute type name will usually come to us basically being typeof(SomeXUnitAttribute).AssemblyQualifiedName, which
            // in .NET core is going to be impossible to strictly match, so we compare on the unqualified type name instead, which
            // should be enough for most scenarios
            string attributeShortTypeName = TypeNameHelper.UnqualifyTypeName(assemblyQualifiedAttributeTypeName);
            foreach (var attribute in _type.AttributesWithoutInheritance)
            {
                // Matching uses the unqualified name, so an attribute deriving from or
                // implementing the requested type also counts.
                if (!attribute.AttributeType.ImplementsTypeOrInterface(attributeShortTypeName))
                    continue;

                yield return (new XUnitAttributeInfo(attribute));
            }
        }

        /// <inheritdoc/>
        public IEnumerable<ITypeInfo> GetGenericArguments()
        {
            // The Select is lazy, so wrappers are rebuilt each time the result is enumerated.
            return _type.GenericArguments.Select((a) => new XUnitTypeInfo(a));
        }

        /// <inheritdoc/>
        public IMethodInfo GetMethod(string methodName, bool includePrivateMethod)
        {
            // Xunit relies on having exactly one match by method name in a type for GetMethod to work. F# allows overloading
            // on return type alone, so we simply take the first match, honouring the preference of non-private only.
            var method = _type.Methods.FirstOrDefault(m => m.Name == methodName && (includePrivateMethod || !m.IsPrivate));

            // No matching name, or only private matches when those are excluded, gives null as the
            // interface expects.
            if (method == null)
                return null;

            return new XUnitMethodInfo(method);
        }

        /// <inheritdoc/>
        public IEnumerable<IMethodInfo> GetMethods(bool includePrivateMethods)
        {
            // Unlike GetMethod, this includes inherited methods, so a base class's test methods
            // are discovered too.
            return _type.MethodsWithInheritance.Where(m => includePrivateMethods || !m.IsPrivate).Select((m) => new XUnitMethodInfo(m));
        }

        /// <inheritdoc/>
        public IAssemblyInfo Assembly
        {
            get { return new XUnitAssemblyInfo(_type.Assembly); }
        }

        /// <inheritdoc/>
        public ITypeInfo BaseType
        {
            // Wraps the base type without a null check, so a type with no base still gets a
            // wrapper.
            get { return new XUnitTypeInfo(_type.BaseType); }
        }

        /// <inheritdoc/>
        public IEnumerable<ITypeInfo> Interfaces
        {
            get { return _type.GetInterfaces().Select((i) => new XUnitTypeInfo(i)); }
        }

        /// <inheritdoc/>
        public bool IsAbstract
        {
            get { return _type.IsAbstract; }
        }

        /// <inheritdoc/>
        public bool IsGenericParameter
        {
            get { return _type.IsGenericParameter; }
        }

        /// <inheritdoc/>
        public bool IsGenericType
        {
            // Reports a constructed generic instance, not an open definition.
            get { return _type.IsGenericTypeInstance; }
        }

        /// <inheritdoc/>
        public bool IsSealed
        {
            get { return _type.IsSealed; }
        }

        /// <inheritdoc/>
        public bool IsValueType
        {
            get { return _type.IsValueType; }
        }

        /// <inheritdoc/>
        public string Name
        {
            // Falls back to the short name for types with no full name, such as generic
            // parameters.
            get { return _type.FullName ?? _type.ShortName; }
        }

        public ReflectedType ReflectedType
        {
            get { return _type; }
        }
    }
}
