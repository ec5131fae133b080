/*
 * Base of the reflection model for a type, whatever way the type was loaded. Subclasses supply the
 * raw facts: names, flags, base type, members, interfaces and attributes. This class computes the
 * derived views on first read and caches them: the inheritance chain, the member table keyed by
 * signature, and the attribute lists. Inherited members and attributes are gathered by walking
 * BaseType from this type up to the root, so derived declarations come before base ones. Equality
 * and hashing rest solely on FullName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.TestExecution.Reflection
{
    public abstract class ReflectedType
    {
        protected readonly ReflectedAssembly _assembly;

        private string _nonGenericFullName;
        private string _nonGenericShortName;
        private IList<ReflectedType> _inheritance;
        private IList<ReflectedAttribute> _attributesWithoutInheritance;
        private IList<ReflectedMember> _members;
        private IDictionary<MethodSignature, ReflectedMember> _membersByIdentifier;
        private IList<ReflectedType> _nestedTypes;
        private int? _hashCode;

        protected ReflectedType(ReflectedAssembly assembly)
        {
            _assembly = assembly;
        }

        /// <summary>
        /// Derives the id from the full type name alone, passing null for the method parts of the
        /// signature.
        /// </summary>
        public ulong GetRepresentativeMethodId()
        {
            return ClassMethodSignature.ComputeId(FullName, null, null);
        }

        public ReflectedAssembly Assembly => _assembly;

        public abstract ulong Id { get; }
        public abstract bool IsPrivate { get; }
        public abstract bool IsAbstract { get; }
        public abstract bool IsSealed { get; }
        public abstract bool IsStatic { get; }
        public abstract bool IsValueType { get; }
        public abstract bool IsGenericTypeInstance { get; }
        public abstract bool IsGenericParameter { get; }

        public abstract string FullName { get; }
        public abstract string Namespace { get; }

        protected abstract string GetSimplifiedFullName();
        protected abstract string GetSimplifiedShortName();



        /// <summary>
        /// Each cached value is computed once, on first read. A null result from the subclass is
        /// not cached and is computed again on the next read.
        /// </summary>
        public string SimplifiedFullName
        {
            get
            {
                if (_nonGenericFullName == null)
                    _nonGenericFullName = GetSimplifiedFullName();
                return _nonGenericFullName;
            }
        }

	    public string SimplifiedShortName
	    {
			get
			{
				if (_nonGenericShortName == null)
					_nonGenericShortName = GetSimplifiedShortName();
				return _nonGenericShortName;
			}
		}


		public abstract object UnderlyingType { get; }

        public abstract string ShortName { get; }

        public abstract bool HasNestedTypes { get; }

        public IList<ReflectedMember> Members
        {
            get
            {
                if (_members == null)
                    _members = GetMembers();
                return _members;
            }
        }

        public IEnumerable<ReflectedType> NestedTypes
        {
            get
            {
                if (_nestedTypes == null)
                    _nestedTypes = GetNestedTypes();
                return _nestedTypes;
            }
        }

        /// <summary>
        /// Members holds only this type's own members. AsMethod and AsField return null for the
        /// other kind, and WhereNotNull drops those.
        /// </summary>
        public IEnumerable<ReflectedMethod> Methods => Members.Select(m => m.AsMethod()).WhereNotNull();
        public IEnumerable<ReflectedField> Fields => Members.Select(m => m.AsField()).WhereNotNull();

        public IEnumerable<ReflectedMember> MembersWithInheritance => MembersByIdentifier.Values;
        public IEnumerable<ReflectedMethod> MethodsWithInheritance => MembersByIdentifier.Values.Select(m => m.AsMethod()).WhereNotNull();

        /// <summary>
        /// Built once by walking the chain from this type to the root. The first member seen for a
        /// signature wins, so a member declared in a derived type hides a base member with the same
        /// signature. For example, if Derived and Base both declare M(), only Derived's M is kept.
        /// </summary>
        private IDictionary<MethodSignature, ReflectedMember> MembersByIdentifier
        {
            get
            {
                if (_membersByIdentifier == null)
                {
                    _membersByIdentifier = new Dictionary<MethodSignature, ReflectedMember>();

                    foreach (var type in GetInheritance())
                    {
                        foreach (var member in type.Members)
                        {
                            var methodSignature = member.MethodSignature;

                            if (!_membersByIdentifier.ContainsKey(methodSignature))
                                _membersByIdentifier[methodSignature] = member;
                        }
                    }
                }                                                                                  

                return _membersByIdentifier;
            }
        }
        
        protected abstract IList<ReflectedMember> GetMembers();
        protected abstract IList<ReflectedType> GetNestedTypes();

        /// <summary>
        /// A null filter returns every inherited method, otherwise only the methods the filter
        /// accepts. Either way a new list is built on each call.
        /// </summary>
        public IList<ReflectedMethod> GetMethodsWithNonRepeatingInheritance(Func<ReflectedMethod, bool> filter = null)
        {
            var methods = MethodsWithInheritance;
            if (filter == null)
            {
                return methods.ToList();
            }

            return methods.Where(filter).ToList();
        }

        public IList<ReflectedField> GetFieldsWithNonRepeatingInheritance()
        {
	        return 
				MembersByIdentifier.Values
				.Select(m => m.AsField())
				.WhereNotNull()
				.ToList();
        }

        public abstract ReflectedType BaseType { get; }

        /// <summary>
        /// The list starts with this type and ends with the first type whose BaseType is null. For
        /// C deriving from B, it holds C, then B, then B's ancestors.
        /// </summary>
        public IList<ReflectedType> GetInheritance()
        {
            if (_inheritance == null)
            {
                var inheritance = new List<ReflectedType>();
                var type = this;
                
                do
                {
                    inheritance.Add(type);
                    type = type.BaseType;
                } while (type != null);

                _inheritance = inheritance;
            }

            return _inheritance;
        }

        /// <summary>
        /// Checks each type in the base chain by full name, and at each step the interfaces
        /// GetInterfaces reports for that type. The first match returns true.
        /// </summary>
        public bool ImplementsTypeOrInterface(string typeOrInterfaceFullName)
        {
            for (var type = this; type != null; type = type.BaseType)
            {
                if (type.FullName == typeOrInterfaceFullName)
                    return true;

                foreach (var typeInterface in type.GetInterfaces())
                {
                    if (typeInterface.FullName == typeOrInterfaceFullName)
                        return true;
                }
            }

            return false;
        }

        public abstract IEnumerable<ReflectedType> GetInterfaces();

        /// <summary>
        /// Attributes are listed type by type in chain order, this type first, with duplicates
        /// kept.
        /// </summary>
        public IEnumerable<ReflectedAttribute> AttributesWithInheritance => GetInheritance().SelectMany(t => t.AttributesWithoutInheritance);

        public IList<ReflectedAttribute> AttributesWithoutInheritance
        {
            get
            {
                if (_attributesWithoutInheritance == null)
                    _attributesWithoutInheritance = getAttributesWithoutInheritance();
                return _attributesWithoutInheritance;
            }
        }

	    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedMethodReturnValue.Global")]
	    public IList<T> GetValuesFromNamedAttributes<T>(string[] attributeTypeNames, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc)
	    {
		    var matchingAttributes = new List<ReflectedAttribute>();
		    // An attribute matches when its own type or any of its base types has one of the given
		    // full names. Subclasses of a named attribute are therefore included, unlike the
		    // exact-name checks further down.
		    foreach (var matchingAttribute in AttributesWithInheritance
			    .Where(a => a.AttributeType.GetInheritance().Any(t => attributeTypeNames.Contains(t.FullName))))
		    {
			    matchingAttributes.Add(matchingAttribute);
		    }

		    return matchingAttributes.SelectMany(getValueFunc).ToList();
	    }

	    protected abstract IList<ReflectedAttribute> getAttributesWithoutInheritance();

        public abstract IList<T> GetValuesFromNamedAttribute<T>(string attributeTypeName, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc);

        public abstract object CreateInstance();
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is ReflectedType))
                return false;
            if (ReferenceEquals(obj, this))
                return true;
            // Cached hash codes are compared first as a cheap reject. Equal hashes still require
            // equal FullName, so two distinct wrappers with the same FullName compare equal.
            if (GetHashCode() != obj.GetHashCode())
                return false;
            return ((ReflectedType)obj).FullName == FullName;
        }

        /// <summary>
        /// The hash is taken from FullName once and then cached, so FullName must not change after
        /// the first call.
        /// </summary>
        public override int GetHashCode()
        {
            if (_hashCode.HasValue)
                return _hashCode.Value;

            _hashCode = FullName.GetHashCode();
            return _hashCode.Value;
        }

        public bool HasAttributeWithTypeNameWithoutInheritance(string attributeFullTypeName) => AttributesWithoutInheritance.Any(a => a.AttributeType.FullName == attributeFullTypeName);
	    public bool HasAttributeWithTypeNameWithInheritance(string attributeFullTypeName) => AttributesWithInheritance.Any(a => a.AttributeType.FullName == attributeFullTypeName);

        public abstract bool HasGenericArguments { get; }
        public abstract IEnumerable<ReflectedType> GenericArguments { get; }
        public abstract IEnumerable<string> GenericArgumentSimplifiedFullTypeNames { get; } 

		/// <summary>
		/// Looks up the signature in the inherited member table, so a member declared in a derived
		/// type is returned ahead of a base one.
		/// </summary>
		public ReflectedMember FindMember(MethodSignature member) => MembersByIdentifier.TryGet(member);
                           
        public override string ToString() => FullName;
    }
}
