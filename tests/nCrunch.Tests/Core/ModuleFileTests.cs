/*
 * Writes manifest XML into a fresh temporary directory and checks what ModuleFile.Parse reads from
 * it: the assembly path resolved against the manifest's directory, the module type names, the
 * required framework version and the supported IDE versions. A manifest lacking its root or
 * assembly element must be rejected. xUnit makes a new instance for each test, so every test gets
 * its own directory, created in the constructor and deleted in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ModuleManagement;
using Xunit;

namespace nCrunch.Tests.Core
{
    public class ModuleFileTests : IDisposable
    {
        private readonly DirectoryPath _directory = DirectoryPath.FromAbsolutePath(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

        public ModuleFileTests()
        {
            _directory.EnsureExists();
        }

        public void Dispose()
        {
            _directory.Delete();
        }

        /// <summary>
        /// Always the same file name, so a second call within one test would overwrite the first
        /// manifest.
        /// </summary>
        private ModuleFile parse(string xml)
        {
            var file = _directory.GetFile("Module.crunchmodule6");
            file.WriteContent(xml);
            return ModuleFile.Parse(file);
        }

        [Fact]
        public void AManifestNamesTheAssemblyBesideItAndTheTypesToLoad()
        {
            // ModuleTypes appears twice, once lower-cased, and both names are read in order, so
            // element names match without case and repeated elements add up.
            var module = parse("<CrunchModule><AssemblyFile>Sub/nCrunch.Module.X.dll</AssemblyFile><ModuleTypes>A.One</ModuleTypes><moduletypes>A.Two</moduletypes></CrunchModule>");

            Assert.Equal(_directory.GetDirectory("Sub").GetFile("nCrunch.Module.X.dll"), module.AssemblyFile);
            Assert.Equal(new[] { "A.One", "A.Two" }, module.ModuleTypes);
            // With no RequiredFrameworkVersion element the result is DotNetCore, and with no
            // SupportedVisualStudioVersions it is null rather than empty.
            Assert.Equal(DotNetClassicFrameworkVersion.DotNetCore, module.RequiredFrameworkVersion);
            Assert.Null(module.SupportedVisualStudioVersions);
        }

        /// <summary>
        /// Plain digits, a v prefix and a net moniker are all read; 5.0 is no classic framework
        /// version and yields Unknown without throwing.
        /// </summary>
        [Theory]
        [InlineData("4.7.2", DotNetClassicFrameworkVersion.Framework_4_7_2)]
        [InlineData("v4.8", DotNetClassicFrameworkVersion.Framework_4_8)]
        [InlineData("net462", DotNetClassicFrameworkVersion.Framework_4_6_2)]
        [InlineData("5.0", DotNetClassicFrameworkVersion.Unknown)]
        public void TheRequiredFrameworkIsReadInItsUsualForms(string text, DotNetClassicFrameworkVersion expected)
        {
            var module = parse($"<CrunchModule><AssemblyFile>M.dll</AssemblyFile><RequiredFrameworkVersion>{text}</RequiredFrameworkVersion></CrunchModule>");

            Assert.Equal(expected, module.RequiredFrameworkVersion);
        }

        [Fact]
        public void APlusTakesInEveryLaterIdeAndUnknownNamesAreSkipped()
        {
            var module = parse("<CrunchModule><AssemblyFile>M.dll</AssemblyFile><SupportedVisualStudioVersions>2012, 2019+, Teapot</SupportedVisualStudioVersions></CrunchModule>");

            // 2019+ brings in VS2022 and RIDER, while VS2017 stays out because only 2012 and 2019
            // onward are named; Teapot is skipped without failing the parse.
            Assert.Contains(IDEVersion.VS2012, module.SupportedVisualStudioVersions);
            Assert.Contains(IDEVersion.VS2022, module.SupportedVisualStudioVersions);
            Assert.Contains(IDEVersion.RIDER, module.SupportedVisualStudioVersions);
            Assert.DoesNotContain(IDEVersion.VS2017, module.SupportedVisualStudioVersions);
        }

        [Theory]
        [InlineData("<NotAModule><AssemblyFile>M.dll</AssemblyFile></NotAModule>")]
        [InlineData("<CrunchModule><ModuleTypes>A.One</ModuleTypes></CrunchModule>")]
        public void AManifestWithoutItsRootOrAssemblyIsRejected(string xml)
        {
            Assert.Throws<ModuleLoadException>(() => parse(xml));
        }
    }
}
