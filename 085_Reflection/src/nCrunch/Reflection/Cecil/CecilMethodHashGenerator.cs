/*
 * Computes a 64-bit hash of a Cecil method from its signature and, when it has a body, from its
 * local types, opcodes and operands. ComputeMethodHash adds each part to one accumulator and
 * passes every non-null operand to AddInstructionOperandToHash. That method hashes locals and
 * parameters by index, literals by value and members mostly by declaring type and name. Methods
 * with generated names are hashed by their own contents through a recursive ComputeMethodHash
 * call.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using nCrunch.Common;

namespace nCrunch.Reflection.Cecil
{
    public static class CecilMethodHashGenerator
    {
        /// <summary>
        /// Parts go in a fixed order: the return type, then for each parameter its type, its
        /// attributes and any default constant.
        /// </summary>
        public static FNV64 ComputeMethodHash(MethodDefinition cecilMethod, bool hashReferencesWithGeneratedNames)
        {
            var hash = new FNV64();
            hash.AddToHash(cecilMethod.ReturnType.FullName);
            for (var i = 0; i < cecilMethod.Parameters.Count; i++)
            {
                var param = cecilMethod.Parameters[i];
                hash.AddToHash(param.ParameterType.FullName);
                hash.AddToHash((int)param.Attributes);
                if (param.Constant != null)
                    hash.AddToHash(param.Constant);
            }

            // Methods with no body, such as abstract or extern ones, are hashed by signature
            // alone.
            if (!cecilMethod.HasBody)
                return hash;

            var body = cecilMethod.Body;
            var variables = body.Variables;
            for (var i = 0; i < variables.Count; i++)
                hash.AddToHash(variables[i].VariableType.FullName);

            // Each instruction adds its opcode and then its operand, if it has one.
            var instructions = body.Instructions; 
            for (var i = 0; i < instructions.Count; i++)
            {
                var instruction = instructions[i];
                hash.AddToHash(instruction.opcode.code);

                var operand = instruction.operand;
                if(operand != null)
                    AddInstructionOperandToHash(operand, ref hash);
            }

            return hash;
        }

        private static void AddInstructionOperandToHash(object operand, ref FNV64 hash)
        {
            // Locals and parameters are hashed by index, not name, so renaming them leaves the
            // hash unchanged; for example, ldloc of the third local adds 2.
            if (operand is VariableDefinition)
            {
                hash.AddToHash(((VariableDefinition)operand).Index);
                return;
            }

            if (operand is ParameterDefinition)
            {
                hash.AddToHash(((ParameterDefinition)operand).Index);
                return;
            }

            // Operands of any other kind add nothing beyond their opcode.
            if (operand is String || operand.GetType().IsPrimitive)
            {
                hash.AddToHash(operand);
                return;
            }

            {
                var method = operand as MethodReference;
                if (method != null)
                {
                    // Generic instantiations add declaring type, name and each non-null type
                    // argument, so Foo<int>() and Foo<string>() hash differently; this path is not
                    // cached.
                    if (method is GenericInstanceMethod)
                    {
                        var genericInstanceMethod = (GenericInstanceMethod) method;
                        hash.AddToHash(genericInstanceMethod.DeclaringType.FullName);
                        hash.AddToHash(genericInstanceMethod.Name);

                        foreach (var typeArgument in genericInstanceMethod.GenericArguments)
                        {
                            if (typeArgument == null || typeArgument.FullName == null)
                                continue;

                            hash.AddToHash(typeArgument.FullName);
                        }
                    }
                    else if (method is MethodDefinition)
                    {
                        var @this = ((MethodDefinition)method);
                        // A method with a generated name is hashed by its signature and body
                        // instead of its name, so the hash follows its contents.
                        if(@this.HasGeneratedName)
                            hash.AddToHash(ComputeMethodHash(@this, hashReferencesWithGeneratedNames: false).Value); 
                        else
                            hash.AddToHash(GenerateMethodReferenceHash(@this));
                    }
                    else
                        hash.AddToHash(GenerateMethodReferenceHash(method));
                }
            }

            {
                var field = operand as FieldReference;
                if (field != null)
                {
                    // Generated names are left out, and the declaring type is added only when it
                    // is a TypeDefinition without a generated name.
                    if (!field.HasGeneratedName)
                        hash.AddToHash(field.Name);

                    var declaringType = field.DeclaringType as TypeDefinition;
                    if (declaringType != null && !declaringType.HasGeneratedName)
                        hash.AddToHash(declaringType.FullName);
                }
            }
        }

        private static ulong GenerateMethodReferenceHash(MethodReference methodReference)
        {
            // The value is cached on the reference and built only from declaring type and name, so
            // overloads of one name share a value.
            if (methodReference.GeneratedHash == null)
            {
                var hash = new FNV64();

                hash.AddToHash(methodReference.DeclaringType.FullName);
                hash.AddToHash(methodReference.Name);

                methodReference.GeneratedHash = hash.Value;
            }
            return methodReference.GeneratedHash.Value;
        }
    }
}
