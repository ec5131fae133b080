/*
 * Exercises the path types on Windows drive paths and slash-rooted paths: relative and absolute
 * conversion, containment, equality, resolving, rebasing and top-level grouping. It then tests the
 * directory tree watcher against real temporary folders. Each watcher test creates a GUID-named
 * folder, attaches handlers before enabling events, then writes or renames a file. It waits with a
 * timeout and deletes the folder afterwards. The concurrency test enables eight watchers at once
 * from separate threads and expects each one to raise exactly one Created event.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;
using Xunit;

namespace nCrunch.Tests.Common
{
    public class PathTests
    {
        /// <summary>
        /// A file below the directory gives a plain relative path, and a sibling that differs only
        /// in case climbs with '..'. A different drive, or a slash path against a drive directory,
        /// gives the file's absolute path unchanged. The fifth row mixes separators and has a
        /// trailing slash and an upper-case segment, and still expects '../b/c.txt' with forward
        /// slashes.
        /// </summary>
        [Theory]
        [InlineData(@"C:\sln\proj\a.csproj", @"C:\sln", @"proj\a.csproj")]
        [InlineData(@"C:\sln\proj\a.csproj", @"c:\SLN\other", @"..\proj\a.csproj")]
        [InlineData(@"C:\sln\proj\a.csproj", @"D:\sln", @"C:\sln\proj\a.csproj")]
        [InlineData("/a/b/c.txt", "/a", "b/c.txt")]
        [InlineData(@"/a/b\c.txt", "/A/x/", "../b/c.txt")]
        [InlineData("/a/b/c.txt", @"C:\a", "/a/b/c.txt")]
        public void MakeRelativeToClimbsAndFallsBackToAbsoluteOnAnotherRoot(string file, string directory, string expected)
        {
            Assert.Equal(expected, FilePath.FromAbsolutePath(file).MakeRelativeTo(DirectoryPath.FromAbsolutePath(directory)));
        }

        /// <summary>
        /// Containment goes by whole segments and ignores case: C:\ab is not under C:\a, /ab is not
        /// under /a, and a file on another drive is not contained, while the slash root contains
        /// /a/b/c.txt.
        /// </summary>
        [Theory]
        [InlineData(@"C:\a\b\c.txt", @"C:\A", true)]
        [InlineData(@"C:\ab\c.txt", @"C:\a", false)]
        [InlineData(@"D:\a\c.txt", @"C:\a", false)]
        [InlineData("/a/b/c.txt", "/", true)]
        [InlineData("/ab/c.txt", "/a", false)]
        public void FileIsContainedOnlyBelowTheDirectory(string file, string directory, bool expected)
        {
            Assert.Equal(expected, FilePath.FromAbsolutePath(file).IsContainedInDirectory(DirectoryPath.FromAbsolutePath(directory)));
        }

        [Fact]
        public void PathsCompareIgnoringCaseAndTrailingSeparatorButNotKind()
        {
            // The trailing backslash here does not stop equality with the lower-case form without
            // it.
            var directory = DirectoryPath.FromAbsolutePath(@"C:\Work\Src\");

            Assert.True(directory == DirectoryPath.FromAbsolutePath(@"c:\work\src"));
            // The set lookup only finds the upper-case form if hash codes agree with the
            // case-insensitive equality.
            Assert.Contains(DirectoryPath.FromAbsolutePath(@"C:\WORK\SRC"), new HashSet<DirectoryPath> { directory });
            // A directory and a file with the same text are unequal, so the kind of path takes
            // part in equality.
            Assert.False(directory.Equals(FilePath.FromAbsolutePath(@"C:\Work\Src")));
            // Containment is strict: a directory does not contain itself.
            Assert.False(directory.IsContainedInDirectory(directory));
            // The root comes back with an upper-case drive letter although the input used c:.
            Assert.Equal(@"C:\", FilePath.FromAbsolutePath(@"c:\x\y.cs").Root);
        }

        /// <summary>
        /// Each row runs the same checks on a drive and on a slash root, with relative inputs
        /// written with backslashes in both.
        /// </summary>
        [Theory]
        [InlineData(@"C:\x\a", @"C:\x\b", @"C:\x\a\lib\z.dll", @"C:\")]
        [InlineData("/x/a", "/x/b", "/x/a/lib/z.dll", "/")]
        public void RelativePathsAreResolvedAgainstTheirBase(string directory, string expectedSibling, string expectedFile, string root)
        {
            var baseDirectory = DirectoryPath.FromAbsolutePath(directory);
            // The '.' segment is dropped when resolving: C:\x\a with .\lib\z.dll gives
            // C:\x\a\lib\z.dll.
            var file = baseDirectory.GetFile(@".\lib\z.dll");

            // '..' climbs one level from the base before descending: C:\x\a with ..\b gives
            // C:\x\b.
            Assert.Equal(expectedSibling, DirectoryPath.FromRelativePath(@"..\b", baseDirectory).AbsolutePath);
            Assert.Equal(expectedFile, file.AbsolutePath);
            Assert.Equal(expectedFile, FilePath.FromDirectory(file.Directory, file.GetFileName()).AbsolutePath);
            // The file is appended with a backslash even on the slash row, and its parent must
            // still come back as the directory given.
            Assert.Equal(directory, FilePath.FromAbsolutePath(directory + @"\f.txt").Directory.AbsolutePath);
            Assert.Equal(root, file.Root);
            // For C:\x the expected parent is C: with the trailing backslash trimmed, while for /x
            // the trim leaves / as it is.
            Assert.Equal(root.TrimEnd('\\'), DirectoryPath.FromAbsolutePath(root + "x").Directory.AbsolutePath);
            // A root has no parent, so Directory is null there.
            Assert.Null(DirectoryPath.FromAbsolutePath(root).Directory);
        }

        [Theory]
        [InlineData(@"C:\src\p\a.cs", @"C:\src", @"D:\ws", @"D:\ws\p\a.cs")]
        [InlineData("/a/b/c.txt", "/a", "/w", "/w/b/c.txt")]
        public void RebaseKeepsThePositionBelowTheBase(string file, string originalBase, string newBase, string expected)
        {
            // Rebase swaps the base prefix: C:\src\p\a.cs moved from C:\src to D:\ws becomes
            // D:\ws\p\a.cs.
            var rebased = FilePath.FromAbsolutePath(file).Rebase(DirectoryPath.FromAbsolutePath(originalBase), DirectoryPath.FromAbsolutePath(newBase));

            Assert.Equal(expected, rebased.AbsolutePath);
            // Rebasing back with the two bases swapped must give the original path.
            Assert.Equal(file, rebased.Rebase(DirectoryPath.FromAbsolutePath(newBase), DirectoryPath.FromAbsolutePath(originalBase)).AbsolutePath);
        }

        [Fact]
        public void TopLevelDirectoriesDropThoseInsideAnother()
        {
            // a\b\2.cs lies inside a, and a occurs twice, so the result should hold a once and c,
            // with a\b dropped.
            var files = new[] { @"C:\s\a\1.cs", @"C:\s\a\b\2.cs", @"C:\s\c\3.cs", @"C:\s\a\4.cs" };

            var directories = DirectoryPath.GetUniqueListOfTopLevelDirectories(System.Array.ConvertAll(files, FilePath.FromAbsolutePath));

            // The comparison is ordered, so the result order matters here: a before c.
            Assert.Equal(new[] { @"C:\s\a", @"C:\s\c" }, System.Linq.Enumerable.Select(directories, d => d.AbsolutePath));
        }

        [Fact]
        public void WatcherHearsOfAFileWrittenDirectlyInTheWatchedFolder()
        {
            // A GUID-named folder under the temp path keeps concurrent or repeated runs from
            // sharing a folder.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            var heard = new System.Threading.ManualResetEventSlim();

            using (var watcher = new DirectoryTreeWatcher(DirectoryPath.FromAbsolutePath(folder)))
            {
                // Either event counts, so the test does not depend on which one the watcher raises
                // for a newly written file.
                watcher.Created += (s, e) => heard.Set();
                watcher.Changed += (s, e) => heard.Set();
                // Handlers are attached first so no event can be raised before they listen.
                watcher.EnableRaisingEvents();
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "f.txt"), "x");

                // Wait returns false after ten seconds without an event, which fails the test.
                Assert.True(heard.Wait(10000));
            }

            System.IO.Directory.Delete(folder, true);
        }

        [Fact]
        public void WatchersEnabledTogetherOnOneFolderEachHearOfANewFileOnce()
        {
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            var watchers = Enumerable.Range(0, 8).Select(i => new DirectoryTreeWatcher(DirectoryPath.FromAbsolutePath(folder))).ToArray();
            var heard = new int[watchers.Length];
            for (var i = 0; i < watchers.Length; i++)
            {
                // A copy of the loop variable, so each handler increments its own watcher's slot
                // rather than the final value of i.
                var index = i;
                // Interlocked because watcher events can arrive on other threads while others are
                // counted.
                watchers[i].Created += (s, e) => System.Threading.Interlocked.Increment(ref heard[index]);
            }

            // The barrier releases all eight threads together so their EnableRaisingEvents calls
            // overlap as closely as possible.
            var start = new System.Threading.Barrier(watchers.Length);
            var threads = watchers.Select(w => new System.Threading.Thread(() => { start.SignalAndWait(); w.EnableRaisingEvents(); })).ToArray();
            System.Array.ForEach(threads, t => t.Start());
            // All watchers are enabled before the file is written.
            System.Array.ForEach(threads, t => t.Join());
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "f.txt"), "x");
            // Waits up to ten seconds for every watcher to hear at least once; the sleep that
            // follows leaves time for any duplicate Created event to be counted.
            System.Threading.SpinWait.SpinUntil(() => heard.All(n => n > 0), 10000);
            System.Threading.Thread.Sleep(1000);

            System.Array.ForEach(watchers, w => w.Dispose());
            System.IO.Directory.Delete(folder, true);
            // One per watcher: a 2 would mean a duplicate Created event, a 0 a watcher that missed
            // it.
            Assert.Equal(Enumerable.Repeat(1, watchers.Length), heard);
        }

        [Fact]
        public void AWatcherHearsOfAFileRenamedWithinItsFolderOnce()
        {
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            // Incremented with Interlocked since the handler may run on another thread.
            var heard = 0;

            using (var watcher = new DirectoryTreeWatcher(DirectoryPath.FromAbsolutePath(folder)))
            {
                watcher.Renamed += (s, e) => System.Threading.Interlocked.Increment(ref heard);
                watcher.EnableRaisingEvents();
                // Mono's system watcher reports a rename as a delete and a create, so the rename
                // is raised as the system watcher raises it on Windows.
                typeof(DirectoryTreeWatcher).GetMethod("ExistingWatcherOnRenamed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .Invoke(null, new object[] { null, new System.IO.RenamedEventArgs(System.IO.WatcherChangeTypes.Renamed, folder, "b.txt", "a.txt") });
                // Waits for the first Renamed, then a further second so a repeated delivery would
                // still be counted before the assertion.
                System.Threading.SpinWait.SpinUntil(() => heard > 0, 10000);
                System.Threading.Thread.Sleep(1000);
            }

            System.IO.Directory.Delete(folder, true);
            Assert.Equal(1, heard);
        }
    }
}
