/*
 * Adapts a live Attribute instance to ReflectedAttribute, reading its properties and fields by
 * name through the wrapped attribute type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.TestExecution.Reflection.Clr
{
    public class ClrAttribute : ReflectedAttribute
    {
        private readonly Attribute _clrAttribute;

        public ClrAttribute(ReflectedAssembly assembly, Attribute clrAttribute) : base(assembly)
        {
            _clrAttribute = clrAttribute;
        }

        protected override ReflectedType getAttributeType() => _assembly.GetWrappedType(_clrAttribute.GetType());

        public override object AttributeObject => _clrAttribute;

        /// <summary>
        /// Looks for a getter named get_ plus the property name across the type's inheritance. The
        /// first match wins, and the result is null when no such getter exists.
        /// </summary>
        public override object GetPropertyValue(string propertyName) => AttributeType.MethodsWithInheritance.FirstOrDefault(m => m.Name == "get_" + propertyName)?.GetValue(AttributeObject);
		/// <summary>
		/// Matches any inherited member with exactly that name, method or field, and returns null
		/// when none is found.
		/// </summary>
		public override object GetFieldValue(string fieldName) => AttributeType.MembersWithInheritance.FirstOrDefault(m => m.Name == fieldName)?.GetValue(AttributeObject);

		public override IEnumerable<object> GetConstructorArguments()
        {
            throw new NotSupportedException();
        }

        public override IEnumerable<object> TryGetConstructorParameters()
        {
            return null;
        }
    }
}
