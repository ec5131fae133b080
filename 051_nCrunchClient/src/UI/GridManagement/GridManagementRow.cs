/*
 * Builds the rows of the grid management window, one per machine: the local machine, a configured
 * server address with no live node data, or a connected client node. Each factory calls a private
 * constructor that fills the display properties once. Apart from IsEnabled, every property has a
 * private setter, so a changed state is shown by building new rows rather than by editing these.
 * Toggling IsEnabled leaves the row unchanged; it rewrites the disabled-nodes client setting, and
 * that change makes the synchroniser rebuild every row.
 */
using System;
using System.Linq;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Client.Grid;
using nCrunch.Client.Settings;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.GridManagement
{
    [Serializable]
    public class GridManagementRow : TreeGridRow
    {
        /// <summary>
        /// Status text for address rows whose engine is enabled, and for node rows that report no
        /// status.
        /// </summary>
        private const string _notConnected = "Not connected";

        private bool _isEnabled;

        public static GridManagementRow CreateForLocalMachine(bool isEnabled)
        {
            return new GridManagementRow(isEnabled);
        }

        public static GridManagementRow CreateForAddress(GridAddress address, GridServerAppliesTo appliesTo, bool isEnabled, bool engineIsEnabled)
        {
            return new GridManagementRow(address, appliesTo, isEnabled, engineIsEnabled);
        }

        public static GridManagementRow CreateForNode(ClientNode clientNode, GridServerAppliesTo appliesTo, bool isEnabled)
        {
            return new GridManagementRow(clientNode, appliesTo, isEnabled);
        }

        /// <summary>
        /// The local machine row has no Address, so HostOrIp and Port read null and IsEnabled falls
        /// back to GridAddress.Local. It is always connected and counts as offline only when
        /// disabled.
        /// </summary>
        private GridManagementRow(bool isEnabled) : base("(local)")
        {
            Name = "(local)";
            IsConnected = true;
            _isEnabled = isEnabled;
            IsOffline = !_isEnabled;
            PrimaryImageIndex = 3;
            SecondaryImageIndex = -1;

            // Task capacity comes from the processing-thread setting and the allocator's lanes.
            // With several lanes it shows the setting followed by each lane's limit, so a setting
            // of 8 with lanes of 4 and 4 gives "8 (4+4)". With one lane it shows the smaller of
            // the lane and the setting, so a lane of 6 with a setting of 4 gives "4". With no
            // lanes array it shows the setting alone.
            var cpuCores = ServiceLocator.Get<CoreSettings>();	var cpuCoreAllocator = ServiceLocator.Get<CpuCoreAllocator>();	var coreLanes = cpuCoreAllocator.Lanes;if(coreLanes != null){if (coreLanes.Length > 1){TaskCapacity =cpuCores.MaxNumberOfProcessingThreads.Get<uint>().ToString()+ " ("+coreLanes.Select(l => l.MaxNumberOfProcessingThreads).JoinAsStrings("+")+ ")";}else{TaskCapacity =Math.Min(coreLanes[0].MaxNumberOfProcessingThreads, cpuCores.MaxNumberOfProcessingThreads.Get<uint>()).ToString();}}else{TaskCapacity = cpuCores.MaxNumberOfProcessingThreads.Get<uint>().ToString();}var systemInfo = ServiceLocator.Get<ISystemInfo>();

            CPU = systemInfo.CPU;
            LogicalCPUCores = systemInfo.LogicalCPUCores;
            PhysicalCPUCores = systemInfo.PhysicalCPUCores;
            // Divides by 1,048,576 for the column titled in MB, so 17,179,869,184 becomes 16,384.
            PhysicalMemory = systemInfo.PhysicalMemory/(1024*1024);
        }

        /// <summary>
        /// Rows for configured addresses with no client node data start disconnected and offline.
        /// The engine flag only chooses between a red bold "Not connected" and a faded inactive
        /// message.
        /// </summary>
        private GridManagementRow(GridAddress address, GridServerAppliesTo appliesTo, bool isEnabled, bool engineIsEnabled) : base(address.ToString())
        {
            // An address on port 41141 is named by its host alone; any other port shows the full
            // address text.
            Name = address.Port == 41141 ? address.HostOrIp : address.ToString();
            Address = address;
            _isEnabled = isEnabled;
            Status = engineIsEnabled ? new FormattedText("").WithBold().WithColor(LightweightColor.Colors.Red).WithText(_notConnected) : new FormattedText("").WithFade(50).WithText("NCrunch Client Inactive");
            SecondaryImageIndex = -1;
            IsConnected = false;
            IsOffline = true;

            setAppliesTo(appliesTo);
        }

        /// <summary>
        /// Node rows take hardware and capacity details only when the node has sent a description.
        /// Without one they are named by address, marked disconnected, and TaskCapacity stays null.
        /// </summary>
        private GridManagementRow(ClientNode clientNode, GridServerAppliesTo appliesTo, bool isEnabled) : base(clientNode.Address.ToString())
        {
            if (clientNode.Description == null)
            {
                Name = clientNode.Address.ToString();
                SecondaryImageIndex = -1;
                IsConnected = false;
            }
            else
            {
                Name = clientNode.Description.Id.ToString();

                if (clientNode.Description.MaxThreadsPerLane.Length == 1)
                {
                    TaskCapacity = clientNode.Description.MaxThreadsPerLane[0].ToString();
                }
                else
                {
                    // Several lanes show the total followed by each lane, so lanes of 2 and 3 give
                    // "5 (2+3)".
                    TaskCapacity = clientNode.Description.MaxThreadsPerLane.Sum().ToString() + " (" + clientNode.Description.MaxThreadsPerLane.JoinAsStrings("+") + ")";
                }

                CPU = clientNode.Description.CPU;
                LogicalCPUCores = clientNode.Description.LogicalCPUCores;
                PhysicalCPUCores = clientNode.Description.PhysicalCPUCores;
                PhysicalMemory = clientNode.Description.PhysicalMemory / (1024 * 1024);
                IsConnected = true;
            }

            _isEnabled = isEnabled;
            // The status colour follows IsConnected, which depends on the description, while
            // IsOffline depends on the status text, so a node can be connected yet offline.
            Status = new FormattedText("").WithBold().WithColor(IsConnected ? LightweightColor.Colors.Green : LightweightColor.Colors.Red).WithText(clientNode.Status ?? _notConnected);
            IsOffline = clientNode.Status == null;
            Address = clientNode.Address;
            // Index 1 is used for nodes that supplied a description, because only those set
            // TaskCapacity; otherwise the index is 0.
            PrimaryImageIndex = TaskCapacity != null ? 1 : 0;
            // Only errors that are unread and flagged to show an icon count. Once the synchroniser
            // marks a node's errors read, a rebuilt row clears the secondary image and its click.
            HasUnreadErrors = clientNode.Errors.Count(e => !e.HasBeenRead && e.ShowErrorIcon) > 0;
            SecondaryImageIndex = HasUnreadErrors ? 2 : -1;
            CanClickSecondaryImage = HasUnreadErrors;

            setAppliesTo(appliesTo);
        }

        private void setAppliesTo(GridServerAppliesTo appliesTo)
        {
            AppliesTo = appliesTo.ToString().ExtendCamelCase();
        }

        public bool HasUnreadErrors
        { 
            get; private set;
        }

        [DisplayAsString(400, 0)]
        [Title("Server Name")]
        public string Name { get; private set; }

        [DisplayAsCheckbox(170, 1)]
        [Title("Is Enabled")]
        public bool IsEnabled
        {
            get { return _isEnabled; }
            // Only a real change writes the setting. The address is added to or removed from the
            // set of disabled addresses, the set drops duplicates, and the whole array is stored
            // back. _isEnabled is left as is, so the new value appears only through rows rebuilt
            // after the setting changes.
            set
            {
                if (_isEnabled != value)
                {
                    var address = Address ?? GridAddress.Local;
                    var disabledNodes = ServiceLocator.Get<ClientSettings>().DisabledNodes;
                    var disabledAddresses = disabledNodes.Get<GridAddress[]>().ToHashSet();

                    if (value)
                        disabledAddresses.Remove(address);
                    else
                        disabledAddresses.Add(address);

                    ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(disabledNodes, new SnapshotSettingsTarget(false)), disabledAddresses.ToArray());
                }
            }
        }

        [DisplayAsString(250, 2)]
        public FormattedText Status { get; private set; }

        [DisplayAsString(200, 3)]
        public GridAddress Address { get; private set; }

        [DisplayAsString(200, 4)]
        [Title("Task Capacity")]
        public string TaskCapacity { get; private set; }

        [DisplayAsString(200, 5)]
        [Title("Host or IP")]
        [InvisibleByDefault]
        public string HostOrIp {
            // Null for the local row, which has no Address; Port below follows the same rule.
            get { return Address == null ? null : Address.HostOrIp; }
        }

        [DisplayAsString(100, 6)]
        [InvisibleByDefault]
        public int? Port
        {
            get { return Address == null ? null : Address.Port; }
        }

        [DisplayAsString(350, 7)]
        [InvisibleByDefault]
        public string CPU { get; private set; }

        [DisplayAsString(150, 8)]
        [InvisibleByDefault]
        [Title("Logical CPU Cores")]
        public int LogicalCPUCores { get; private set; }

        [DisplayAsString(150, 9)]
        [InvisibleByDefault]
        [Title("Physical CPU Cores")]
        public int PhysicalCPUCores { get; private set; }

        [DisplayAsString(150, 10, "0,0")]
        [InvisibleByDefault]
        [Title("Physical Memory (MB)")]
        public ulong PhysicalMemory { get; private set; }

        [DisplayAsString(130, 11)]
        [Title("Is Connected")]
        [InvisibleByDefault]
        public bool IsConnected { get; private set; }

        [DisplayAsString(200, 12)]
        [Title("Applies To")]
        public string AppliesTo { get; private set; }

        /// <summary>
        /// True for a disabled local row, for every address row, and for node rows whose status is
        /// null.
        /// </summary>
        public bool IsOffline { get; private set; }
    }
}
