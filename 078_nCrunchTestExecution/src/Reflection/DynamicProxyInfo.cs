/*
 * Describes a proxy to generate: the assembly and type being proxied, the call handler type, the
 * test framework name and the target platform. Instances compare by value through Equals and the
 * == operator, so they can serve as keys in hash-based collections.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;

namespace nCrunch.TestExecution.Reflection
{
    [Serializable]
    public class DynamicProxyInfo
    {
        private DynamicProxyInfo()
        {
        }

        public DynamicProxyInfo(FilePath proxiedAssemblyFilePath, string proxiedTypeNamespace, string proxiedTypeShortName, ModuleTypeReference callHandlerType, string testFrameworkName, PlatformType platformType)
        {
            // Only these three values are required, and they are exactly the ones GetHashCode is
            // built from.
            if (proxiedAssemblyFilePath == null) throw new ArgumentNullException("proxiedAssemblyFilePath");
            if (proxiedTypeNamespace == null) throw new ArgumentNullException("proxiedTypeNamespace");
            if (proxiedTypeShortName == null) throw new ArgumentNullException("proxiedTypeShortName");

            ProxiedAssemblyFilePath = proxiedAssemblyFilePath;
            ProxiedTypeNamespace = proxiedTypeNamespace;
            ProxiedTypeShortName = proxiedTypeShortName;
            CallHandlerType = callHandlerType;
            TestFrameworkName = testFrameworkName;
            PlatformType = platformType;
        }

        public PlatformType PlatformType { get; private set; }
        public FilePath ProxiedAssemblyFilePath { get; private set; }
        public string ProxiedTypeNamespace { get; private set; }
        public string ProxiedTypeShortName { get; private set; }
        public ModuleTypeReference CallHandlerType { get; private set; }
        public string TestFrameworkName { get; private set; }

        public override int GetHashCode()
        {
            // Built only from the assembly path and the two type name parts; Equals also compares
            // the remaining fields, so equal instances always hash alike, while instances that
            // differ only in handler or platform share a hash.
            return ProxiedAssemblyFilePath.GetHashCode() ^ ProxiedTypeNamespace.GetHashCode() ^ ProxiedTypeShortName.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var other = obj as DynamicProxyInfo;
            if (other == null)
                return false;

            // The handler type is compared by its TypeName only, not by the whole reference.
            return other.ProxiedAssemblyFilePath == ProxiedAssemblyFilePath &&
                other.ProxiedTypeNamespace == ProxiedTypeNamespace &&
                other.ProxiedTypeShortName == ProxiedTypeShortName &&
                other.CallHandlerType.TypeName == CallHandlerType.TypeName &&
                other.TestFrameworkName == TestFrameworkName &&
                other.PlatformType == PlatformType;
        }

        public static bool operator ==(DynamicProxyInfo objectA, DynamicProxyInfo objectB)
        {
            // The casts keep these null checks from calling this operator again; two nulls are
            // equal, and one null is not.
            if ((object)objectA == null)
                return (object)objectB == null;

            if ((object)objectB == null)
                return false;

            return objectA.Equals(objectB);
        }

        public static bool operator !=(DynamicProxyInfo objectA, DynamicProxyInfo objectB)
        {
            return ! (objectA == objectB);
        }

        public override string ToString()
        {
            // Format: "DynamicProxy:", then the file path's string form, a colon, then the
            // namespace and short name joined by a period.
            return "DynamicProxy:" + ProxiedAssemblyFilePath?.ToString() + ":" + ProxiedTypeNamespace + "." + ProxiedTypeShortName;
        }
    }
}
