/*
 * Builds a proxy class at run time by copying a template assembly with Mono.Cecil, pointing its
 * template type at a proxied interface or base class, emitting one method per proxied method, and
 * saving the result as a uniquely named DLL under the temp folder. PrepareForType does all the
 * generation and returns a DynamicProxy holding the file, the info and the generated type name.
 * CreateProxyInstance must come after it, to load that DLL and construct the type with a callback
 * handler, and Dispose deletes the file. Each emitted method either forwards its arguments to the
 * handler's non-void HandleMethodCall or, if none exists, just returns a default value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MethodAttributes = Mono.Cecil.MethodAttributes;

namespace nCrunch.Reflection
{
    [Serializable]
    public class DynamicProxy : IDisposable
    {
        /// <summary>
        /// Full name of the generated type inside the proxy assembly; set only by PrepareForType
        /// and used by CreateProxyInstance to find the type after loading.
        /// </summary>
        string _generatedProxyTypeName;

        DynamicProxyInfo _info;

        /// <summary>
        /// Gets the info.
        /// </summary>
        public DynamicProxyInfo Info
        {
            get
            {
                return _info;
            }
        }

        void SetInfo(DynamicProxyInfo info)
        {
            _info = info;
        }

        FilePath _proxyAssemblyFile;

        /// <summary>
        /// Gets the proxy assembly file.
        /// </summary>
        public FilePath ProxyAssemblyFile
        {
            get
            {
                return _proxyAssemblyFile;
            }
        }

        void SetProxyAssemblyFile(FilePath path)
        {
            _proxyAssemblyFile = path;
        }

        /// <summary>
        /// Creates the proxy instance.
        /// </summary>
        /// <param name="callbackHandler">The callback handler.</param>
        public object CreateProxyInstance(object callbackHandler)
        {         
            // Loads the written DLL by its path; in the Windows Store environment the same path
            // goes through Assembly.Load instead of LoadFrom.
            var assembly = ExecutionEnvironment.IsWindowsStoreEnvironment ? Assembly.Load(ProxyAssemblyFile.AbsolutePath) : Assembly.LoadFrom(ProxyAssemblyFile.AbsolutePath);

            var proxyType = assembly.GetType(_generatedProxyTypeName);

            // Invokes the generated type's public constructor that takes one object, passing the
            // callback handler through.
            return proxyType.GetConstructor(new [] { typeof(object) }).Invoke(new [] { callbackHandler });
        }

        /// <summary>
        /// Deletes the proxy assembly file.
        /// </summary>
        public void Dispose()
        {
            ProxyAssemblyFile.Delete(false);
        }

        /// <summary>
        /// Gets the id of the process that created the specified proxy assembly file.
        /// </summary>
        /// <param name="dynamicProxyAssemblyFile">The proxy assembly file.</param>
        public static int? GetOwningProcessIdFromDynamicProxyAssemblyFile(FilePath dynamicProxyAssemblyFile)
        {
            // Names built by PrepareForType end in '_' plus the creating process id, and the GUID
            // has its hyphens removed so it adds no separators; the segment at index 2 is read as
            // the id.
            var nameParts = dynamicProxyAssemblyFile.GetExtensionlessFileName().Split('_');

            // Fewer than three segments, or a non-numeric third segment below, gives null rather
            // than an error.
            if (nameParts.Length < 3)
            {
                return null;
            }

            int processId;

            if (int.TryParse(nameParts[2], out processId))
            {
                return processId;
            }

            return null;
        }

        /// <summary>
        /// Prepares a dynamic proxy for the type described by the specified info.
        /// </summary>
        /// <param name="workingDirectory">The working directory.</param>
        /// <param name="info">The proxy info.</param>
        public static DynamicProxy PrepareForType(DirectoryPath workingDirectory, DynamicProxyInfo info)
        {
            var interceptedModule = AssemblyDefinition.ReadAssembly(info.ProxiedAssemblyFilePath.AbsolutePath);

            var interceptedType = interceptedModule.MainModule.GetType(info.ProxiedTypeFullName);

            // The template assembly is read fresh from the working directory and renamed below, so
            // each call yields a separate assembly.
            var assemblyDefinition = AssemblyDefinition.ReadAssembly(workingDirectory.GetFile(DynamicProxyCommands.DynamicProxyResource).AbsolutePath);

            // The name is the prefix, a 32-hex-digit GUID, '_' and the current process id, e.g.
            // prefix + 3f2a…c9 + "_" + 4512, which GetOwningProcessIdFromDynamicProxyAssemblyFile
            // later parses.
            assemblyDefinition.Name.Name = DynamicProxyCommands.DynamicProxyAssemblyFileNamePrefix + Guid.NewGuid().ToString().Replace("-", string.Empty) + '_' + Process.GetCurrentProcess().Id;

            ServiceLocator.Get<ILogger>().LogLine("Preparing dynamic proxy for type {0} in assembly {1}", info.ProxiedTypeFullName, assemblyDefinition.Name.Name);

            var generatedProxyType = PrepareType(assemblyDefinition, interceptedType);

            // Constructors, property accessors and any method named Dispose get no generated
            // method; every other method of the proxied type, virtual or not, is emitted on the
            // proxy.
            foreach (var method in interceptedType.Methods.Where(m => !m.IsConstructor && !m.IsGetter && !m.IsSetter && m.Name != "Dispose"))
            {
                PrepareMethod(method, generatedProxyType, assemblyDefinition, info.CallHandlerType.ResolvedType, interceptedType.IsInterface);
            }

            var file = GetDynamicProxyStorageDirectory().GetFile(assemblyDefinition.Name.Name + ".dll");

            file.Directory.EnsureExists();

            // When the proxied assembly has no public key, the template's key and token are
            // cleared so the written proxy's name carries none.
            if (!interceptedModule.Name.HasPublicKey)
            {
                assemblyDefinition.Name.PublicKeyToken = null;
                assemblyDefinition.Name.PublicKey = null;
            }

            assemblyDefinition.Write(file.AbsolutePath);

            var proxy = new DynamicProxy();
            proxy.SetProxyAssemblyFile(file);
            proxy.SetInfo(info);
            proxy._generatedProxyTypeName = generatedProxyType.FullName;
            return proxy;
        }

        static TypeDefinition PrepareType(AssemblyDefinition assemblyDefinition, TypeDefinition interceptedType)
        {
            // The template must contain a top-level type named DynamicProxy in the global
            // namespace; it is reshaped in place rather than copied.
            var proxyType = assemblyDefinition.MainModule.GetType("DynamicProxy");

            if (interceptedType.IsInterface)
            {
                // Import turns the proxied type into a reference valid in the template's module;
                // interfaces are implemented, while classes become the base type.
                proxyType.Interfaces.Add(assemblyDefinition.MainModule.Import(interceptedType));
            }
            else
            {
                proxyType.BaseType = assemblyDefinition.MainModule.Import(interceptedType);
            }

            proxyType.Namespace = interceptedType.Namespace;
            // E.g. a proxied Foo.IService becomes Foo.IService_Proxy; the returned type's full
            // name is what CreateProxyInstance later looks up.
            proxyType.Name = interceptedType.Name + "_Proxy";
            return proxyType;
        }

        public static DirectoryPath GetDynamicProxyStorageDirectory()
        {
            // Proxies from every process share this folder under the system temp path; the process
            // id in each file name lets files be matched to their creator.
            return DirectoryPath.FromAbsolutePath(System.IO.Path.GetTempPath()).GetDirectory("DynamicProxy");
        }

        static void PrepareMethod(MethodDefinition method, TypeDefinition proxyType, AssemblyDefinition assemblyDefinition, Type callHandlerType, bool targetIsInterface)
        {
            MethodAttributes attributes = method.Attributes;

            if (targetIsInterface)
            {
                // Interface implementations get their own vtable slot, and Final seals them
                // against further overriding.
                attributes |= MethodAttributes.NewSlot | MethodAttributes.Final;
            }
            else
            {
                if ((attributes & MethodAttributes.NewSlot) != 0)
                {
                    // For classes NewSlot is cleared so a virtual base method is overridden in its
                    // existing slot rather than hidden by a new one.
                    attributes = attributes ^ MethodAttributes.NewSlot;
                }
            }

            if ((attributes & MethodAttributes.Abstract) != 0)
            {
                // Abstract is cleared because the generated method always gets a body.
                attributes ^= MethodAttributes.Abstract;
            }

            var returnType = assemblyDefinition.MainModule.Import(method.ReturnType);

            var generatedMethod = new MethodDefinition(method.Name, attributes, returnType)
            {
                ImplAttributes = method.ImplAttributes,
                SemanticsAttributes = method.SemanticsAttributes,
                CallingConvention = method.CallingConvention
            };

            var worker = generatedMethod.Body.GetILProcessor();

            generatedMethod.Body.Instructions.Add(worker.Create(OpCodes.Nop));
            generatedMethod.Body.InitLocals = true;

            // The handler type, not each method, picks the path: if it has any public non-void
            // HandleMethodCall, every method forwards to it; otherwise every method returns a
            // default.
            var nonVoidMi = callHandlerType.GetMethods().FirstOrDefault(m => m.Name == "HandleMethodCall" && m.ReturnType != typeof(void));

            if (nonVoidMi == null)
            {
                PrepareVoidMethodObject(method, assemblyDefinition, generatedMethod, worker);
            }
            else
            {
                PrepareNonVoidMethodObject(method, proxyType, assemblyDefinition, generatedMethod, worker, nonVoidMi);
            }

            // Ret is appended after either path and returns whatever value that path left on the
            // stack.
            generatedMethod.Body.Instructions.Add(worker.Create(OpCodes.Ret));

            proxyType.Methods.Add(generatedMethod);
        }

        static void PrepareNonVoidMethodObject(MethodDefinition method, TypeDefinition proxyType, AssemblyDefinition assemblyDefinition, MethodDefinition generatedMethod, ILProcessor worker, MethodInfo nonVoidMi)
        {
            worker.Body.Instructions.Add(worker.Create(OpCodes.Ldarg_0));
            // Loads the proxy type's first declared field as the call target, so the template's
            // field order matters.
            worker.Body.Instructions.Add(worker.Create(OpCodes.Ldfld, proxyType.Fields[0]));

            foreach (var parameter in method.Parameters)
            {
                var paramType = assemblyDefinition.MainModule.Import(parameter.ParameterType);
                generatedMethod.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, paramType));
                // Arguments are pushed in declaration order after the target, matching the
                // handler's parameters position by position.
                worker.Body.Instructions.Add(worker.Create(OpCodes.Ldarg, parameter));
            }

            var boxed = assemblyDefinition.MainModule.Import(nonVoidMi);
            boxed.CallingConvention = method.CallingConvention;

            // The handler must take exactly as many parameters as each proxied method; one
            // mismatch throws and aborts the whole PrepareForType call.
            if (boxed.Parameters.Count != method.Parameters.Count)
            {
                throw new Exception($"Call handler method {boxed.Name} does not contain the required number of parameters ({boxed.Parameters.Count} != {method.Parameters.Count})");
            }

            worker.Body.Instructions.Add(worker.Create(OpCodes.Callvirt, boxed));

            // If the handler returns a reference type such as object but the proxied method
            // returns a value type, unbox.any converts it, e.g. a boxed int back to int.
            if (generatedMethod.ReturnType.IsValueType && !boxed.ReturnType.IsValueType)
            {
                worker.Body.Instructions.Add(worker.Create(OpCodes.Unbox_Any, generatedMethod.ReturnType));
            }
        }

        static void PrepareVoidMethodObject(MethodDefinition method, AssemblyDefinition assemblyDefinition, MethodDefinition generatedMethod, ILProcessor worker)
        {
            // Value-type returns get a zero-initialised local pushed as the result, i.e.
            // default(T); void is excluded by its name.
            if (generatedMethod.ReturnType.IsValueType && generatedMethod.ReturnType.FullName != "System.Void")
            {
                var returnLocal = new VariableDefinition(generatedMethod.ReturnType);
                generatedMethod.Body.Variables.Add(returnLocal);
                worker.Body.Instructions.Add(worker.Create(OpCodes.Ldloca, returnLocal));
                worker.Body.Instructions.Add(worker.Create(OpCodes.Initobj, generatedMethod.ReturnType));
                worker.Body.Instructions.Add(worker.Create(OpCodes.Ldloc, returnLocal));
            }
            else if (generatedMethod.ReturnType.FullName != "System.Void")
            {
                // Reference-type returns yield null, and void methods push nothing.
                worker.Body.Instructions.Add(worker.Create(OpCodes.Ldnull));
            }

            // Parameters are still copied so the signature matches the proxied method, though no
            // argument is read.
            foreach (var parameter in method.Parameters)
            {
                var paramType = assemblyDefinition.MainModule.Import(parameter.ParameterType);
                generatedMethod.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, paramType));
            }
        }
    }
}
