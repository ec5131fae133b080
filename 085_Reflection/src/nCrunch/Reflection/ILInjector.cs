/*
 * Moves a Cecil type definition into a target assembly's main module and repoints the references
 * inside it. InjectType detaches and re-adds the type, gives its members fresh tokens, then passes
 * return types, locals, parameters, instruction operands, fields and events through two resolvers.
 * Each resolver looks up a reference whose scope name matches the target assembly's name among the
 * target's own definitions, and imports any other reference into the target's main module.
 */
using System;
using System.Linq;
using Mono.Cecil;
using nCrunch.Common;
namespace nCrunch.Reflection
{
    public class ILInjector
    {
        private AssemblyDefinition targetAssembly;
        public ILInjector(AssemblyDefinition assemblyToInjectInto)
        {
            targetAssembly = assemblyToInjectInto;
        }
        public void InjectType(TypeDefinition type)
        {
            // Touching each body and materializing the fields and events before removal makes
            // Cecil load them while the original module can still read them.
            foreach (var method in type.Methods)
            {
                var body = method.Body;
            }
            type.Fields.ToArray();
            type.Events.ToArray();
            // The type is detached from its old module before it joins the target main module, so
            // it belongs to one module at a time.
            type.Module.Types.Remove(type);
            type.MetadataToken = new MetadataToken(TokenType.TypeDef);
            targetAssembly.MainModule.Types.Add(type);
            foreach (var method in type.Methods)
            {
                method.MetadataToken = new MetadataToken(TokenType.Method);
                // Return types are resolved whether or not they are value types, unlike locals and
                // parameters below, which skip value types.
                method.ReturnType = ResolveTypeReference(method.ReturnType);
                if (!method.HasBody)
                    continue;
                foreach (var variable in method.Body.Variables)
                {
                    if (variable.VariableType.IsValueType)
                        continue;
                    variable.VariableType = ResolveTypeReference(variable.VariableType);
                }
                foreach (var param in method.Parameters)
                {
                    if (param.ParameterType.IsValueType)
                        continue;
                    param.ParameterType = ResolveTypeReference(param.ParameterType);
                }
                // Only type and method operands are rewritten; field operands, strings and branch
                // targets stay as they are.
                foreach (var instruct in method.Body.Instructions)
                {
                    if (instruct.Operand is TypeReference)
                    {
                        instruct.Operand = ResolveTypeReference((TypeReference)instruct.Operand);
                    }
                    else if (instruct.Operand is MethodReference)
                    {
                        instruct.Operand = ResolveMethodReference((MethodReference)instruct.Operand);
                    }
                }
            }
            foreach (var field in type.Fields)
            {
                field.MetadataToken = new MetadataToken(TokenType.MemberRef);
                field.FieldType = ResolveTypeReference(field.FieldType);
            }
            foreach (var te in type.Events)
            {
                te.MetadataToken = new MetadataToken(TokenType.Event);
                te.EventType = ResolveTypeReference(te.EventType);
            }
        }
        /// <summary>
        /// Resolves a called method for the target. For a declaring type in the target assembly, it
        /// takes the first same-named method there whose parameter types match, and First throws if
        /// none does. Otherwise it imports the reference and keeps its original calling convention.
        /// </summary>
        private MethodReference ResolveMethodReference(MethodReference reference)
        {
            if (reference.DeclaringType.Scope.Name.CompareCaseInsensitive(targetAssembly.Name.Name))
                return targetAssembly.MainModule.GetType(reference.DeclaringType.FullName).Methods
                    .First(h => ResolveMethodDefinition(reference, h));

            var result = targetAssembly.MainModule.Import(reference);

            result.CallingConvention = reference.CallingConvention;

            return result;
        }
        /// <summary>
        /// Matches by name, parameter count and each parameter type's full name in order, so
        /// Foo(System.Int32) and Foo(System.String) differ, while the return type is not compared.
        /// </summary>
        private bool ResolveMethodDefinition(MethodReference reference, MethodDefinition def)
        {
            if (reference.Name != def.Name)
                return false;
            if (reference.Parameters.Count != def.Parameters.Count)
                return false;
            for (var i = 0; i < reference.Parameters.Count; i++)
            {
                if (reference.Parameters[i].ParameterType.FullName != def.Parameters[i].ParameterType.FullName)
                    return false;
            }
            return true;
        }
        private TypeReference ResolveTypeReference(TypeReference reference)
        {
            if (reference.Scope.Name.CompareCaseInsensitive(targetAssembly.Name.Name))
                return targetAssembly.MainModule.GetType(reference.FullName);
            return targetAssembly.MainModule.Import(reference);
        }
    }
}
