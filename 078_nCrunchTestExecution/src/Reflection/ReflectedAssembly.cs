/*
 * Wraps an assembly in an abstract reflection model and answers lookups on it: types by full name,
 * types and parameterless methods named by a TestName, members by class and method signature, and
 * values from assembly-level attributes. Subclasses supply the raw types, attributes, identity
 * hash and the wrapping of underlying type objects, and the base class caches each of these on
 * first use. GetFlattenedTypes feeds the full-name dictionary behind GetTypeByFullName, which
 * serves the test-name and member lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.TestExecution.Reflection
{
    public abstract class ReflectedAssembly
    {
        /// <summary>
        /// Built from the flattened type list on first lookup; ToDictionary throws if two flattened
        /// types share a FullName.
        /// </summary>
        private IDictionary<string, ReflectedType> _typesByFullName;
        private ReflectedType[] _flattenedTypes;
        private IEnumerable<ReflectedAttribute> _assemblyAttributes;
        /// <summary>
        /// Nullable so that a computed hash of zero still counts as cached and GetIdentityHash runs
        /// only once.
        /// </summary>
        private ulong? _identityHash;

        protected abstract IEnumerable<ReflectedType> GetTypes();

        public abstract string Name { get; }
        public abstract string FullName { get; }
        protected abstract ulong GetIdentityHash();
        public abstract FilePath FilePath { get; }

        protected abstract ReflectedType WrapType(object underlyingType);
        public abstract IEnumerable<ReflectedAttribute> GetAttributes();

        public virtual IDiscoveredTestFactory GetDiscoveredTestFactory()
        {
            return new DefaultDiscoveredTestFactory();
        }

        public ReflectedType[] GetFlattenedTypes()
        {
            if (_flattenedTypes == null)
                _flattenedTypes = flattenTypes(GetTypes()).Distinct().ToArray();

            return _flattenedTypes;
        }

        public ReflectedType GetTypeFromTestName(TestName testName)
        {
            var type = GetTypeByFullName(testName.FixtureTypeNameWithoutParameters);

            if (type != null)
                return type;

            // Fallback for nested fixtures whose name has a period where the type's full name has
            // '+'. Only the last period is rewritten, so "Ns.Outer.Inner" is retried as
            // "Ns.Outer+Inner".
            var lastIndexOfPeriod = testName.FixtureTypeNameWithoutParameters.LastIndexOf('.');
            if (lastIndexOfPeriod < 0)
                return null;

            var nestedTypeName = testName.FixtureTypeNameWithoutParameters;
            nestedTypeName = nestedTypeName.Substring(0, lastIndexOfPeriod) + "+" + nestedTypeName.Substring(lastIndexOfPeriod + 1, nestedTypeName.Length - lastIndexOfPeriod - 1);
            
            return GetTypeByFullName(nestedTypeName);
        }

        public ReflectedMember GetMember(ClassMethodSignature classMethod)
        {
            var type = GetTypeByFullName(classMethod.ClassNameWithNamespace);
            // Null when the class is not among the flattened types; otherwise the type decides
            // which member matches the signature.
            return type?.FindMember(classMethod.MethodSignature);
        }

        public ReflectedMethod GetParameterlessMethodFromTestName(TestName testName)
        {
            var containingType = GetTypeFromTestName(testName);
            if (containingType == null)
                return null;

            // A name without ':' names a method on the fixture type itself. A name with ':' has
            // the form "DeclaringShortName:Method", as ReflectedMember.GetTestName builds for
            // inherited tests.
            if (!testName.TestNameWithParameters.Contains(":"))
                return containingType.Methods.FirstOrDefault(m => m.ParameterCount == 0 && m.Name == testName.TestNameWithoutParameters);

            var segments = testName.TestNameWithoutParameters.Split(':');

            var expectedTypeName = segments.First();
            var methodName = segments.Last();

            // The first type in the fixture's inheritance whose ShortName equals the prefix
            // decides the result. If it has no parameterless method of that name, null is returned
            // and no further types are checked.
            foreach (var inheritingType in containingType.GetInheritance())
                if (inheritingType.ShortName == expectedTypeName)
                    return inheritingType.Methods.FirstOrDefault(m => m.ParameterCount == 0 && m.Name == methodName);

            return null;
        }

        private IDictionary<string, ReflectedType> TypesByFullName
        {
            get
            {
                if (_typesByFullName == null)
                    _typesByFullName = GetFlattenedTypes().ToDictionary(x => x.FullName);

                return _typesByFullName;
            }
        }

        public ulong IdentityHash
        {
            get
            {
                if (!_identityHash.HasValue)
                    _identityHash = GetIdentityHash();

                return _identityHash.Value;
            }
        }

        public ReflectedType GetTypeByFullName(string typeFullName)
        {
            return TypesByFullName.TryGet(typeFullName);
        }

        public ReflectedType GetWrappedType(object underlyingType)
        {
            // Keyed by the underlying object, so wrapping the same type object again returns the
            // same ReflectedType instance.
            var existingType = _typesByUnderlyingTypeReference.TryGet(underlyingType);
            if (existingType == null)
            {
                existingType = WrapType(underlyingType);
                _typesByUnderlyingTypeReference[underlyingType] = existingType;
            }

            return existingType;
        }

        private IDictionary<object, ReflectedType> _typesByUnderlyingTypeReference = new Dictionary<object, ReflectedType>();

        /// <summary>
        /// Lazy pre-order walk that yields each type before its nested types, recursing to any
        /// depth.
        /// </summary>
        private IEnumerable<ReflectedType> flattenTypes(IEnumerable<ReflectedType> types)
        {
            foreach (var type in types)
            {
                yield return type;

                if (type.HasNestedTypes)
                    foreach (var nestedType in flattenTypes(type.NestedTypes))
                        yield return nestedType;
            }
        }

        public IEnumerable<ReflectedAttribute> Attributes
        {
            get
            {
                if (_assemblyAttributes == null)
                    _assemblyAttributes = GetAttributes();

                return _assemblyAttributes;
            }
        }

        public IEnumerable<string> GetValuesFromNamedAttributes(string[] attributeTypeNames, Func<ReflectedAttribute, IEnumerable<string>> getValueFunc)
        {
            var filteredAttributes = new List<ReflectedAttribute>();

            // An attribute matches when any type in its attribute type's inheritance has one of
            // the given full names, so attributes derived from a listed type count as well.
            foreach (var attribute in Attributes.Where(a => a.AttributeType.GetInheritance().Any(t => attributeTypeNames.Contains(t.FullName))))
                filteredAttributes.Add(attribute);

            return filteredAttributes.SelectMany(getValueFunc).ToList();
        }

        public IEnumerable<int?> GetValuesFromNamedAttributes(string[] attributeTypeNames, Func<ReflectedAttribute, IEnumerable<int?>> getValueFunc)
        {
            var filteredAttributes = new List<ReflectedAttribute>();

            foreach (var attribute in Attributes.Where(a => a.AttributeType.GetInheritance().Any(t => attributeTypeNames.Contains(t.FullName))))
                filteredAttributes.Add(attribute);

            return filteredAttributes.SelectMany(getValueFunc).ToList();
        }

        public IList<string> GetValuesFromNamedAttribute(string attributeTypeName, Func<ReflectedAttribute, IEnumerable<string>> getValueFunc)
        {
            var mergeItems = new List<string>();

            // Unlike the overloads above, this adds values once for each inheritance entry whose
            // FullName equals the name, and it returns an IList.
            foreach (var attr in Attributes)
            {
                foreach (var attrType in attr.AttributeType.GetInheritance())
                {
                    if (attrType.FullName == attributeTypeName)
                    {
                        mergeItems.AddRange(getValueFunc(attr));
                    }
                }
            }

            return mergeItems;
        }
    }
}
