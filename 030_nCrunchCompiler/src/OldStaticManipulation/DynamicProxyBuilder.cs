/*
 * Builds a proxy assembly for one type by loading a template assembly and turning its template
 * class into a subclass or implementation of the proxied type, with a generated body for each
 * copied method. PrepareForType reads the proxied, template and call handler assemblies and
 * renames the template assembly with a fresh GUID and the current process id. It then hands each
 * method to CreateCopyOfMethodThatCallsTypeProxy, which picks one of two body builders depending
 * on whether the handler type has a method of the same name. The result is written under a temp
 * folder, and GetOwningProcessIdFromDynamicProxyAssemblyFile reads the process id back from such a
 * file name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.TestExecution.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation
{
    public static class DynamicProxyBuilder
    {
        /// <summary>
        /// Reads the third underscore-separated part of the name given in PrepareForType, so
        /// 'DynamicProxy_&lt;guid&gt;_4242.dll' yields 4242; returns null when there are fewer than
        /// three parts or that part is not an integer.
        /// </summary>
        public static int? GetOwningProcessIdFromDynamicProxyAssemblyFile(FilePath dynamicProxyAssemblyFile)
        {
            string[] fileNameParts = dynamicProxyAssemblyFile.GetExtensionlessFileName().Split('_');

            if (fileNameParts.Length < 3)
                return null;

            int result;

            if (int.TryParse(fileNameParts[2], out result))
                return result;
            
            return null;
        }

        public static DynamicProxy PrepareForType(DirectoryPath workingDirectory, DynamicProxyInfo info)
        {
            var assemblyDefinition = AssemblyDefinition.ReadAssembly(info.ProxiedAssemblyFilePath.AbsolutePath);
            var typeToProxy = assemblyDefinition.MainModule.GetType(info.ProxiedTypeFullName);

            // A missing type is not an error: the caller gets a DynamicProxy with no type name and
            // no file, and the template is never read.
            if (typeToProxy == null)
            {
                Logger.LogLine("Could not create proxy for type '{0}'", info.ProxiedTypeFullName);
                return new DynamicProxy(null, info, null);           
            }
            
            // The template is read fresh on each call because its template class is changed in
            // place and then written out as the new assembly.
            var dynamicProxyDefinition = AssemblyDefinition.ReadAssembly(workingDirectory.GetFile("DynamicProxyTemplate.dll").AbsolutePath);
            var callHandlerAssemblyDefinition = AssemblyDefinition.ReadAssembly(info.CallHandlerType.AssemblyFilePath.AbsolutePath);

            // The GUID is stripped of dashes and holds no underscores, so the process id stays the
            // third underscore-separated part that GetOwningProcessIdFromDynamicProxyAssemblyFile
            // parses.
            dynamicProxyDefinition.Name.Name = "DynamicProxy_" + Guid.NewGuid().ToString().Replace("-", string.Empty) + "_" + Process.GetCurrentProcess().Id;

            Logger.LogLine("Creating dynamic proxy for type {0} at {1}", info.ProxiedTypeFullName, dynamicProxyDefinition.Name.Name);

            var proxiedTypeDefinition = CreateCopyOfProxiedType(dynamicProxyDefinition, typeToProxy);
            var callHandlerTypeDefintion = callHandlerAssemblyDefinition.MainModule.GetType(info.CallHandlerType.TypeName);

            // Generic methods, constructors and methods without a body (such as abstract
            // members) are not copied into the proxy; interface members are always copied.
            foreach (var method in typeToProxy.Methods.Where(m => (m.Body != null || typeToProxy.IsInterface) && !m.HasGenericParameters && !m.IsConstructor))
                CreateCopyOfMethodThatCallsTypeProxy(method, proxiedTypeDefinition, dynamicProxyDefinition, callHandlerTypeDefintion, typeToProxy.IsInterface);

            var dynamicProxyAssemblyFile = GetDynamicProxyStorageDirectory().GetFile(dynamicProxyDefinition.Name.Name + ".dll");
            dynamicProxyAssemblyFile.Directory.EnsureExists();

            // When the proxied assembly has no public key, the proxy's key and token are cleared;
            // otherwise the template's key data is written out unchanged.
            if (!assemblyDefinition.Name.HasPublicKey)
            {
                dynamicProxyDefinition.Name.PublicKeyToken = null;
                dynamicProxyDefinition.Name.PublicKey = null;
            }

            dynamicProxyDefinition.Write(dynamicProxyAssemblyFile.AbsolutePath);

            return new DynamicProxy(proxiedTypeDefinition.FullName, info, dynamicProxyAssemblyFile);
        }

        /// <summary>
        /// Creates no new type: it retargets the template class itself, so it works only once per
        /// freshly read template. For an interface the class gains an implementation of it,
        /// otherwise the proxied type becomes its base, and proxying Shop.Basket yields
        /// Shop.Basket_DynamicProxyTemplateClass.
        /// </summary>
        private static TypeDefinition CreateCopyOfProxiedType(AssemblyDefinition dynamicProxyDefinition, TypeDefinition typeToProxy)
        {
            var proxiedTypeDefinition = dynamicProxyDefinition.MainModule.GetType("DynamicProxyTemplate.DynamicProxyTemplateClass");

            if (typeToProxy.IsInterface)
                proxiedTypeDefinition.Interfaces.Add(new InterfaceImplementation(dynamicProxyDefinition.MainModule.Import(typeToProxy)));
            else
                proxiedTypeDefinition.BaseType = dynamicProxyDefinition.MainModule.Import(typeToProxy);

            proxiedTypeDefinition.Namespace = typeToProxy.Namespace;
            proxiedTypeDefinition.Name = typeToProxy.Name + "_DynamicProxyTemplateClass";
            return proxiedTypeDefinition;
        }

        public static DirectoryPath GetDynamicProxyStorageDirectory()
        {
            return DirectoryPath.FromAbsolutePath(Path.GetTempPath()).GetDirectory("nCrunch_DynamicProxies");
        }

        /// <summary>
        /// Builds a replacement with the same name, flags and imported return type, whose body is a
        /// nop, then a handler call or a default value, then ret; the chosen body builder also adds
        /// the parameters.
        /// </summary>
        private static void CreateCopyOfMethodThatCallsTypeProxy(MethodDefinition methodDefinition, TypeDefinition newType, AssemblyDefinition dynamicProxyDefinition, TypeDefinition callHandlerTypeDefintion, bool preserveInterfaceMethodVisibility)
        {
            var attributes = methodDefinition.Attributes;

            // Interface members gain NewSlot and Final, giving a sealed implicit implementation;
            // class members lose NewSlot so the new method reuses the base method's virtual slot
            // instead of hiding it.
            if (preserveInterfaceMethodVisibility)
                attributes = (attributes | MethodAttributes.NewSlot | MethodAttributes.Final);
            else
            {
                if ((attributes & MethodAttributes.NewSlot) != 0)
                    attributes ^= MethodAttributes.NewSlot;
            }

            // Abstract is cleared because every copied method gets a body; the XOR runs only when
            // the flag is set, so it clears and never sets.
            if ((attributes & MethodAttributes.Abstract) != 0)
                attributes ^= MethodAttributes.Abstract;

            var importedReturnValue = dynamicProxyDefinition.MainModule.Import(methodDefinition.ReturnType);
            var newMethod = new MethodDefinition(methodDefinition.Name, attributes, importedReturnValue);
            newMethod.ImplAttributes = methodDefinition.ImplAttributes;
            newMethod.SemanticsAttributes = methodDefinition.SemanticsAttributes;
            newMethod.CallingConvention = methodDefinition.CallingConvention;
            var newMethodIL = newMethod.Body.GetILProcessor();

            newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Nop));
            newMethod.Body.InitLocals = true;

            // Only the name is matched, so with overloads the first handler method of that name is
            // used; a parameter count mismatch is caught later in
            // CreateCallToCallHandlerUsingReflection.
            var matchingCallHandlerMethod = callHandlerTypeDefintion.Methods.FirstOrDefault(m => m.Name == methodDefinition.Name);

            if (matchingCallHandlerMethod == null)
                CreateCallToCallHandlerUsingDynamicInvoke(methodDefinition, dynamicProxyDefinition, newMethod, newMethodIL);
            else
                CreateCallToCallHandlerUsingReflection(methodDefinition, newType, dynamicProxyDefinition, newMethod, newMethodIL, matchingCallHandlerMethod);

            newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Ret));
            newType.Methods.Add(newMethod);
        }
        
        /// <summary>
        /// Emits a callvirt to the handler method on the object held in the template class's first
        /// field, passing each argument straight through.
        /// </summary>
        private static void CreateCallToCallHandlerUsingReflection(MethodDefinition methodDefinition, TypeDefinition newType, AssemblyDefinition dynamicProxyDefinition, MethodDefinition newMethod, ILProcessor newMethodIL, MethodDefinition callHandlerMethodToCall)
        {
            newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Ldarg_0));
            newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Ldfld, (FieldReference)newType.Fields[0]));

            foreach (var param in methodDefinition.Parameters)
            {
                var paramType = dynamicProxyDefinition.MainModule.Import(param.ParameterType);
                newMethod.Parameters.Add(new ParameterDefinition(param.Name, param.Attributes, paramType));
                newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Ldarg, param));
            }

            var importedCallHandlerMethod = dynamicProxyDefinition.MainModule.Import(callHandlerMethodToCall);
            importedCallHandlerMethod.CallingConvention = methodDefinition.CallingConvention;

            // The check runs after parameters and loads are emitted; a mismatch throws out of
            // PrepareForType before any assembly is written.
            if (importedCallHandlerMethod.Parameters.Count != methodDefinition.Parameters.Count)
                throw new Exception(string.Format("Failed to add call to '{0}' - had {1} parameters, expected {2}.", importedCallHandlerMethod.Name, importedCallHandlerMethod.Parameters.Count, methodDefinition.Parameters.Count));

            newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Callvirt, importedCallHandlerMethod));

            // If the proxied method returns a value type such as int but the handler returns a
            // reference type such as object, unbox.any int leaves an int on the stack for ret.
            if (newMethod.ReturnType.IsValueType && !importedCallHandlerMethod.ReturnType.IsValueType)
                newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Unbox_Any, newMethod.ReturnType));          
        }

        /// <summary>
        /// With no handler method to call, the body ignores its arguments and returns the default
        /// of the return type: a zeroed local for value types, null for reference types, nothing
        /// for void.
        /// </summary>
        private static void CreateCallToCallHandlerUsingDynamicInvoke(MethodDefinition methodDefinition, AssemblyDefinition dynamicProxyDefinition, MethodDefinition newMethod, ILProcessor newMethodIL)
        {
            if (newMethod.ReturnType.IsValueType && newMethod.ReturnType.FullName != "System.Void")
            {
                var defaultValue = new VariableDefinition(newMethod.ReturnType);
                newMethod.Body.Variables.Add(defaultValue);
                newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Ldloca, defaultValue));
                newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Initobj, newMethod.ReturnType));
                newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Ldloc, defaultValue));
            }
            else
            {
                if (newMethod.ReturnType.FullName != "System.Void")
                    newMethod.Body.Instructions.Add(newMethodIL.Create(OpCodes.Ldnull));
            }
            
            foreach (var param in methodDefinition.Parameters)
            {
                var paramType = dynamicProxyDefinition.MainModule.Import(param.ParameterType);
                newMethod.Parameters.Add(new ParameterDefinition(param.Name, param.Attributes, paramType));
            }
        }
    }
}
