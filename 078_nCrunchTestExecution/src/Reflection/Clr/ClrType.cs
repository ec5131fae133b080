/*
 * Adapts a System.Type to the ReflectedType abstraction. Type queries go through ExecutionPlatform
 * helpers. Nested, base, interface and generic argument types are wrapped through the owning
 * assembly's GetWrappedType. The full name and the hash-based Id are computed on first use and
 * cached, and Id is derived from FullName. Members are limited to methods, constructors and
 * fields, each wrapped through ClrMember.CreateFromClrMember.
 */
using nCrunch.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace nCrunch.TestExecution.Reflection.Clr
{
    public class ClrType : ReflectedType
    {
        private readonly Type _clrType;
        private string _fullName;
        /// <summary>
        /// Cached Id, null until first read.
        /// </summary>
        private ulong? _id;

        public ClrType(ReflectedAssembly assembly, Type clrType) : base(assembly)
        {
            _clrType = clrType;
        }

        /// <summary>
        /// Id is the FNV-64 hash of FullName, computed once. Types with equal FullName strings
        /// therefore get equal Ids.
        /// </summary>
        public override ulong Id
        {
            get
            {
                if (_id.HasValue)
                    return _id.Value;

                _id = FullName.ComputeFNV64Hash();
                return _id.Value;
            }
        }

        public override bool IsPrivate => ExecutionPlatform.IsNotPublic(_clrType);

        /// <summary>
        /// C# static classes are emitted as both abstract and sealed. IsStatic therefore tests both
        /// flags, and IsAbstract excludes that combination.
        /// </summary>
        public override bool IsAbstract => ExecutionPlatform.IsAbstract(_clrType) && !IsStatic;

        public override bool IsSealed => ExecutionPlatform.IsSealed(_clrType);

        public override bool IsStatic => ExecutionPlatform.IsAbstract(_clrType) && ExecutionPlatform.IsSealed(_clrType);

        public override bool IsValueType => ExecutionPlatform.IsValueType(_clrType);

        public override bool IsGenericTypeInstance
        {
            get { return ExecutionPlatform.IsGenericType(_clrType); }
        }

        public override bool IsGenericParameter
        {
            get { return ExecutionPlatform.IsGenericParameter(_clrType); }
        }

        public override string FullName
        {
            get
            {
                if (_fullName == null)
                {
                    // Type.FullName is null for generic parameters and for types built from open
                    // generic parameters, so the short Name is used in those cases.
                    _fullName = _clrType.FullName ?? ShortName;
                }

                return _fullName;
            }
        }

        public override string Namespace
        {
            get { return _clrType.Namespace; }
        }

        protected override string GetSimplifiedFullName()
        {
            if (ExecutionPlatform.IsGenericType(_clrType))
            {
                return SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(_clrType.FullName);
            }

            return _clrType.FullName;
        }

        protected override string GetSimplifiedShortName()
        {
            // Strips the namespace and the following dot from the simplified full name, so
            // namespace A.B with simplified name A.B.C gives C. With no namespace, the whole
            // simplified name is returned.
            return string.IsNullOrEmpty(_clrType.Namespace) ? GetSimplifiedFullName() : GetSimplifiedFullName().Substring(_clrType.Namespace.Length + 1);
        }

        public override string ShortName
        {
            get { return _clrType.Name; }
        }

        public override bool HasNestedTypes
        {
            get { return ExecutionPlatform.GetNestedTypes(_clrType).Any(); }
        }

        protected override IList<ReflectedType> GetNestedTypes()
        {
            return ExecutionPlatform.GetNestedTypes(_clrType).Select(t => _assembly.GetWrappedType(t)).ToArray();
        }

        protected override IList<ReflectedMember> GetMembers()
        {
            // Takes instance and static members of any visibility, including inherited members
            // that reflection returns for these flags. Only methods, constructors and fields are
            // kept, so properties, events and nested types are dropped.
            return _clrType
                    .GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m is MethodBase || m is FieldInfo)
                    .Select(m => ClrMember.CreateFromClrMember(Assembly, m))
                    .ToArray();
        }

        public override ReflectedType BaseType
        {
            get
            {
                // Returns null, rather than wrapping anything, when there is no base type.
                if (ExecutionPlatform.GetBaseType(_clrType) == null)
                    return null;

                return _assembly.GetWrappedType(ExecutionPlatform.GetBaseType(_clrType));
            }
        }

        public override IEnumerable<ReflectedType> GetInterfaces()
        {
            return _clrType.GetInterfaces().Select(_assembly.GetWrappedType);
        }

        public override IEnumerable<string> GenericArgumentSimplifiedFullTypeNames
        {
            // Generic arguments that are themselves generic use the simplified generic name.
            // Others use their plain FullName.
            get { return _clrType.GetGenericArguments().Select(a => ExecutionPlatform.IsGenericType(a) ? SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(a.FullName) : a.FullName); }
        }

        protected override IList<ReflectedAttribute> getAttributesWithoutInheritance()
        {
            // Reads only attributes declared directly on this type (inherit is false).
            var attributes = ExecutionPlatform.GetCustomAttributes(_clrType, false).Select(m => new ClrAttribute(_assembly, m));
            return attributes.Cast<ReflectedAttribute>().ToArray();
        }

        /// <summary>
        /// Unlike the method above, includes inherited attributes (inherit is true). Values from
        /// every attribute that IsAttributeOfType matches are concatenated in the order the
        /// attributes are returned.
        /// </summary>
        public override IList<T> GetValuesFromNamedAttribute<T>(string attributeTypeName, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc)
        {
            var list = new List<T>();

            foreach (var a in ExecutionPlatform.GetCustomAttributes(_clrType, true))
            {
                if (a.IsAttributeOfType(attributeTypeName))
                    list.AddRange(getValueFunc(new ClrAttribute(_assembly, a)));
            }

            return list;
        }

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor or a value type, and
        /// any failure propagates to the caller.
        /// </summary>
        public override object CreateInstance()
        {
            return Activator.CreateInstance(_clrType);
        }

        /// <summary>
        /// Uses the same check as IsGenericTypeInstance.
        /// </summary>
        public override bool HasGenericArguments => ExecutionPlatform.IsGenericType(_clrType);

        public override IEnumerable<ReflectedType> GenericArguments => _clrType.GetGenericArguments().Select(_assembly.GetWrappedType);

        public override object UnderlyingType => _clrType;
    }
}
