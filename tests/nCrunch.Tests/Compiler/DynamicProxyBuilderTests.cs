using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using Microsoft.CSharp;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using Xunit;

namespace nCrunch.Tests.Compiler
{
    /// <summary>
    /// Test frameworks that need a stand-in for a type of the tested code get a proxy assembly
    /// written from the template in bin/; every call on the proxy reaches the call handler.
    /// </summary>
    public class DynamicProxyBuilderTests
    {
        /// <summary>
        /// The launchers and the proxy template are read from bin/, three directories above the
        /// test assembly's base directory.
        /// </summary>
        private static readonly DirectoryPath BinDirectory = DirectoryPath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin")));

        public class RecordingHandler
        {
            public readonly List<string> Calls = new List<string>();

            public object HandleMethodCall(string methodName, object[] args)
            {
                Calls.Add(methodName + "(" + string.Join(",", args) + ")");
                // Count returns args.Length + 41, so Count() with no arguments gives the 41
                // expected below. Greet gives "hello Ann" for "Ann". Every other call returns
                // null, which suits the void Reset.
                return methodName == "Count" ? args.Length + 41 : methodName == "Greet" ? "hello " + args[0] : null;
            }
        }

        [Theory]
        [InlineData("public interface IGreeter { string Greet(string name, int times); int Count(); void Reset(); }")]
        [InlineData("public abstract class IGreeter { public abstract string Greet(string name, int times); public virtual int Count() { return 0; } public abstract void Reset(); }")]
        public void CallsOnTheProxyReachTheHandler(string source)
        {
            // Each run gets a fresh directory and assembly name, because both theory cases compile
            // a Sample.IGreeter and would otherwise write to the same files.
            var directory = DirectoryPath.FromAbsolutePath(Path.Combine(Path.GetTempPath(), "nCrunchProxyTests", Guid.NewGuid().ToString("N")));
            directory.EnsureExists();
            var proxiedAssembly = directory.GetFile("Proxied" + Guid.NewGuid().ToString("N") + ".dll");
            using (var provider = new CSharpCodeProvider())
                Assert.False(provider.CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = proxiedAssembly.AbsolutePath }, "namespace Sample { " + source + " }").Errors.HasErrors);

            var info = new DynamicProxyInfo(proxiedAssembly, "Sample", "IGreeter", new ModuleTypeReference(typeof(RecordingHandler)), "Test", PlatformType.DotNetClassic);
            var proxy = DynamicProxyBuilder.PrepareForType(BinDirectory, directory, info);
            var handler = new RecordingHandler();
            var instance = proxy.CreateProxyInstance(handler);
            // The abstract-class case makes the proxy derive from IGreeter, and the interface case
            // makes it implement it, so both places are searched.
            var proxiedType = instance.GetType().BaseType.Name == "IGreeter" ? instance.GetType().BaseType : instance.GetType().GetInterface("IGreeter");

            Assert.Equal("hello Ann", proxiedType.GetMethod("Greet").Invoke(instance, new object[] { "Ann", 2 }));
            Assert.Equal(41, proxiedType.GetMethod("Count").Invoke(instance, null));
            proxiedType.GetMethod("Reset").Invoke(instance, null);
            // Arguments are joined with commas, so Greet("Ann", 2) is recorded as "Greet(Ann,2)".
            // The order shows each call reached the handler in turn.
            Assert.Equal(new[] { "Greet(Ann,2)", "Count()", "Reset()" }, handler.Calls);
        }
    }
}
