using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.PlatformTypes.DotNetClassic;
using Xunit;

namespace nCrunch.Tests.Core
{
    /// <summary>
    /// Referenced projects are matched by target framework, which a classic project gives by its
    /// framework version's name.
    /// </summary>
    public class PlatformTypeTests
    {
        [Theory]
        [InlineData(DotNetClassicFrameworkVersion.Framework_2_0, "net.2.0.0")]
        [InlineData(DotNetClassicFrameworkVersion.Framework_4_0, "net.4.0.0")]
        [InlineData(DotNetClassicFrameworkVersion.Framework_4_5_1, "net.4.5.1")]
        [InlineData(DotNetClassicFrameworkVersion.Framework_4_7_2, "net.4.7.2")]
        [InlineData(DotNetClassicFrameworkVersion.DotNetCore, ".0.0.0")]
        public void AClassicProjectComparesByItsFrameworkMoniker(DotNetClassicFrameworkVersion frameworkVersion, string comparable)
        {
            Assert.Equal(comparable, new DotNetClassicPlatformType { FrameworkVersion = frameworkVersion }.GetComparableTargetFramework().ToString());
        }

        /// <summary>
        /// A .NET Framework 4.8 project referencing a project built for netstandard2.0 and netstandard2.1 takes the
        /// netstandard2.0 build, the highest it can consume.
        /// </summary>
        [Fact]
        public void AFramework48ProjectTakesTheNetstandardBuildItCanConsume()
        {
            var library = FilePath.FromAbsolutePath("/src/Library/Library.csproj");
            var netstandard20 = new SnapshotComponent { ProjFilePath = library, TargetFramework = "netstandard2.0" };
            var netstandard21 = new SnapshotComponent { ProjFilePath = library, TargetFramework = "netstandard2.1" };

            Assert.Same(netstandard20, ComponentDependencyResolver.GetBestMatch(new SnapshotComponent { TargetFramework = "net48" }, netstandard21, netstandard20));
        }

        [Fact]
        public void FrameworksDifferingOnlyByOSSortTheSameWhateverTheirOrder()
        {
            var android = new ComparableTargetFramework("net6.0-android");
            var windows = new ComparableTargetFramework("net6.0-windows");

            Assert.Same(new[] { android, windows }.OrderBy(f => f).First(), new[] { windows, android }.OrderBy(f => f).First());
        }
    }
}
