/*
 * Finds the method that a field's delegate points to, by reading the IL of the context type's
 * constructors. Each constructor is scanned in declaration order, remembering the latest ldftn.
 * The first stfld into a field with the given name yields that ldftn's method name. The name is
 * then looked up in the context type, and after that in its compiler-generated nested types. The
 * result is wrapped as a CecilMethod, and null is returned at any miss.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace nCrunch.Reflection.Cecil
{
    internal class FieldSequencePointILParser
    {
        /// <summary>
        /// Type whose constructors are scanned and whose methods are searched first.
        /// </summary>
        private readonly TypeDefinition _context;
        private ReflectedAssembly _assembly;
        private static readonly string _compilerGeneratedAttributeName = typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute).FullName;

        public FieldSequencePointILParser(ReflectedAssembly assembly, TypeDefinition context)
        {
            _assembly = assembly;
            _context = context;
        }

        /// <summary>
        /// Returns null if no constructor stores a loaded function pointer into the field, or if no
        /// searched type has a matching method with a non-null body scope.
        /// </summary>
        public CecilMethod GetTrueMethodForSpecification(FieldDefinition field)
        {
            string trueTestMethodName = getMethodTargetNameForFieldFromTypeConstructors(field);

            if (trueTestMethodName != null)
            {                
                var method = findTrueTestMethodInType(_context, trueTestMethodName);
                if (method != null)
                    return method;

                if (_context.NestedTypes.Count > 0)
                {
                    // Only nested types marked CompilerGenerated are searched, such as the closure
                    // classes the C# compiler emits for lambdas.
                    foreach (var closureContext in _context.NestedTypes)
                    {
                        if (closureContext.CustomAttributes.Any(a => a.AttributeType.FullName == _compilerGeneratedAttributeName))
                        {
                            method = findTrueTestMethodInType(closureContext, trueTestMethodName);
                            if (method != null)
                                return method;
                        }
                    }
                }
            }

            return null;
        }

        private CecilMethod findTrueTestMethodInType(TypeDefinition type, string trueTestMethodName)
        {
            // Matches by name alone, so among overloads the first declared is taken.
            var trueTestMethodDef = type.Methods.FirstOrDefault(x => x.Name == trueTestMethodName);
            if (trueTestMethodDef != null)
            {
                // A method whose name matches but whose body has no Scope is rejected, and the
                // caller keeps searching.
                if (trueTestMethodDef.Body.Scope != null)
                {
                    var trueTestMethod = new CecilMethod(_assembly, trueTestMethodDef);
                    return trueTestMethod;
                }
            }

            return null;
        }

        private string getMethodTargetNameForFieldFromTypeConstructors(FieldDefinition field)
        {
            // The first constructor, in declaration order, that yields a name wins.
            foreach (var constructor in _context.Methods.Where(x => x.IsConstructor))
            {
                var delegateTargetTypeName = getDelegateTargetNameForFieldFromTypeConstructor(constructor, field);
                if (delegateTargetTypeName != null)
                    return delegateTargetTypeName;
            }

            return null;
        }

        private static string getDelegateTargetNameForFieldFromTypeConstructor(MethodDefinition constructor, FieldDefinition field)
        {
            // Holds the most recent ldftn, so for "ldftn A; ldftn B; newobj; stfld f" with field f
            // the result is "B".
            Instruction lastLdFtn = null;
            for (int i = 1 /* Always load something into stack before */; i < constructor.Body.Instructions.Count; i++)
            {
                var ins = constructor.Body.Instructions[i];
                switch (ins.OpCode.Code)
                {
                    case Code.Ldftn:
                        lastLdFtn = ins;
                        break;
                }

                // The field is matched by name only, not by its declaring type.
                if (instructionIsStoringField(ins, field.Name))
                {
                    if (lastLdFtn != null)
                        return ((MemberReference)lastLdFtn.Operand).Name;
                }                
            }

            return null;
        }

        private static bool instructionIsStoringField(Instruction ins, string fieldName)
        {
            return (ins.OpCode == OpCodes.Stfld && ins.Operand is FieldReference && ((FieldReference) ins.Operand).Name == fieldName);
        }

        private static bool instructionIsStoringStaticField(Instruction ins, string fieldName)
        {
            return (ins.OpCode == OpCodes.Stsfld && ins.Operand is FieldReference && ((FieldReference)ins.Operand).Name == fieldName);
        }
    }
}
