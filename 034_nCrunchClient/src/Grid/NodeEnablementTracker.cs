/*
 * Tracks disabled grid nodes as a set of addresses, changed only by the enable and disable events
 * this object subscribes to; any address not in the set counts as enabled. As a user settings
 * provider it saves the set as one joined string under a single key. On load it parses that string
 * and publishes enable or disable events for the difference, so restored settings reach the set
 * through the same handlers as live requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UserSettings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class NodeEnablementTracker : INodeEnablementTracker, IUserSettingsProvider
    {
        /// <summary>
        /// Being a set, disabling an address twice leaves one entry, and a single enable clears it.
        /// </summary>
        private readonly HashSet<GridAddress> _DisabledNodes = new HashSet<GridAddress>();
         
        public NodeEnablementTracker()
        {
            EventRouter.SubscribeTo<GridNodeEnableRequestedEvent>(enableNode);
            EventRouter.SubscribeTo<GridNodeDisableRequestedEvent>(disableNode);
        }

        void enableNode(GridAddress address)
        {
            // Enabling an address that was never disabled changes nothing.
            if (_DisabledNodes.Contains(address))
                _DisabledNodes.Remove(address);
        }

        void disableNode(GridAddress address)
        {
            _DisabledNodes.Add(address);
        }

        public bool IsGridAddressEnabled(GridAddress nodeAddress)
        {
            return !_DisabledNodes.Contains(nodeAddress);
        }

        public GridAddress[] GetDisabledNodes()
        {
            // Returns a new array, so callers cannot alter the tracked set through it.
            return _DisabledNodes.ToArray();
        }

        public IDictionary<string, string> GetUserSettings()
        {
            string disabledNodes = _DisabledNodes.JoinAsStrings(UISetting.GRIDNODEADDRESSLISTSEPARATOR);

            return new Dictionary<string, string>
            {
                {UISetting.SETTINGS_KEY_NODE_ENABLEMENT_OVERRIDES, disabledNodes}
            };
        }

        public void SetUserSettings(IDictionary<string, string> allSettings)
        {
            // When the key is absent or its value is empty, the parsed list stays empty and every
            // currently disabled node is sent an enable event below.
            string disabledNodesUnparsed = allSettings.TryGet(UISetting.SETTINGS_KEY_NODE_ENABLEMENT_OVERRIDES);

            var disabledNodes = new List<GridAddress>();

            if (!disabledNodesUnparsed.IsEmptyOrNull())
                foreach (var address in disabledNodesUnparsed.Split('\n').Select(GridAddress.Parse))
                    disabledNodes.Add(address);

            // Example: tracked {A, B}, loaded {B, C}: A gets an enable event, C gets a disable
            // event, and B is left alone.
            foreach (var node in _DisabledNodes.Except(disabledNodes))
                EventRouter.Publish(new GridNodeEnableRequestedEvent(node));

            foreach (var node in disabledNodes.Except(_DisabledNodes))
                EventRouter.Publish(new GridNodeDisableRequestedEvent(node));
        }

        void enableNode(GridNodeEnableRequestedEvent enableRequestedEvent)
        {
            enableNode(enableRequestedEvent.Address);
        }

        void disableNode(GridNodeDisableRequestedEvent disableRequestedEvent)
        {
            disableNode(disableRequestedEvent.Address);
        }
    }
}
