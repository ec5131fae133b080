using nCrunch.Common;
using nCrunch.Common.IO;
using Xunit;

namespace nCrunch.Tests.Common
{
    public class IdentityTests
    {
        [Fact]
        public void ComponentUniqueNameIsTheProjectPathRelativeToTheSolutionIgnoringCase()
        {
            var solutionDirectory = DirectoryPath.FromAbsolutePath(@"C:\Sln");
            // The name is the project path relative to the solution, then ':' and the framework.
            var name = new ComponentUniqueName(FilePath.FromAbsolutePath(@"C:\Sln\Proj\Proj.csproj"), solutionDirectory, "net48");

            Assert.Equal(@"Proj\Proj.csproj:net48", name.ToString());
            // Equality and hash code both ignore case, so names differing only in case fall in the
            // same hash bucket.
            Assert.Equal(new ComponentUniqueName(@"proj\PROJ.csproj:NET48"), name);
            Assert.Equal(new ComponentUniqueName(@"proj\PROJ.csproj:NET48").GetHashCode(), name.GetHashCode());
            // The framework suffix is part of the identity.
            Assert.NotEqual(new ComponentUniqueName(@"Proj\Proj.csproj"), name);
            // A project on another drive keeps its absolute path, with no suffix when no framework
            // is given.
            Assert.Equal(@"D:\Other\O.csproj", new ComponentUniqueName(FilePath.FromAbsolutePath(@"D:\Other\O.csproj"), solutionDirectory).ToString());
        }

        [Fact]
        public void DefaultComponentUniqueNamesAreEqual()
        {
            // Two default values must compare equal with ==, not throw.
            Assert.True(default(ComponentUniqueName) == new ComponentUniqueName());
        }

        [Theory]
        [InlineData("Ns.Fixture", "Test", "Ns.Fixture.Test", "Ns", "Fixture")]
        [InlineData("Ns.Fixture(\"a.b\")", "Test(1.5)", "Ns.Fixture(\"a.b\").Test(1.5)", "Ns", "Fixture(\"a.b\")")]
        [InlineData("Fixture", "", "Fixture", null, "Fixture")]
        public void TestNameSplitsFixtureAndTestNames(string fixture, string test, string fullName, string ns, string shortFixture)
        {
            var name = new TestName.Factory(new ComponentUniqueName("P.csproj")).CreateTestName(fixture, test);

            Assert.Equal(fullName, name.FullName);
            Assert.Equal(ns, name.GetNamespace());
            Assert.Equal(shortFixture, name.ShortFixtureTypeNameWithParameters);
            Assert.Equal(test.Length == 0, name.IsFixtureTest);
        }

        [Fact]
        public void TestNamesDifferBySplitAndShareTheirFixture()
        {
            var factory = new TestName.Factory(new ComponentUniqueName("P.csproj"));
            var plain = factory.CreateTestName("Ns.F", "T(1)");
            // The extra argument makes a different name and id from the same fixture and test.
            var onWindows = factory.CreateTestName("Ns.F", "T(1)", "Windows");

            Assert.Equal(plain, factory.CreateTestName("Ns.F", "T(1)"));
            Assert.NotEqual(plain, onWindows);
            Assert.NotEqual(plain.UniqueId, onWindows.UniqueId);
            Assert.Equal("T", plain.TestNameWithoutParameters);
            // The fixture name of a name with the extra argument carries that argument too.
            Assert.Equal(factory.CreateTestName("Ns.F", "", "Windows"), onWindows.TestFixtureName);
            // A fixture name sorts before the tests inside it.
            Assert.True(plain.TestFixtureName.CompareTo(plain) < 0);
        }
    }
}
