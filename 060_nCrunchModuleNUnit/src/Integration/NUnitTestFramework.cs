/*
 * Describes the NUnit integration to the test host in one object: the framework assembly it
 * targets, the nunit.core and nunit.core.interfaces files taken from this module's own folder, the
 * NUnit attributes whose presence touches every test in a fixture, a config binding any nunit.core
 * version below 3 to one build, and one runtime environment plus two discovery modes, all backed
 * by NUnitFrameworkRuntimeEnvironment.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.ContractAttributes;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Module.NUnit.Integration
{
    public class NUnitTestFramework : TestFramework
    {
        /// <summary>
        /// Builds a fresh description on each call and changes no state, only reading where this
        /// assembly sits on disk.
        /// </summary>
        [Pure]
        public override TestFrameworkDescription GetDescription()
        {
            // The core files are looked up beside this module's assembly, so they must ship in the
            // same folder.
            DirectoryPath executionDirectory = GetType().Assembly.GetLocationOnDisk().Directory;

            return new TestFrameworkDescription
            {
                FrameworkAssemblyNames = new[]
                {
                    new TestFrameworkAssemblyName("nunit.framework", null, new Version(3, 0, 0))
                },
                PriorityFrameworkAssemblyFilePaths = new TestFrameworkFileReference[]
                {
                    new TestFrameworkFileReference(executionDirectory.GetFile("nunit.core.dll")),
                    new TestFrameworkFileReference(executionDirectory.GetFile("nunit.core.interfaces.dll"))
                },
                AttributeTypeIdsAffectingAllTestsInFixture = new[]
                {
                    CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TestFixtureSetUpAttribute"),
                    CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TestFixtureTearDownAttribute"),
                    CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "SetUpAttribute"),
                    CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TearDownAttribute")
                },
                FrameworkName = "NUnit",
                CustomConfig = new CustomTestConfig(@"<?xml version=""1.0""?>
<configuration>
<runtime>
<assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">
<dependentAssembly>
<assemblyIdentity name=""nunit.core"" publicKeyToken=""96d09a1eb7f44a77"" culture=""neutral"" /><bindingRedirect oldVersion=""0.0.0.0-2.999.999.999"" newVersion=""2.6.3.13283"" />
</dependentAssembly>
<dependentAssembly>
<assemblyIdentity name=""nunit.core.interfaces"" publicKeyToken=""96d09a1eb7f44a77"" culture=""neutral"" /><bindingRedirect oldVersion=""0.0.0.0-2.999.999.999"" newVersion=""2.6.3.13283"" />
</dependentAssembly>
</assemblyBinding>
</runtime>
</configuration>"),

                RuntimeEnvironments = new []
                {
                    TestFrameworkRuntimeEnvironmentReference.CreateForDotNetClassic<NUnitFrameworkRuntimeEnvironment>()
                },
                Discoverers = new[]
                {
                    TestFrameworkDiscovererReference.CreateForDotNetClassic<NUnitFrameworkRuntimeEnvironment>(TestDiscoveryMode.SecondaryProcess),
                    TestFrameworkDiscovererReference.CreateForDotNetClassic<NUnitFrameworkRuntimeEnvironment>(TestDiscoveryMode.SecondaryAppDomain)
                }
            };
        }
    }
}
