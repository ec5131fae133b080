/*
 * Points to a discoverer type by assembly path and full type name, records the platform it serves
 * and its discovery mode, and can create an instance of it. The two factories derive the path from
 * the assembly that defines the generic type. The classic form uses that assembly directly. The
 * Core form uses a sibling file with the same base name plus ".DotNetCore.dll". Serialization
 * writes the platform and mode after the base class's data, and deserialization must read them
 * back in that same order.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    [RequiresTypeForSerialization(typeof(PlatformType))]
    public class TestFrameworkDiscovererReference : ModuleTypeReference
    {
        private TestFrameworkDiscovererReference()
        {
        }

        public static TestFrameworkDiscovererReference CreateForDotNetClassic<TDiscovererType>(TestDiscoveryMode discoveryMode) where TDiscovererType : ITestFrameworkDiscoverer
        {
            // The generic constraint ensures the referenced type implements
            // ITestFrameworkDiscoverer, which Resolve later casts to.
            return new TestFrameworkDiscovererReference(PlatformType.DotNetClassic, discoveryMode, ExecutionPlatform.GetAssembly(typeof(TDiscovererType)).GetLocationOnDisk(true), typeof(TDiscovererType).FullName);
        }

        public static TestFrameworkDiscovererReference CreateForDotNetCore<TDiscovererType>(TestDiscoveryMode discoveryMode) where TDiscovererType : ITestFrameworkDiscoverer
        {
            // For example, a type defined in Foo.Discovery.dll yields a reference to
            // Foo.Discovery.DotNetCore.dll in the same directory. Only the type's full name is
            // carried over, so a type of that name must exist in the sibling assembly.
            return new TestFrameworkDiscovererReference(PlatformType.DotNetCore, discoveryMode, ExecutionPlatform.GetAssembly(typeof(TDiscovererType)).GetLocationOnDisk(true).Directory.GetFile(ExecutionPlatform.GetAssembly(typeof(TDiscovererType)).GetLocationOnDisk(true).GetExtensionlessFileName() + ".DotNetCore.dll"), typeof(TDiscovererType).FullName);
        }

        private TestFrameworkDiscovererReference(PlatformType supportedFrameworkType, TestDiscoveryMode discoveryMode, FilePath assemblyFilePath, string executorFullTypeName) : base(assemblyFilePath, executorFullTypeName)
        {
            SupportedFrameworkType = supportedFrameworkType;
            DiscoveryMode = discoveryMode;
        }

        public ITestFrameworkDiscoverer Resolve()
        {
            // Activator creates a fresh instance on each call through the public parameterless
            // constructor of the type the base class resolves.
            return (ITestFrameworkDiscoverer) System.Activator.CreateInstance(ResolvedType);
        }

        public PlatformType SupportedFrameworkType { get; private set; }

        public TestDiscoveryMode DiscoveryMode { get; private set; }

        public override void Deserialize(DeserializationContext context)
        {
            base.Deserialize(context);
            SupportedFrameworkType = context.Serializer.DeserializeKnownType<PlatformType>(context, false);
            // The mode is stored as a single byte, cast back to the enum here.
            DiscoveryMode = (TestDiscoveryMode) context.Reader.ReadByte();
        }

        public override void Serialize(SerializationContext context)
        {
            base.Serialize(context);
            context.Serializer.SerializeKnownType<PlatformType>(context, SupportedFrameworkType, false);
            context.Writer.Write((byte) DiscoveryMode);
        }
    }
}
