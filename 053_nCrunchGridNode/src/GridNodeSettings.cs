/*
 * Declares the grid node's own settings as NonComponentSetting fields. Each field is built from a
 * key, a display label, a group, an initial value and help text. InitialiseGridNodeSettingsEngine
 * creates one instance, registers it, and passes it to the SettingsEngine as a container. The
 * snapshot-directory setting is then read by GridNodeServiceInitialiser. Field initialisers run
 * when that instance is constructed.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

namespace nCrunch.GridNode
{
    public class GridNodeSettings
    {
        /// <summary>
        /// Label, group and help text are all null, so this entry carries only its key and the
        /// string "True" as its initial value.
        /// </summary>
        public NonComponentSetting<string> TestFilter = new NonComponentSetting<string>("TestFilter", null, null,
                                                                                         null, SettingKind.NonComponent, SettingKind.NonComponent, "True", null);

        /// <summary>
        /// Environment.MachineName is read when GridNodeSettings is constructed, so the initial
        /// name is the host name at startup; the help text requires it to be unique on the grid.
        /// </summary>
        public NonComponentSetting<string> NodeId = new NonComponentSetting<string>("NodeId", "Node Id (Name)", "General",
                                                                                     null, SettingKind.NonComponent, SettingKind.NonComponent, Environment.MachineName,
                                                                                     @"Provides this grid node with a friendly name used to identify it on the grid.  This name must be unique within the scope of the grid.");

        /// <summary>
        /// Initial value false; the help text requires this to match the grid clients.
        /// </summary>
        public NonComponentSetting<bool> CompressDataOverNetwork = new NonComponentSetting<bool>("CompressDataOverNetwork", "CompressDataOverNetwork", "General",
                                                                                                 null, SettingKind.NonComponent, SettingKind.NonComponent, false,
                                                                                                 @"Specifies whether this grid node should compress all data exchanged over a network.  This setting must match the compression setting used on grid clients.");

        /// <summary>
        /// Initial value true, and the help text requires clients to select the same mode.
        /// </summary>
        public NonComponentSetting<bool> UseEncryption = new NonComponentSetting<bool>(
            "UseEncryption",
            "Encrypt connections",
            "General",
            null,
            SettingKind.NonComponent,
            SettingKind.NonComponent,
            true,
            @"Protect connections using TLS and a node identity managed automatically by NCrunch. Disable only on secure internal networks; clients must explicitly select the same mode.");

        /// <summary>
        /// ushort restricts the port to 0 through 65535; the initial value is 41141.
        /// </summary>
        public NonComponentSetting<ushort> ListeningPort = new NonComponentSetting<ushort>("ListeningPort", "Listening Port", "General", null, SettingKind.NonComponent, SettingKind.NonComponent, 41141,
                                                                                           @"Specifies the TCP port on which this node should listen for incoming connections.");

        public NonComponentSetting<DirectoryPath> WorkspaceNetworkSharePath = new NonComponentSetting<DirectoryPath>("WorkspaceNetworkSharePath", "Workspace base path over network share", "General", null, SettingKind.NonComponent, SettingKind.NonComponent, null,
                                                                                                                     @"If you have a network share set up on this machine that can provide access the workspace base path, specifying the network path to the workspace base path in this setting will allow clients to easily browse to workspaces owned by this machine.");

        /// <summary>
        /// The null initial value triggers the ?? fallback in GridNodeServiceInitialiser, which
        /// stores snapshots in the Snapshots subdirectory of the workspace base path.
        /// </summary>
        public NonComponentSetting<DirectoryPath> SnapshotStorageDirectory = new NonComponentSetting<DirectoryPath>("SnapshotStorageDirectory", "Snapshot storage directory", "General", null, SettingKind.NonComponent, SettingKind.NonComponent, null,
                                                                                                                    @"Specifies a directory used to store solution snapshots that have been replicated from clients making use of this node.  When this setting is left blank, NCrunch will store snapshots adjacent to workspaces.");

        /// <summary>
        /// A value of 0 disables truncation, as the help text states.
        /// </summary>
        public NonComponentSetting<uint> MaxPassingTestTraceLogSize = new NonComponentSetting<uint>("MaxPassingTestTraceLogSize", "Max passing test trace log size (in chars)", "Performance", null, SettingKind.NonComponent, SettingKind.NonComponent, 50000,
                                                                                                    @"Defines a character limit beyond which trace logs captured from passing tests executed on this server will be truncated.  This provides a way to reduce network consumption for tests with heavy tracing.  Set to 0 to disable.");

        /// <summary>
        /// The initial failing-test limit of 5000000 is a hundred times the passing-test limit of
        /// 50000.
        /// </summary>
        public NonComponentSetting<uint> MaxFailingTestTraceLogSize = new NonComponentSetting<uint>("MaxFailingTestTraceLogSize", "Max failing test trace log size (in chars)", "Performance", null, SettingKind.NonComponent, SettingKind.NonComponent, 5000000,
                                                                                                    @"Defines a character limit beyond which trace logs captured from failing tests executed on this server will be truncated.  This provides a way to reduce network consumption for tests with heavy tracing.  Set to 0 to disable.");

        /// <summary>
        /// The key string is spelled "SnapshotDataLimitInMb", unlike the field name. The initial
        /// 15360 MB equals 15 × 1024 MB.
        /// </summary>
        public NonComponentSetting<ulong> SnapshotDataLimitInMB = new NonComponentSetting<ulong>("SnapshotDataLimitInMb", "Solution storage data limit (in MB)", "Performance", null, SettingKind.NonComponent, SettingKind.NonComponent, 15360,
                                                                                                 @"Defines a total size limit (in MB) for all solutions stored on this server.  Solutions will continue to be saved on this server until the size limit is exceeded, after which the oldest solutions will be removed to make space.");
    }
}
