/*
 * Holds a generated proxy type's name, the description it was built from and the file of the
 * assembly that contains it, and turns these into live proxy objects on request. Dispose deletes
 * that assembly file, after which StillExists reports false.
 */
using System;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.TestExecution.Reflection
{
    [Serializable]
    public class DynamicProxy : IDisposable
    {
        private string _generatedProxyTypeName;

        private DynamicProxy()
        {
        }

        public DynamicProxy(string generatedProxyTypeName, DynamicProxyInfo info, FilePath proxyAssemblyFile)
        {
            _generatedProxyTypeName = generatedProxyTypeName;
            Info = info;
            ProxyAssemblyFile = proxyAssemblyFile;
        }

        public DynamicProxyInfo Info { get; private set; }
        public FilePath ProxyAssemblyFile { get; private set; }
        public bool StillExists => ProxyAssemblyFile?.Exists() ?? false;

        public object CreateProxyInstance(object callbackHandler)
        {
            // The handler is passed through unchanged if its type has a public HandleMethodCall
            // method; otherwise it is wrapped in a ProxyCallHandler first.
            return ExecutionPlatform.LoadAssembly(ProxyAssemblyFile)
                .GetType(_generatedProxyTypeName)
                .GetConstructor(new Type[] { typeof(object) })
                .Invoke(new object[] { callbackHandler.GetType().GetMethod("HandleMethodCall") != null ? callbackHandler : new ProxyCallHandler(callbackHandler) });
        }

        public void Dispose()
        {
            ProxyAssemblyFile.Delete(false);
        }
    }
}
