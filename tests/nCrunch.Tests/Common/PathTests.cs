using System.Collections.Generic;
using nCrunch.Common.IO;
using Xunit;

namespace nCrunch.Tests.Common
{
    public class PathTests
    {
        [Theory]
        [InlineData(@"C:\sln\proj\a.csproj", @"C:\sln", @"proj\a.csproj")]
        [InlineData(@"C:\sln\proj\a.csproj", @"c:\SLN\other", @"..\proj\a.csproj")]
        [InlineData(@"C:\sln\proj\a.csproj", @"D:\sln", @"C:\sln\proj\a.csproj")]
        public void MakeRelativeToClimbsAndFallsBackToAbsoluteOnAnotherRoot(string file, string directory, string expected)
        {
            Assert.Equal(expected, FilePath.FromAbsolutePath(file).MakeRelativeTo(DirectoryPath.FromAbsolutePath(directory)));
        }

        [Theory]
        [InlineData(@"C:\a\b\c.txt", @"C:\A", true)]
        [InlineData(@"C:\ab\c.txt", @"C:\a", false)]
        [InlineData(@"D:\a\c.txt", @"C:\a", false)]
        public void FileIsContainedOnlyBelowTheDirectory(string file, string directory, bool expected)
        {
            Assert.Equal(expected, FilePath.FromAbsolutePath(file).IsContainedInDirectory(DirectoryPath.FromAbsolutePath(directory)));
        }

        [Fact]
        public void PathsCompareIgnoringCaseAndTrailingSeparatorButNotKind()
        {
            var directory = DirectoryPath.FromAbsolutePath(@"C:\Work\Src\");

            Assert.True(directory == DirectoryPath.FromAbsolutePath(@"c:\work\src"));
            Assert.Contains(DirectoryPath.FromAbsolutePath(@"C:\WORK\SRC"), new HashSet<DirectoryPath> { directory });
            Assert.False(directory.Equals(FilePath.FromAbsolutePath(@"C:\Work\Src")));
            Assert.False(directory.IsContainedInDirectory(directory));
            Assert.Equal(@"C:\", FilePath.FromAbsolutePath(@"c:\x\y.cs").Root);
        }

        [Fact]
        public void RelativePathsAreResolvedAgainstTheirBase()
        {
            var baseDirectory = DirectoryPath.FromAbsolutePath(@"C:\x\a");

            Assert.Equal(@"C:\x\b", DirectoryPath.FromRelativePath(@"..\b", baseDirectory).AbsolutePath);
            Assert.Equal(@"C:\x\a\lib\z.dll", baseDirectory.GetFile(@".\lib\z.dll").AbsolutePath);
            Assert.Equal(@"C:\x\a", FilePath.FromAbsolutePath(@"C:\x\a\f.txt").Directory.AbsolutePath);
            Assert.Null(DirectoryPath.FromAbsolutePath(@"C:\").Directory);
        }

        [Fact]
        public void RebaseKeepsThePositionBelowTheBase()
        {
            var rebased = FilePath.FromAbsolutePath(@"C:\src\p\a.cs").Rebase(DirectoryPath.FromAbsolutePath(@"C:\src"), DirectoryPath.FromAbsolutePath(@"D:\ws"));

            Assert.Equal(@"D:\ws\p\a.cs", rebased.AbsolutePath);
        }

        [Fact]
        public void TopLevelDirectoriesDropThoseInsideAnother()
        {
            var files = new[] { @"C:\s\a\1.cs", @"C:\s\a\b\2.cs", @"C:\s\c\3.cs", @"C:\s\a\4.cs" };

            var directories = DirectoryPath.GetUniqueListOfTopLevelDirectories(System.Array.ConvertAll(files, FilePath.FromAbsolutePath));

            Assert.Equal(new[] { @"C:\s\a", @"C:\s\c" }, System.Linq.Enumerable.Select(directories, d => d.AbsolutePath));
        }
    }
}
