/*
 * Computes FNV64 hashes of Cecil methods and types from their signatures, custom attributes and
 * IL. HashMethod feeds the signature, the local types and then each instruction's opcode and
 * operand into a caller-owned hash passed by ref, and HashInstruction handles each operand kind.
 * Names marked HasGeneratedName are skipped, and calls to such methods are hashed by recursively
 * hashing the callee itself, with a per-thread guard against cycles. Calls into another scope mix
 * in that assembly's IL hash from the StaticReferenceAssemblyHashContainer, and string literals
 * that are paths under the workspace are left out.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Reflection.Cecil
{
    public class ILHashGenerator
    {
        public static ILHashGenerator PrimaryInstance;

        private readonly StaticReferenceAssemblyHashContainer _referenceAssemblyHashContainer;
        private readonly ILogger _logger;
        private readonly string _workingDirectoryPath;

        /// <summary>
        /// Per-thread set of generated methods currently being hashed inline, which stops recursion
        /// when such methods reach each other or themselves. A ThreadStatic field starts null on
        /// every thread, so it is created lazily in HashReferencedMethod rather than by an
        /// initializer.
        /// </summary>
        [ThreadStatic]
        private static HashSet<MethodDefinition> _generatedMethodsBeingHashed;

        /// <summary>
        /// Keeps the absolute workspace path for IsCompilerPath. A null container turns off
        /// reference-assembly mixing, and a null logger turns off logging through the ?. calls.
        /// </summary>
        public ILHashGenerator(StaticReferenceAssemblyHashContainer referenceAssemblyHashContainer, DirectoryPath workspaceBasePath, ILogger logger = null)
        {
            _workingDirectoryPath = workspaceBasePath.AbsolutePath;
            _logger = logger;
            _referenceAssemblyHashContainer = referenceAssemblyHashContainer;
        }

        /// <summary>
        /// Adds to the running hash in a fixed order: return type, method attributes, module
        /// architecture, each parameter's type, attributes and default constant, then, for methods
        /// with a body, the local variable types and the instructions. The value depends on order,
        /// so reordering these steps changes every result. HashReferencedMethod re-enters this
        /// method for generated callees.
        /// </summary>
        public void HashMethod(ref FNV64 hash, MethodDefinition cecilMethod)
        {
            _logger?.LogLine(LogVerbosity.Detailed, "Generating hash for " + cecilMethod.FullName);
            if (!cecilMethod.ReturnType.HasGeneratedName)
            {
                hash.AddToHash(cecilMethod.ReturnType.FullName);
            }
            
            HashProperties(ref hash, cecilMethod);

            hash.AddToHash((int)cecilMethod.Module.Architecture);
            
            for (var i = 0; i < cecilMethod.Parameters.Count; i++)
            {
                var parameter = cecilMethod.Parameters[i];
                    
                if (!parameter.ParameterType.HasGeneratedName)
                {
                    hash.AddToHash(parameter.ParameterType.FullName);
                }

                hash.AddToHash((int)parameter.Attributes);
                if (parameter.Constant != null)
                {
                    hash.AddToHash(parameter.Constant);
                }
            }

            // Methods without a body, such as abstract ones, end here with only the signature
            // part.
            if (!cecilMethod.HasBody)
            {
                return;
            }

            _logger?.LogLine(LogVerbosity.Detailed, " - Method hash after signature: " + hash.Value);

            var body = cecilMethod.Body;
            var variables = body.Variables;
            
            for (var i = 0; i < variables.Count; i++)
            {
                var reference = variables[i].VariableType;
                
                if (!reference.HasGeneratedName)
                {
                    hash.AddToHash(reference.FullName);
                }
            }
            
            // The instructions are hashed into a separate FNV64 seeded with the current value, and
            // its result is then folded back in as one value. The per-instruction log lines
            // therefore show this inner value, not the outer one.
            var methodProperties = new FNV64(hash.Value);
            HashProperties(ref methodProperties, cecilMethod, body);
            hash.AddToHash(methodProperties.Value);

            _logger?.LogLine(LogVerbosity.Detailed, " - Method hash after body: " + hash.Value);
        }

        /// <summary>
        /// Adds each instruction's opcode code and, when it has an operand, hands that operand to
        /// HashInstruction. Instructions with a null operand add only their opcode.
        /// </summary>
        private void HashProperties(ref FNV64 hash, MethodDefinition methodDefinition, MethodBody methodBody)
        {
            var instructions = methodBody.Instructions;
            for (int i = 0, l = instructions.Count; i < l; i++)
            {
                var instruction = instructions[i];
                hash.AddToHash(instruction.opcode.code);

                var value = instruction.operand;

                if (value != null)
                {
                    HashInstruction(methodDefinition, value, ref hash, instruction.opcode);
                }

                _logger?.LogLine(LogVerbosity.Detailed,
                    " - Method hash from instruction " + instruction.OpCode + ": " + hash.Value);
            }
        }

        /// <summary>
        /// Signature-level overload that covers only the method's custom attributes, in collection
        /// order.
        /// </summary>
        private void HashProperties(ref FNV64 hash, MethodDefinition methodDefinition)
        {
            for (var attributeIndex = 0; attributeIndex < methodDefinition.CustomAttributes.Count; attributeIndex++)
            {
                var customAttribute = methodDefinition.CustomAttributes[attributeIndex];
                HashCustomAttribute(ref hash, customAttribute);
            }
        }

        /// <summary>
        /// Hashes the attribute type name, then each named field and each named property as its
        /// name plus its value, then the constructor arguments. A named argument with a null value
        /// adds only its name.
        /// </summary>
        public void HashCustomAttribute(ref FNV64 hash, CustomAttribute customAttribute)
        {
            hash.AddToHash(customAttribute.AttributeType.FullName);

            for (var argIndex = 0; argIndex < customAttribute.Fields.Count; argIndex++)
            {
                var arg = customAttribute.Fields[argIndex];
                hash.AddToHash(arg.Name);
                if (arg.Argument.Value != null)
                {
                    HashAnonymousAttributeValue(arg.Argument.Value, ref hash);
                }
            }

            var properties = customAttribute.Properties;

            for (var argIndex = 0; argIndex < properties.Count; argIndex++)
            {
                var arg = properties[argIndex];
                hash.AddToHash(arg.Name);
                if (arg.Argument.Value != null)
                {
                    HashAnonymousAttributeValue(arg.Argument.Value, ref hash);
                }
            }

            HashAnonymousAttributeValue(customAttribute.ConstructorArguments, ref hash);
        }

        /// <summary>
        /// Type-level hash made of the base type name (Cecil gives no base type for System.Object
        /// or interfaces) and every custom attribute. Members are not included here.
        /// </summary>
        public void HashType(ref FNV64 hash, TypeDefinition type)
        {
            if (type.BaseType != null)
            {
                hash.AddToHash(type.BaseType.FullName);
            }
            
            if (type.CustomAttributes.Count > 0)
            {
                for (var attributeIndex = 0; attributeIndex < type.CustomAttributes.Count; attributeIndex++)
                {
                    var customAttribute = type.CustomAttributes[attributeIndex];
                    HashCustomAttribute(ref hash, customAttribute);
                }
            }
        }

        /// <summary>
        /// Reduces an attribute value to hashable pieces. A list of arguments recurses into each
        /// element, a boxed CustomAttributeArgument unwraps to its Value, a TypeReference (a typeof
        /// argument) hashes by full name, and anything else is hashed directly. Example: a
        /// constructor argument new[] { typeof(int) } is an argument whose Value is an argument
        /// array, which ends in AddToHash("System.Int32").
        /// </summary>
        private void HashAnonymousAttributeValue(object value, ref FNV64 hash)
        {
            if (value == null)
            {
                return;
            }

            var array = value as IList<CustomAttributeArgument>;

            if (array != null)
            {
                for (int i = 0; i < array.Count; i++)
                {
                    var arg = array[i];
                    HashAnonymousAttributeValue(arg.Value, ref hash);
                }
                return;
            }

            var attributeValue = value as CustomAttributeArgument?;
            if (attributeValue != null)
            {
                HashAnonymousAttributeValue(attributeValue.Value.Value, ref hash);
                return;
            }

            var f = value as TypeReference;
            if (f != null)
            {
                hash.AddToHash(f.FullName);
                return;
            }
            
            hash.AddToHash(value);
        }

        private void HashInstruction(MethodDefinition method, object value, ref FNV64 hash, OpCode instructionOpCode)
        {
            // Locals and parameters hash by their index and not by name, so renaming them leaves
            // the hash unchanged.
            if (value is VariableDefinition)
            {
                hash.AddToHash(((VariableDefinition) value).Index);
                return;
            }

            if (value is ParameterDefinition)
            {
                hash.AddToHash(((ParameterDefinition) value).Index);
                return;
            }

            // Literals hash by value, except strings that IsCompilerPath flags. Those still return
            // here and add nothing.
            if (value is string || value.GetType().IsPrimitive)
            {
                if (!IsCompilerPath(value))
                {
                    hash.AddToHash(value);
                }
                return;
            }

            if (value is MethodReference)
            {
                var reference = (MethodReference)value;

                // Ldftn loads a method pointer, so the target's parameter and return types are
                // added too, skipping generated ones. The method's identity is handled by the
                // checks below.
                if (instructionOpCode == OpCodes.Ldftn)
                {
                    foreach (var parameter in reference.Parameters)
                    {
                        if (parameter.ParameterType.HasGeneratedName)
                        {
                            continue;
                        }
                        hash.AddToHash(parameter.ParameterType.FullName);
                    }
                    
                    if (reference.ReturnType != null && !reference.ReturnType.HasGeneratedName)
                    {
                        hash.AddToHash(reference.ReturnType.FullName);
                    }
                }
                

                // A generic instantiation is hashed by its declaring type, name and type
                // arguments, and is not resolved or followed into its body.
                if (value is GenericInstanceMethod)
                {
                    var generic = (GenericInstanceMethod)value;

                    if (!generic.HasGeneratedName)
                    {
                        hash.AddToHash(generic.DeclaringType.FullName);
                        hash.AddToHash(generic.Name);
                        
                    }
                    foreach (var argument in generic.GenericArguments)
                    {
                        if (argument != null && argument.FullName != null && !argument.HasGeneratedName)
                        {
                            hash.AddToHash(argument.FullName);
                        }
                    }
                    return;
                }

                // A MethodDefinition operand goes to HashReferencedMethod, which either inlines a
                // generated callee or adds its name hash.
                if (value is MethodDefinition)
                {
                    var resolvedMethod = (MethodDefinition)value;
                    HashReferencedMethod(method, ref hash, resolvedMethod);
                    return;
                }

                // A reference into the same scope is resolved so it gets the same treatment as a
                // definition. If Resolve returns null, it falls through to the external path.
                if (reference.DeclaringType.Scope == method.DeclaringType.Scope)
                {
                    var definition = reference.Resolve();

                    if (definition != null)
                    {
                        HashReferencedMethod(method, ref hash, definition);
                        return;
                    }
                }

                // External path: adds the callee's name hash and then, through the reference
                // overload, the IL hash of its assembly when one is known.
                hash.AddToHash(GetStringHashForMethod(reference));
                HashReferencedMethod(method, ref hash, reference);
                return;
            }

            // Fields add their name and, only when DeclaringType is a TypeDefinition, that type's
            // full name. Otherwise they add just the name.
            if (value is FieldReference)
            {
                var field = (FieldReference) value;

                if (!field.HasGeneratedName)
                {
                    hash.AddToHash(field.Name);
                }

                var declaringType = field.DeclaringType as TypeDefinition;
                if (declaringType != null && !declaringType.HasGeneratedName)
                {
                    hash.AddToHash(declaringType.FullName);
                }

                return;
            }

            // A type operand adds its full name. Any other operand kind, such as a branch target,
            // adds nothing beyond the opcode.
            if (value is TypeReference)
            {
                var reference = (TypeReference) value;
                if (!reference.HasGeneratedName)
                {
                    hash.AddToHash(reference.FullName);
                }
                return;
            }
        }

        /// <summary>
        /// True only for strings of four or more characters that look like an absolute drive path
        /// (a character, a colon, then a slash or backslash) and start with the workspace path,
        /// ignoring case. Example with the workspace at C:\Work: "C:\work\a.cs" returns true, while
        /// "c:/work/a.cs" fails the prefix test at the slash.
        /// </summary>
        private bool IsCompilerPath(object value)
        {
            if (!(value is string))
            {
                return false;
            }

            var stringValue = (string) value;

            if (stringValue.Length < 4)
            {
                return false;
            }

            if (stringValue[1] == ':')
            {
                if (stringValue[2] == '\\' || stringValue[2] == '/')
                {
                    if (stringValue.StartsWith(_workingDirectoryPath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A generated callee has its whole signature and body hashed into the caller's hash,
        /// unless it is already in progress on this thread, in which case nothing is added. Any
        /// other callee adds its name hash and, when it is declared in another scope and a
        /// container exists, that assembly's IL hash.
        /// </summary>
        private void HashReferencedMethod(MethodDefinition method, ref FNV64 hash, MethodDefinition reference)
        {
            if (reference.HasGeneratedName)
            {
                var inProgress = _generatedMethodsBeingHashed ?? (_generatedMethodsBeingHashed = new HashSet<MethodDefinition>());
                if (inProgress.Add(reference))
                {
                    try
                    {
                        HashMethod(ref hash, reference);
                    }
                    finally
                    {
                        // Runs even if hashing throws, so later hashes on this thread do not
                        // wrongly skip this method.
                        inProgress.Remove(reference);
                    }
                }
                return;
            }
            
            hash.AddToHash(GetStringHashForMethod(reference));

            if (_referenceAssemblyHashContainer != null)
            {
                if (reference.DeclaringType.Scope != method.DeclaringType.Scope)
                {
                    // The lookup uses the scope's Name. A null result adds nothing.
                    var hashOfReferenceAssemblyIL = _referenceAssemblyHashContainer.GetHashOfAssemblyILContents(reference.DeclaringType.Scope.Name);

                    if (hashOfReferenceAssemblyIL != null)
                    {
                        hash.AddToHash(hashOfReferenceAssemblyIL.RawValue);
                    }
                }
            }
        }

        /// <summary>
        /// Reference overload: adds only the other assembly's IL hash, because the caller has
        /// already added the name hash.
        /// </summary>
        private void HashReferencedMethod(MethodDefinition method, ref FNV64 hash, MethodReference reference)
        {
            if (_referenceAssemblyHashContainer != null)
            {
                if (reference.DeclaringType.Scope != method.DeclaringType.Scope)
                {
                    var hashOfReferenceAssemblyIL = _referenceAssemblyHashContainer.GetHashOfAssemblyILContents(reference.DeclaringType.Scope.Name);
                    if (hashOfReferenceAssemblyIL != null)
                    {
                        hash.AddToHash(hashOfReferenceAssemblyIL.RawValue);
                    }
                }
            }
        }

        /// <summary>
        /// Hashes the declaring type's full name and then the method name, and caches the result in
        /// GeneratedHash so later calls on the same reference object skip the work. Generated names
        /// give 0.
        /// </summary>
        private ulong GetStringHashForMethod(MethodReference method)
        {
            if (method.HasGeneratedName)
            {
                return 0;
            }
            if (!method.GeneratedHash.HasValue)
            {
                var hash = new FNV64();
                hash.AddToHash(method.DeclaringType.FullName);
                hash.AddToHash(method.Name);
                method.GeneratedHash = hash.Value;
            }
            return method.GeneratedHash.Value;
        }
    }
}
