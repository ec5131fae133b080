/*
 * Holds a Cecil member reference together with its ReflectedAssembly and provides the lookups that
 * method and field wrappers share. The static factory picks the wrapper class from the runtime
 * type of the Cecil member. Attribute reading wraps each custom attribute of a method or field in
 * a CecilAttribute.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using nCrunch.TestExecution.Reflection;
using System.Linq;

namespace nCrunch.Compiler.CecilReflection
{
    public class CecilMember
    {
        private readonly MemberReference cecilMember;
        private ReflectedAssembly assembly;

        public CecilMember(ReflectedAssembly assembly, MemberReference cecilMember)
        {
            this.assembly = assembly;
            this.cecilMember = cecilMember;
        }

        /// <summary>
        /// Only MethodDefinition and FieldDefinition are handled; any other member kind, such as a
        /// property or event definition, throws.
        /// </summary>
        public static ReflectedMember CreateFromCecilMember(ReflectedAssembly assembly, MemberReference cecilMember)
        {
            if (cecilMember is MethodDefinition)
                return new CecilMethod(assembly, (MethodDefinition) cecilMember);

            if (cecilMember is FieldDefinition)
                return new CecilField(assembly, (FieldDefinition) cecilMember);

            throw new Exception("Attempted to create ReflectedMember from unknown type: " + cecilMember.GetType().FullName);
        }

        public ReflectedType DeclaringType
        {
            get { return assembly.GetWrappedType(cecilMember.DeclaringType); }
        }

        /// <summary>
        /// Each call builds a fresh array of new CecilAttribute wrappers; it holds no attributes
        /// inherited from base members.
        /// </summary>
        public IList<ReflectedAttribute> GetAttributesWithoutInheritance()
        {
            var method = cecilMember as MethodDefinition;
            if (method != null)
                return method.CustomAttributes.Select(x => new CecilAttribute(assembly, x)).Cast<ReflectedAttribute>().ToArray();
            
            var field = cecilMember as FieldDefinition;
            // A member that is neither a method nor a field yields an empty array instead of
            // throwing.
            if (field == null)
                return new ReflectedAttribute[0];

            return field.CustomAttributes.Select(x => new CecilAttribute(assembly, x)).Cast<ReflectedAttribute>().ToArray();
        }
    }
}
