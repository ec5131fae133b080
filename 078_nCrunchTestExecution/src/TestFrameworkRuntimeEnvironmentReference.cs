/*
 * Points to a runtime environment type by assembly path and full type name, records the platform
 * it serves, and can create an instance of it. The classic factory takes the path of the assembly
 * that defines the generic type. The Core factory takes a sibling file with the same base name
 * plus ".DotNetCore.dll". The platform is serialized after the base class's data and read back in
 * that order.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    [RequiresTypeForSerialization(typeof(PlatformType))]
    public class TestFrameworkRuntimeEnvironmentReference : ModuleTypeReference
    {
        public static TestFrameworkRuntimeEnvironmentReference CreateForDotNetClassic<TExecutorType>() where TExecutorType : ITestFrameworkRuntimeEnvironment
        {
            return new TestFrameworkRuntimeEnvironmentReference(PlatformType.DotNetClassic, ExecutionPlatform.GetAssembly(typeof(TExecutorType)).GetLocationOnDisk(true), typeof(TExecutorType).FullName);
        }

        public static TestFrameworkRuntimeEnvironmentReference CreateForDotNetCore<TExecutorType>() where TExecutorType : ITestFrameworkRuntimeEnvironment
        {
            // For example, a type in Foo.Runtime.dll gives a reference to
            // Foo.Runtime.DotNetCore.dll beside it, under the same full type name.
            return new TestFrameworkRuntimeEnvironmentReference(PlatformType.DotNetCore, ExecutionPlatform.GetAssembly(typeof(TExecutorType)).GetLocationOnDisk(true).Directory.GetFile(ExecutionPlatform.GetAssembly(typeof(TExecutorType)).GetLocationOnDisk(true).GetExtensionlessFileName() + ".DotNetCore.dll"), typeof(TExecutorType).FullName);
        }

        private TestFrameworkRuntimeEnvironmentReference()
        {
        }

        /// <summary>
        /// The parameter is named for a framework but fills SupportedPlatformType.
        /// </summary>
        private TestFrameworkRuntimeEnvironmentReference(PlatformType supportedFrameworkType, FilePath assemblyFilePath, string executorFullTypeName) : base(assemblyFilePath, executorFullTypeName)
        {
            SupportedPlatformType = supportedFrameworkType;
        }

        public ITestFrameworkRuntimeEnvironment Resolve()
        {
            // Each call builds a new instance through the resolved type's public parameterless
            // constructor.
            return (ITestFrameworkRuntimeEnvironment) System.Activator.CreateInstance(ResolvedType);
        }

        public PlatformType SupportedPlatformType { get; private set; }

        public override void Deserialize(DeserializationContext context)
        {
            base.Deserialize(context);
            // This must stay after the base read, mirroring Serialize below.
            SupportedPlatformType = context.Serializer.DeserializeKnownType<PlatformType>(context, false);
        }

        public override void Serialize(SerializationContext context)
        {
            base.Serialize(context);
            context.Serializer.SerializeKnownType<PlatformType>(context, SupportedPlatformType, false);
        }
    }
}
