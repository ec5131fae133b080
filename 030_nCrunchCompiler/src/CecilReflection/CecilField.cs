/*
 * Adapts a Mono.Cecil field definition to the ReflectedField abstraction. Name and the static flag
 * are read straight from the FieldDefinition. Declaring type and attributes are passed to a
 * CecilMember helper built over the same field. Field and declaring types are turned into
 * ReflectedType values through the owning ReflectedAssembly.
 */
using System;
using System.Collections.Generic;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using Mono.Cecil;

namespace nCrunch.Compiler.CecilReflection
{
    public class CecilField : ReflectedField
    {
        private readonly FieldDefinition cecilField;
        /// <summary>
        /// Built once in the constructor and shared by DeclaringType and attribute lookup, so both
        /// see the same assembly context.
        /// </summary>
        private CecilMember cecilMember;

        public CecilField(ReflectedAssembly assembly, FieldDefinition field) : base (assembly)
        {
            cecilField = field;
            cecilMember = new CecilMember(assembly, field);
        }

        public override ReflectedMethod AsMethod()
        {
            return null;
        }

        public override ReflectedField AsField()
        {
            return this;
        }

        public override object GetValue(object instance)
        {
            throw new NotImplementedException();
        }

        public override string Name
        {
            get { return cecilField.Name; }
        }

        public override ReflectedType DeclaringType
        {
            get { return cecilMember.DeclaringType; }
        }

        protected override IList<ReflectedAttribute> getAttributesWithoutInheritance()
        {
            return cecilMember.GetAttributesWithoutInheritance();
        }

        public override bool IsStatic
        {
            get { return cecilField.IsStatic; }
        }

        /// <summary>
        /// Wraps the single name in a one-element array so the multi-name overload does all the
        /// matching.
        /// </summary>
        public override IList<T> GetValuesFromNamedAttribute<T>(string attributeTypeName, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc)
        {
            return GetValuesFromNamedAttributes(new string[]{attributeTypeName}, getValueFunc);
        }

        public override ReflectedMethod GetRelevantMethodForAssignedLambdaExpression()
        {
            // Builds a ClassReflector over the field's declaring type to find the method that
            // holds the lambda assigned where this field is defined.
            return new ClassReflector(Assembly, cecilField.DeclaringType).GetMethodForLambdaExpressionAtFieldDefinition(cecilField);
        }

        public override TransientClassMethodIdentifier GetTransientIdentifier()
        {
            // Pairs the assembly's identity hash with the field's metadata token as an unsigned
            // 32-bit value, so the identifier depends on the assembly as well as the token.
            return new TransientClassMethodIdentifier(Assembly.IdentityHash, cecilField.MetadataToken.ToUInt32());
        }

        public override ReflectedType FieldType
        {
            // The raw Cecil type reference is wrapped through the assembly rather than used
            // directly.
            get { return Assembly.GetWrappedType(cecilField.FieldType); }
        }
    }
}
