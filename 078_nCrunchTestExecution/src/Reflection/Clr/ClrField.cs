/*
 * Represents a CLR field in the reflection model. Value, name, type and static-ness come straight
 * from the FieldInfo, while attribute reads go through a ClrMember helper built over the same
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace nCrunch.TestExecution.Reflection.Clr
{
	public class ClrField : ReflectedField
	{
		private readonly FieldInfo _field;
		private readonly ClrMember _clrMember;

		public ClrField(ReflectedAssembly assembly, FieldInfo field) : base(assembly)
		{
			_field = field;
			_clrMember = new ClrMember(assembly, field);
		}

	    #region Overrides of ReflectedMember

	    /// <summary>
	    /// Returning null here and this below lets ReflectedType split its member list into Methods
	    /// and Fields.
	    /// </summary>
	    public override ReflectedMethod AsMethod() => null;
		public override ReflectedField AsField() => this;
	    public override object GetValue(object instance) => _field.GetValue(instance);

		public override string Name => _field.Name;
		public override ReflectedType DeclaringType => Assembly.GetWrappedType(_field.DeclaringType);

	    protected override IList<ReflectedAttribute> getAttributesWithoutInheritance() => _clrMember.GetAttributesWithoutInheritance();

		public override bool IsStatic => _field.IsStatic;

		/// <summary>
		/// Compares the exact full type name of each attribute, inherited ones included, so a
		/// subclass of the named attribute does not match.
		/// </summary>
		public override bool ImplementsAttributeWithInheritance(string attributeTypeName) => _field.GetCustomAttributes(true).Any(a => a.GetType().FullName == attributeTypeName);

		public override IList<T> GetValuesFromNamedAttribute<T>(string attributeTypeName, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc, bool includeDeclaringType = true) => 
			ClrMember.GetValuesFromNamedClrAttribute(_field, Assembly, attributeTypeName, getValueFunc, includeDeclaringType);

		public override ReflectedMethod GetRelevantMethodForAssignedLambdaExpression()
		{
			throw new NotSupportedException("This discovery method is not possible using runtime reflection");
		}

		/// <summary>
		/// The identifier pairs the assembly's identity hash with the field's metadata token, which
		/// is unique within its module.
		/// </summary>
		public override TransientClassMethodIdentifier GetTransientIdentifier() => new TransientClassMethodIdentifier(Assembly.IdentityHash, (uint)_field.MetadataToken);
	    public override ReflectedType FieldType => Assembly.GetWrappedType(_field.FieldType);

	    #endregion
	}
}
