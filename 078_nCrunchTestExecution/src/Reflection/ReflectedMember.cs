/*
 * Shared base for methods and fields. It gives a member a cached signature, finds the matching
 * member on each type in its declaring type's inheritance, and gathers attributes and attribute
 * values across that chain. Subclasses supply the name, declaring type, own attributes and
 * conversions, and every derived list is computed on first access and then cached. Test names
 * built here use the "DeclaringShortName:Name" form that
 * ReflectedAssembly.GetParameterlessMethodFromTestName parses back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.TestExecution.Reflection
{
    public abstract class ReflectedMember
    {
        private IList<ReflectedAttribute> _attributesWithInheritance;
        private IList<ReflectedAttribute> _attributesWithoutInheritance;
        private IList<ReflectedMember> _inheritance;
        private MethodSignature _methodSignature;

        protected ReflectedMember(ReflectedAssembly assembly)
        {
            Assembly = assembly;
        }

        public ReflectedAssembly Assembly { get; set; }

        public abstract TransientClassMethodIdentifier GetTransientIdentifier();
        public abstract MethodSignature GetMemberIdentifier();
        public abstract ReflectedMethod AsMethod();
        public abstract ReflectedField AsField();
        public abstract object GetValue(object instance);

        public MethodSignature MethodSignature
        {
            get
            {
                if (_methodSignature == null)
                    _methodSignature = GetMemberIdentifier();

                return _methodSignature;
            }
        }

        public ClassMethodSignature GetClassMethodSignature(ReflectedType parentType)
        {
            // Uses the given parent type's name rather than DeclaringType, so one inherited member
            // yields a different signature for each fixture.
            return ClassMethodSignature.CreateForMethod(parentType.FullName, MethodSignature);
        }

        public TestName GetTestName(ReflectedType typeInContext, TestName.Factory testNameFactory)
        {
            // A member declared on the fixture type gets its bare name, while an inherited one is
            // prefixed. For example, Test declared on Base and run under Ns.Derived becomes
            // "Base:Test".
            if (typeInContext.FullName == DeclaringType.FullName)
                return testNameFactory.CreateTestName(typeInContext.FullName, Name);

            return testNameFactory.CreateTestName(typeInContext.FullName, DeclaringType.ShortName + ":" + Name);
        }

        public abstract string Name { get; }

        public string FullName => DeclaringType.FullName + "." + Name;

        public abstract ReflectedType DeclaringType { get; }

        public IList<ReflectedMember> GetInheritance()
        {
            if (_inheritance == null)
            {
                _inheritance = new List<ReflectedMember>();

                // Matches by MethodSignature, so overloads with other parameter types are not
                // picked up, and types with no matching member are skipped.
                foreach (var parentType in DeclaringType.GetInheritance())
                {
                    var inheritedMember = parentType.FindMember(MethodSignature);
                    if (inheritedMember != null)
                        _inheritance.Add(inheritedMember);
                }
            }

            return _inheritance;
        }

        public IList<ReflectedAttribute> AttributesWithInheritance
        {
            get
            {
                if (_attributesWithInheritance == null)
                {
                    _attributesWithInheritance = new List<ReflectedAttribute>();

                    // Concatenates each chain member's own attributes in chain order, keeping
                    // duplicates across levels.
                    foreach (var inheritedMember in GetInheritance())
                        _attributesWithInheritance.AddRange(inheritedMember.AttributesWithoutInheritance);
                }

                return _attributesWithInheritance;
            }
        }

        public IList<ReflectedAttribute> AttributesWithoutInheritance
        {
            get
            {
                if (_attributesWithoutInheritance == null)
                    _attributesWithoutInheritance = getAttributesWithoutInheritance();

                return _attributesWithoutInheritance;
            }
        }

        public bool ImplementsAttributeWithoutInheritance(string attributeFullTypeName)
        {
            // Matches the exact full name only, so an attribute whose type derives from the named
            // type does not count here, unlike in GetValuesFromNamedAttributes.
            return AttributesWithoutInheritance.Any(a => a.AttributeType.FullName == attributeFullTypeName);
        }

        public virtual bool ImplementsAttributeWithInheritance(string attributeTypeName)
        {
            return AttributesWithInheritance.Any(a => a.AttributeType.FullName == attributeTypeName);
        }

        protected abstract IList<ReflectedAttribute> getAttributesWithoutInheritance();

        public IList<T> GetValuesFromNamedAttributes<T>(string[] attributeTypeNames, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc, bool includeDeclaringType = true)
        {
            var mergeItems = new List<T>();

            var filteredAttributes = new List<ReflectedAttribute>();

            // Matches by any type in the attribute type's inheritance, so derived attribute types
            // are included.
            foreach (var attribute in AttributesWithInheritance.Where(a => a.AttributeType.GetInheritance().Any(t => attributeTypeNames.Contains(t.FullName))))
                filteredAttributes.Add(attribute);

            mergeItems.AddRange(filteredAttributes.SelectMany(getValueFunc));

            // Member values come first, followed by the declaring type's matching values; callers
            // can leave the latter out with includeDeclaringType.
            if (includeDeclaringType)
                mergeItems.AddRange(DeclaringType.GetValuesFromNamedAttributes(attributeTypeNames, getValueFunc));

            return mergeItems;
        }

        public abstract bool IsStatic { get; }

        public abstract IList<T> GetValuesFromNamedAttribute<T>(string attributeTypeName, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc, bool includeDeclaringType = true);
    }
}
