/*
 * Builds one row of a tree grid for a processing machine: the local computer, a configured address
 * with no node behind it, or a client node that may have reported its hardware. Three private
 * constructors, reached only through the static factories, fill the same backing fields from
 * different sources. The display attributes give each column its title, width and order. Every
 * property except IsEnabled has a private setter, so a row is a snapshot of the values read at
 * construction. IsEnabled publishes an enable or disable event instead of storing the new value.
 */
using nCrunch.Client.Grid;
using nCrunch.Common;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.VSAddIn.UI.TreeGridControl;
using System.Linq;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.Common;

namespace nCrunch.VSAddIn.UI.GridManagement
{
    public class GridManagementRow : TreeGridRow
    {
        private bool _isEnabled;
        private bool _hasUnreadErrors;
        private string _name;
        private string _status;
        private LightweightColor _statusColor;
        private GridAddress _address;
        private int _taskCapacity;
        private string _cpu;
        private int _logicalCPUCores;
        private int _physicalCPUCores;
        private ulong _physicalMemory;
        private bool _isConnected;
        private string _appliesTo;
        private bool _isOffline;

        /// <summary>
        /// Local machine row. Its base key and Name are both the member name of GridVisible. It
        /// counts as connected, and it is offline exactly when it is disabled. Address stays null,
        /// so HostOrIp and Port show blank and IsEnabled falls back to GridAddress.Local.
        /// </summary>
        private GridManagementRow(bool isEnabled) : base(ReflectionHelper.GetMemberName(() => GridManagementConfiguration.GridVisible))
        {
            Name = ReflectionHelper.GetMemberName(() => GridManagementConfiguration.GridVisible);
            IsConnected = true;
            _isEnabled = isEnabled;
            IsOffline = !_isEnabled;
            PrimaryImageIndex = (int) GridManagementRowImageIndexes.LocalComputer;
            SecondaryImageIndex = -1;
            
            // Capacity here is the configured thread limit; node rows use the capacity they leased
            // instead.
            TaskCapacity = ServiceLocator.Get<IGlobalConfig>().MaxNumberOfProcessingThreads;
            
            var info = ServiceLocator.Get<ISystemInfo>();
            CPU = info.CPU;
            LogicalCPUCores = info.LogicalCPUCores;
            PhysicalCPUCores = info.PhysicalCPUCores;
            // Converts to the megabytes named in the column title, for example 8,589,934,592
            // becomes 8,192. Integer division drops any remainder.
            PhysicalMemory = info.PhysicalMemory/1024/1024;
        }

        /// <summary>
        /// Row for an address with no node. It is always disconnected, offline, red and marked with
        /// the Off member name. TaskCapacity, CPU and the core and memory counts keep their
        /// defaults of zero or null, and PrimaryImageIndex is not set here.
        /// </summary>
        private GridManagementRow(GridAddress address, GridServerAppliesTo appliesTo, bool isEnabled) : base(address.ToString())
        {
            Name = address.ToString();
            Address = address;
            
            _isEnabled = isEnabled;
            Status = ReflectionHelper.GetMemberName(() => GridManagementConfiguration.Off);
            StatusColor = LightweightColor.Colors.Red;

            SecondaryImageIndex = -1;
            IsConnected = false;
            IsOffline = true;

            // The enum value's name is passed through ExtendCamelCase to make the Applies To text.
            AppliesTo = StringExtensions.ExtendCamelCase(appliesTo.ToString());
        }

        private GridManagementRow(ClientNode clientNode, GridServerAppliesTo appliesTo, bool isEnabled) : base(clientNode.Address.ToString())
        {
            // A node without a Description has reported no machine details. It is named by its
            // address, shown red and not connected, and TaskCapacity stays 0, which selects the
            // ComputerOff image below.
            if (clientNode.Description == null)
            {
                Name = clientNode.Address.ToString();
                StatusColor = LightweightColor.Colors.Red;
                SecondaryImageIndex = -1;
                IsConnected = false;
            }
            else
            {
                // Once details exist, the node's Id replaces the address as the display name, but
                // the base key is still the address string.
                Name = clientNode.Description.Id.ToString();
                TaskCapacity = clientNode.Description.LeasedCapacity;
                CPU = clientNode.Description.CPU;
                LogicalCPUCores = clientNode.Description.LogicalCPUCores;
                PhysicalCPUCores = clientNode.Description.PhysicalCPUCores;
                PhysicalMemory = clientNode.Description.PhysicalMemory/1024/1024;

                IsConnected = true;
                StatusColor = LightweightColor.Colors.Green;
            }

            _isEnabled = isEnabled;
            // A null node status falls back to the Off member name. Because IsOffline compares
            // against that same string, a null status always yields an offline row.
            Status = clientNode.Status ?? ReflectionHelper.GetMemberName(() => GridManagementConfiguration.Off);
            IsOffline = Status == ReflectionHelper.GetMemberName(() => GridManagementConfiguration.Off);
            
            Address = clientNode.Address;

            // Zero capacity shows the off image, for example a node with no description or one
            // that leased nothing. Any other capacity shows the on image.
            PrimaryImageIndex = TaskCapacity == 0 ? (int)GridManagementRowImageIndexes.ComputerOff : (int)GridManagementRowImageIndexes.ComputerOnEth;
            // Only errors that are both unread and flagged to show an icon count. One such error
            // is enough to show the error image and make it clickable.
            HasUnreadErrors = clientNode.Errors.Count(e => e.HasBeenRead == false && e.ShowErrorIcon) > 0;
            SecondaryImageIndex = HasUnreadErrors ? (int) GridManagementRowImageIndexes.Error : -1;
            CanClickSecondaryImage = HasUnreadErrors;

            AppliesTo = StringExtensions.ExtendCamelCase(appliesTo.ToString());
        }

        /// <summary>
        /// The factories are the only way to build a row, because every constructor is private.
        /// </summary>
        public static GridManagementRow CreateForLocalMachine(bool isEnabled)
        {
            return new GridManagementRow(isEnabled);
        }

        public static GridManagementRow CreateForAddress(GridAddress address, GridServerAppliesTo appliesTo, bool isEnabled)
        {
            return new GridManagementRow(address, appliesTo, isEnabled);
        }

        public static GridManagementRow CreateForNode(ClientNode clientNode, GridServerAppliesTo appliesTo, bool isEnabled)
        {
            return new GridManagementRow(clientNode, appliesTo, isEnabled);
        }

        public bool HasUnreadErrors
        {
            get
            {
                return _hasUnreadErrors;
            }

            private set
            {
                _hasUnreadErrors = value;
            }
        }

        [Title("Server Name")]
        [DisplayAsString(400, 0)]
        public string Name
        {
            get
            {
                return _name;
            }

            private set
            {
                _name = value;
            }
        }

        [Title("Is Enabled")]
        [DisplayAsCheckbox(170, 1)]
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }

            // Setting the current value does nothing. Otherwise an event is published for this
            // row's address, or for GridAddress.Local when Address is null, as it is for the local
            // row. _isEnabled is not assigned here, so the getter keeps returning the
            // constructor's value.
            set
            {
                if (_isEnabled == value)
                    return;

                if (value)
                {
                    EventRouter.Publish(new GridNodeEnableEvent(Address ?? GridAddress.Local));
                }
                else
                {
                    EventRouter.Publish(new GridNodeDisableEvent(Address ?? GridAddress.Local));
                }
            }
        }

        /// <summary>
        /// This column has no Title attribute. Its text is either the node's status or the Off
        /// member name.
        /// </summary>
        [DisplayAsString(250, 2)]
        public string Status
        {
            get
            {
                return _status;
            }

            private set
            {
                _status = value;
            }
        }
        /// <summary>
        /// StatusColor is set to red or green by the address and node constructors. The local row
        /// leaves it at its default. It is not a displayed column.
        /// </summary>
        public LightweightColor StatusColor
        {
            get
            {
                return _statusColor;
            }

            private set
            {
                _statusColor = value;
            }
        }

        [DisplayAsString(200, 3)]
        public GridAddress Address
        {
            get
            {
                return _address;
            }

            private set
            {
                _address = value;
            }
        }
        
        [Title("Task Capacity")]
        [DisplayAsString(200, 4)]
        public int TaskCapacity
        {
            get
            {
                return _taskCapacity;
            }

            private set
            {
                _taskCapacity = value;
            }
        }

        [Title("Host or IP")]
        [InvisibleByDefault]
        [DisplayAsString(200, 5)]
        public string HostOrIp
        {
            get
            {
                // Null for the local row, which has no address.
                if (Address == null)
                {
                    return null;
                }

                return Address.HostOrIp;
            }
        }

        [InvisibleByDefault]
        [DisplayAsString(100, 6)]
        public int? Port
        {
            // The nullable return lets the local row show an empty cell instead of zero. A present
            // port is cast to int.
            get
            {
                if (Address == null)
                {
                    return null;
                }

                return (int)Address.Port;
            }
        }

        [InvisibleByDefault]
        [DisplayAsString(350, 7)]
        public string CPU
        {
            get
            {
                return _cpu;
            }

            private set
            {
                _cpu = value;
            }
        }

        [Title("Logical CPU Cores")]
        [InvisibleByDefault]
        [DisplayAsString(150, 8)]
        public int LogicalCPUCores
        {
            get
            {
                return _logicalCPUCores;
            }

            private set
            {
                _logicalCPUCores = value;
            }
        }

        [Title("Physical CPU Cores")]
        [InvisibleByDefault]
        [DisplayAsString(150, 9)]
        public int PhysicalCPUCores
        {
            get
            {
                return _physicalCPUCores;
            }

            private set
            {
                _physicalCPUCores = value;
            }
        }

        /// <summary>
        /// The "0,0" format argument goes to the display attribute together with the width and
        /// order.
        /// </summary>
        [Title("Physical Memory (MB)")]
        [InvisibleByDefault]
        [DisplayAsString(150, 10, "0,0")]
        public ulong PhysicalMemory
        {
            get
            {
                return _physicalMemory;
            }

            private set
            {
                _physicalMemory = value;
            }
        }
        
        [Title("Is Connected")]
        [InvisibleByDefault]
        [DisplayAsString(130, 11)]
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }

            private set
            {
                _isConnected = value;
            }
        }

        [Title("Applies To")]
        [DisplayAsString(200, 12)]
        public string AppliesTo
        {
            get { return _appliesTo; }
            private set { _appliesTo = value; }
        }

        /// <summary>
        /// IsOffline has no display attribute. Each constructor sets it: from the enabled flag for
        /// the local row, always true for a bare address, and from the status text for a node.
        /// </summary>
        public bool IsOffline
        {
            get { return _isOffline; }
            private set { _isOffline = value; }
        }
    }
}
