/*
 * Runs the grid node console as a real process and talks to it over its port. RunningGridNode
 * starts one node on a free port, with encryption off and its own workspace directory, and waits
 * for its listening line. It is shared by every test here as a class fixture and is killed on
 * disposal. The tests connect a TestGridClient with or without the node's access key, walk the
 * snapshot exchange message by message, and run the console tool against the node.
 */
using System;
using System.IO;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.ProjectItems;
using nCrunch.GridNode;
using nCrunch.Tests.ConsoleTool;
using Xunit;

namespace nCrunch.Tests.GridNode
{
    public sealed class RunningGridNode : IDisposable
    {
        public RunningGridNode()
        {
            Port = GridNodeProcess.FreePort();
            WorkspaceDirectory = GridNodeProcess.NewDirectory();
            // The node's own directory, which holds its registry, is kept apart from the
            // workspace; the snapshot test later searches the workspace for synced files.
            Node = new GridNodeProcess(GridNodeProcess.NewDirectory(), "-ListeningPort", Port.ToString(), "-UseEncryption", "False", "-NodeId", "TestNode", "-WorkspaceBasePath", WorkspaceDirectory);
            // Waits up to 60 seconds for the node to report that it is listening.
            Node.WaitFor("listening for connections on port " + Port);
        }

        public ushort Port { get; private set; }
        public string WorkspaceDirectory { get; private set; }
        internal GridNodeProcess Node { get; private set; }

        public void Dispose()
        {
            Node.Dispose();
        }
    }

    [Collection("GridNode")]
    public class GridNodeConsoleTests : IClassFixture<RunningGridNode>
    {
        private readonly RunningGridNode _node;

        public GridNodeConsoleTests(RunningGridNode node)
        {
            _node = node;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheNodeDescribesItselfOnlyToClientsWithItsAccessKey(bool withAccessKey)
        {
            Assert.Contains("listening for connections on port " + _node.Port, _node.Node.Output);
            // The matching case reads the node's key under the default key name; the other case
            // sends a 32-byte key the node does not hold.
            var accessKey = withAccessKey ? GridNodeAccessKey.LoadOrCreate(GridNodeIdentity.DefaultKeyName) : Convert.ToBase64String(new byte[32]);

            using (var client = new TestGridClient(_node.Port, accessKey))
            {
                var description = client.Next<NodeDescriptionMessage>();

                // A refused client gets no description, because Next returns null on
                // disconnection, and that disconnection carries a failure message.
                Assert.Equal(withAccessKey, description != null);
                if (withAccessKey)
                    Assert.Equal("TestNode", description.Description.Id.Name);
                else
                    Assert.NotNull(client.Disconnection.FailureMessage);
            }
        }

        [Fact]
        public void TheNodeTakesASnapshotAsksForItsMissingFilesAndThenForWork()
        {
            var solutionDirectory = GridNodeProcess.NewDirectory();
            var file = FilePath.FromAbsolutePath(Path.Combine(solutionDirectory, "settings.txt"));
            File.WriteAllText(file.AbsolutePath, "content from the client");
            var snapshot = new Snapshot { Name = "Sample", Version = 3, SolutionFilePath = FilePath.FromAbsolutePath(Path.Combine(solutionDirectory, "Sample.sln")) };
            // One member, named by path and content hash, which the node does not have yet and so
            // must request.
            snapshot.AddMembers(new[] { new SnapshotMember(file, new nCrunch.Common.Hash(file)) });

            using (var client = new TestGridClient(_node.Port, GridNodeAccessKey.LoadOrCreate(GridNodeIdentity.DefaultKeyName)))
            {
                Assert.NotNull(client.Next<NodeDescriptionMessage>());
                client.Send(new ClientSnapshotMessage(snapshot, new NodeUsageIdentifier(snapshot.SolutionFilePath), Guid.NewGuid(), new DirectoryPath[0], "tester"));

                // Expected order: the snapshot is loaded, a request lists the missing file, a
                // download request follows once its size is described, and then the member message
                // arrives with the snapshot version and hash.
                Assert.NotNull(client.Next<NodeSnapshotLoadedMessage>());
                Assert.Equal(new[] { file }, client.Next<NodeSnapshotDataRequestMessage>().RequestedSnapshotMembers);
                client.Send(new ClientSnapshotDataDescriptionMessage(new System.Collections.Generic.Dictionary<FilePath, long> { { file, file.GetSize() } }));
                Assert.NotNull(client.Next<NodeSnapshotDataDownloadRequestMessage>());
                client.Send(new ClientSnapshotMemberDataMessage(file, snapshot.Version, new nCrunch.Common.Hash(file)));

                // The node asks for work only after the file arrives, reporting version 3 and free
                // threads.
                var workRequest = client.Next<NodeWorkRequestMessage>();
                Assert.Equal(3, workRequest.CurrentSnapshotVersionOnNode);
                Assert.True(workRequest.NumberOfThreadsAvailable > 0);
                // The client's text turns up somewhere under the workspace, so the node stored the
                // file there.
                Assert.Contains("content from the client", Directory.GetFiles(_node.WorkspaceDirectory, "settings.txt", SearchOption.AllDirectories).Select(File.ReadAllText));
            }
        }

        /// <summary>
        /// The console tool given the node as its grid server (with the node's access key) and no
        /// processing threads of its own: the node builds and runs the sample, the results come back.
        /// </summary>
        [Fact]
        public void AConsoleRunPointedAtTheNodeHasTheNodeRunTheTests()
        {
            using (var directory = new ConsoleDirectory())
            {
                var sample = directory.CopySample("Grid");
                // The reference takes the form host:port>access key>Unencrypted>, matching the
                // node's disabled encryption.
                var reference = "127.0.0.1:" + _node.Port + ">" + GridNodeAccessKey.LoadOrCreate(GridNodeIdentity.DefaultKeyName) + ">Unencrypted>";
                // Zero local processing threads leaves all the work to the node.
                var result = directory.Run(sample, "Sample.sln /VS dotnet /R -NCrunchCacheStoragePath cache -MaxNumberOfProcessingThreads 0 -GridServerReferencesForComputer \"" + reference + "\"");

                // Exit code 2 and TestFailure come from the sample's test that fails on purpose,
                // whose output file is read below; the run's output doubles as the assert message.
                Assert.True(result.ExitCode == 2, result.Output);
                Assert.Contains("Result: TestFailure", result.Output);
                Assert.Contains("Launching task: Executing 3 test(s) in Library.Tests", _node.Node.Output);
                var failure = Directory.GetFiles(Path.Combine(sample, "Sample_NCrunchResults", "TestOutput")).Single(f => f.EndsWith("FailsOnPurpose.txt"));
                Assert.Contains("Assert.Equal() Failure", File.ReadAllText(failure));
            }
        }
    }
}
