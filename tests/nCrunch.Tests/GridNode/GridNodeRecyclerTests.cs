/*
 * Tests the grid node's recycler program against a real node process. One test checks that the
 * cleanup directive ends the processes started under the node's id once the node itself has died.
 * The other checks that a restart request from a client brings a fresh console up on the port read
 * from Mono's file-backed registry. Both tests use GridNodeProcess to start, watch and dispose the
 * node, and waitForExit to poll /proc, so they need a procfs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.Settings;
using nCrunch.GridNode;
using Xunit;

namespace nCrunch.Tests.GridNode
{
    [Collection("GridNode")]
    public class GridNodeRecyclerTests
    {
        /// <summary>
        /// Polls every 100 ms, at most seconds*10 times, for the process's /proc entry to vanish;
        /// for example, seconds 2 gives at most 20 sleeps, about 2 s. Returns true only if the
        /// entry is gone when the loop stops, so a process still running at the deadline yields
        /// false rather than an exception.
        /// </summary>
        private static bool waitForExit(int processId, int seconds)
        {
            for (var i = 0; i < seconds * 10 && Directory.Exists("/proc/" + processId); i++)
                Thread.Sleep(100);
            return !Directory.Exists("/proc/" + processId);
        }

        /// <summary>
        /// The recycler waits for the node to go, then ends every process still tagged with the
        /// node's id (task runners inherit the tag).
        /// </summary>
        [Fact]
        public void TheCleanupDirectiveEndsTheProcessesTheNodeLeavesOnceItHasGone()
        {
            var port = GridNodeProcess.FreePort();
            using (var node = new GridNodeProcess(GridNodeProcess.NewDirectory(), "-ListeningPort", port.ToString(), "-UseEncryption", "False", "-WorkspaceBasePath", GridNodeProcess.NewDirectory()))
            {
                Assert.True(node.WaitFor("listening for connections on port " + port));
                // The sleep lasts 300 s, far beyond the 30 s waits below, so its exit within the
                // test can only come from the recycler.
                var leftOver = node.StartProcess("sleep", "300", node.Process.Id);
                // Unlike the sleep, it gets null in place of the node's id, so it is not started
                // under the node's tag.
                var recycler = node.StartProcess("mono", "\"" + Path.Combine(GridNodeProcess.BinDirectory, "nCrunch.GridNode.Recycler.exe") + "\" cleanup " + node.Process.Id + " unused", null);

                // While the node is alive the recycler must leave the tagged process alone: it has
                // to be still running after 2 s.
                Assert.False(waitForExit(leftOver.Id, 2));
                // The node is killed abruptly, with no shutdown message, and its going is what the
                // recycler waits for.
                node.Process.Kill();

                // The leftover must end within 30 s of the node going, and the recycler must exit
                // too once its cleanup is done.
                Assert.True(waitForExit(leftOver.Id, 30));
                Assert.True(waitForExit(recycler.Id, 30));
            }
        }

        /// <summary>
        /// The restarted console gets no arguments, so the node's settings are where the
        /// configuration tool keeps them (the registry, which Mono keeps as files).
        /// </summary>
        [Fact]
        public void ARestartRequestRecyclesTheConsoleOntoTheSamePort()
        {
            var port = GridNodeProcess.FreePort();
            var directory = GridNodeProcess.NewDirectory();
            // Reads the registry key path by reflection from the private constant on the settings
            // block, so the test follows that constant; GetRawConstantValue throws if the field is
            // not a const.
            var registryPath = (string)typeof(GridNodeSettingsBlock).GetField("_registryPath", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            // The key path is split on backslashes and each part lowercased, so a key like A\B
            // becomes registry/LocalMachine/a/b under the node's directory.
            var settingsDirectory = Path.Combine(new[] { directory, "registry", "LocalMachine" }.Concat(registryPath.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(settingsDirectory);
            // All three settings are written as strings in the values file the node reads at
            // start.
            File.WriteAllText(Path.Combine(settingsDirectory, "values.xml"), "<values>\n" +
                "<value name=\"ListeningPort\"\ntype=\"string\">" + port + "</value>\n" +
                "<value name=\"UseEncryption\"\ntype=\"string\">False</value>\n" +
                "<value name=\"WorkspaceBasePath\"\ntype=\"string\">" + Path.Combine(directory, "workspaces") + "</value>\n</values>\n");
            // This key is loaded, or created if absent, once and presented by both client
            // connections below.
            var accessKey = GridNodeAccessKey.LoadOrCreate(GridNodeIdentity.DefaultKeyName);

            // No arguments are passed, so the port and other settings can come only from the
            // values file written above.
            using (var node = new GridNodeProcess(directory))
            {
                Assert.True(node.WaitFor("listening for connections on port " + port));
                using (var client = new TestGridClient(port, accessKey))
                {
                    // The node sends its description first, so receiving it shows the connection
                    // was accepted before the restart request goes out.
                    Assert.NotNull(client.Next<NodeDescriptionMessage>());
                    client.Send(new ClientNodeRestartRequestMessage());
                    // The original process must exit within 30 s for the recycle to count.
                    Assert.True(waitForExit(node.Process.Id, 30));
                }

                NodeDescriptionMessage description = null;
                // Up to 30 attempts, each a fresh connection waiting 2 s for a description and
                // then a 1 s pause on failure, give the new console roughly 90 s to listen on the
                // same port.
                for (var attempt = 0; attempt < 30 && description == null; attempt++)
                {
                    using (var client = new TestGridClient(port, accessKey))
                        description = client.Next<NodeDescriptionMessage>(2);
                    if (description == null)
                        Thread.Sleep(1000);
                }

                Assert.NotNull(description);
                // A process other than the original carries the node's registry directory in
                // MONO_REGISTRY_PATH, which shows the restarted console reads the same settings.
                Assert.Contains(GridNodeProcess.FindProcesses("MONO_REGISTRY_PATH", node.RegistryDirectory), id => id != node.Process.Id);
            }
        }
    }
}
