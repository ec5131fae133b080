using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Compiler.StaticManipulation
{
    /// <summary>
    /// Writes a proxy assembly for a type from the template assembly (NCrunch.DynamicProxyTemplate):
    /// its Template class is renamed into the proxied type's namespace and made to implement the
    /// interface or derive from the class, and every method it can override is given a body that
    /// hands the method name and the boxed arguments to the template's handleMethodCall, which
    /// passes them on to the call handler's HandleMethodCall(string, object[]).
    /// </summary>
    public static class DynamicProxyBuilder
    {
        private const string _templateAssemblyFileName = "NCrunch.DynamicProxyTemplate.dll";
        private const string _templateTypeName = "NCrunch.DynamicProxyTemplate.Template";

        /// <summary>
        /// File names have the form DynamicProxy_&lt;guid&gt;_&lt;pid&gt;, so the third
        /// underscore-separated part is the process id; null for any other name.
        /// </summary>
        public static int? GetOwningProcessIdFromDynamicProxyAssemblyFile(FilePath dynamicProxyAssemblyFile)
        {
            var fileNameParts = dynamicProxyAssemblyFile.GetExtensionlessFileName().Split('_');

            int result;
            if (fileNameParts.Length >= 3 && int.TryParse(fileNameParts[2], out result))
                return result;

            return null;
        }

        public static DirectoryPath GetDynamicProxyStorageDirectory()
        {
            return DirectoryPath.FromAbsolutePath(Path.GetTempPath()).GetDirectory("nCrunch_DynamicProxies");
        }

        /// <summary>
        /// The template is read from the working directory and the proxy written to the storage
        /// directory. A proxy with no type name and no file stands for a type that was not found.
        /// </summary>
        public static DynamicProxy PrepareForType(DirectoryPath workingDirectory, DirectoryPath storageDirectory, DynamicProxyInfo info)
        {
            var proxiedAssembly = AssemblyDefinition.ReadAssembly(info.ProxiedAssemblyFilePath.AbsolutePath);
            var typeFullName = info.ProxiedTypeNamespace + "." + info.ProxiedTypeShortName;
            // A type the assembly only references, such as the System.Web interface that NUnit's
            // .NET Framework build calls back through, is resolved from the assembly holding it.
            var typeToProxy = proxiedAssembly.MainModule.GetType(typeFullName) ?? proxiedAssembly.MainModule.GetTypeReferences().FirstOrDefault(t => t.FullName == typeFullName)?.Resolve();
            if (typeToProxy == null)
            {
                Logger.LogLine("Could not create proxy for type '{0}.{1}'", info.ProxiedTypeNamespace, info.ProxiedTypeShortName);
                return new DynamicProxy(null, info, null);
            }

            var proxyAssembly = AssemblyDefinition.ReadAssembly(workingDirectory.GetFile(_templateAssemblyFileName).AbsolutePath);
            var module = proxyAssembly.MainModule;
            proxyAssembly.Name.Name = "DynamicProxy_" + Guid.NewGuid().ToString("N") + "_" + Process.GetCurrentProcess().Id;

            var proxyType = module.GetType(_templateTypeName);
            proxyType.Namespace = typeToProxy.Namespace;
            proxyType.Name = typeToProxy.Name + "_DynamicProxy";

            IEnumerable<MethodDefinition> methodsToProxy;
            if (typeToProxy.IsInterface)
            {
                var interfaces = new[] { typeToProxy }.Concat(typeToProxy.Interfaces.Select(i => i.InterfaceType.Resolve()).Where(i => i != null)).ToList();
                interfaces.ForEach(i => proxyType.Interfaces.Add(new InterfaceImplementation(module.ImportReference(i))));
                methodsToProxy = interfaces.SelectMany(i => i.Methods);
            }
            else
            {
                proxyType.BaseType = module.ImportReference(typeToProxy);
                var baseConstructor = typeToProxy.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters);
                var objectConstructorCall = proxyType.Methods.Single(m => m.IsConstructor).Body.Instructions.First(i => i.OpCode == OpCodes.Call && ((MethodReference)i.Operand).Name == ".ctor");
                if (baseConstructor != null)
                    objectConstructorCall.Operand = module.ImportReference(baseConstructor);
                methodsToProxy = typeToProxy.Methods.Where(m => m.IsVirtual && !m.IsFinal);
            }

            var handleMethodCall = proxyType.Methods.Single(m => m.Name == "handleMethodCall");
            foreach (var method in methodsToProxy.Where(m => !m.IsConstructor && !m.IsStatic && !m.HasGenericParameters).ToList())
                proxyType.Methods.Add(createForwardingMethod(module, method, handleMethodCall, typeToProxy.IsInterface));

            var proxyAssemblyFile = storageDirectory.GetFile(proxyAssembly.Name.Name + ".dll");
            proxyAssemblyFile.Directory.EnsureExists();
            proxyAssembly.Write(proxyAssemblyFile.AbsolutePath);

            Logger.LogLine("Created dynamic proxy for type {0} at {1}", typeToProxy.FullName, proxyAssemblyFile);
            return new DynamicProxy(proxyType.FullName, info, proxyAssemblyFile);
        }

        /// <summary>
        /// this.handleMethodCall("Name", new object[] { arg1, ... }), its result unboxed or cast
        /// to the return type (dropped for void). By-ref arguments are passed by value.
        /// </summary>
        private static MethodDefinition createForwardingMethod(ModuleDefinition module, MethodDefinition method, MethodDefinition handleMethodCall, bool implementsInterface)
        {
            var attributes = (method.Attributes & ~(MethodAttributes.Abstract | MethodAttributes.NewSlot | MethodAttributes.MemberAccessMask)) | MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig;
            if (implementsInterface)
                attributes |= MethodAttributes.NewSlot | MethodAttributes.Final;

            var returnType = module.ImportReference(method.ReturnType);
            var forwardingMethod = new MethodDefinition(method.Name, attributes, returnType);
            var il = forwardingMethod.Body.GetILProcessor();

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, method.Name);
            il.Emit(OpCodes.Ldc_I4, method.Parameters.Count);
            il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
            foreach (var parameter in method.Parameters)
            {
                var parameterType = module.ImportReference(parameter.ParameterType);
                var forwardedParameter = new ParameterDefinition(parameter.Name, parameter.Attributes, parameterType);
                forwardingMethod.Parameters.Add(forwardedParameter);

                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldc_I4, parameter.Index);
                il.Emit(OpCodes.Ldarg, forwardedParameter);
                var valueType = parameterType;
                if (parameterType.IsByReference)
                {
                    valueType = ((ByReferenceType)parameterType).ElementType;
                    il.Emit(OpCodes.Ldobj, valueType);
                }
                if (valueType.IsValueType || valueType.IsGenericParameter)
                    il.Emit(OpCodes.Box, valueType);
                il.Emit(OpCodes.Stelem_Ref);
            }

            il.Emit(OpCodes.Call, handleMethodCall);
            if (returnType.MetadataType == MetadataType.Void)
                il.Emit(OpCodes.Pop);
            else if (returnType.IsValueType || returnType.IsGenericParameter)
                il.Emit(OpCodes.Unbox_Any, returnType);
            else
                il.Emit(OpCodes.Castclass, returnType);
            il.Emit(OpCodes.Ret);

            return forwardingMethod;
        }
    }
}
