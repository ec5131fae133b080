/*
 * Holds cached copies of two coverage marker client settings, the marker style and whether marker
 * colours auto-adjust, for the WPF layer to read. The constructor loads both values from
 * ClientSettings and subscribes, on the UI thread, to setting change events filtered by each
 * setting's Id.
 */
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.WpfUI
{
    public partial class WpfCoverageMarkerSettings : IWpfCoverageMarkerSettings
    {
        private bool autoAdjustMarkerColors;
        private CoverageMarkerStyle markerStyle;

        public WpfCoverageMarkerSettings()
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>();
            // Initial values are read once here; later changes arrive through the subscriptions
            // below.
            SetCoverageMarkerStyle(clientSettings.CoverageMarkerStyle.Get());
            SetAutoAdjustMarkerColors(clientSettings.AutoAdjustMarkerColors.Get());
            EventRouter
                .SubscribeTo<SettingValueChangedEvent>(AutoAdjustMarkerColorsChanged, EventSubscriptionThread.UI, clientSettings.AutoAdjustMarkerColors.Id, 0);
            EventRouter
                .SubscribeTo<SettingValueChangedEvent>(MarkerSettingChanged, EventSubscriptionThread.UI, clientSettings.CoverageMarkerStyle.Id, 0);
        }

        /// <summary>
        /// Read-only from outside; only the private setter changes the backing field.
        /// </summary>
        public bool AutoAdjustMarkerColors
        {
            get { return autoAdjustMarkerColors; }
        }

        private void SetAutoAdjustMarkerColors(bool value)
        {
            autoAdjustMarkerColors = value;
        }

        public CoverageMarkerStyle MarkerStyle
        {
            get { return markerStyle; }
        }

        private void SetCoverageMarkerStyle(CoverageMarkerStyle style)
        {
            markerStyle = style;
        }
    }
}
