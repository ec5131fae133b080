/*
 * Caches two client display settings, coverage marker style and whether marker colours
 * auto-adjust, and keeps them current. The constructor reads both values once, then subscribes to
 * change events keyed by each setting's id so the cached fields are refreshed.
 */
using nCrunch.Client.Settings;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.WpfUI
{
    public class WpfCoverageMarkerSettings : IWpfCoverageMarkerSettings
    {
        public WpfCoverageMarkerSettings()
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>();

            AdjustAutoAdjustMarkerColors(clientSettings.CoverageMarkerStyle.Get());
            AdjustAutoAdjustMarkerColors(clientSettings.AutoAdjustMarkerColors.Get());

            // Each subscription runs asynchronously, so a field may be updated off the caller's
            // thread; the handler ignores the event's contents and re-reads the setting.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(ev => AdjustAutoAdjustMarkerColors(clientSettings.AutoAdjustMarkerColors.Get()), EventSubscriptionThread.Asynchronous, clientSettings.AutoAdjustMarkerColors.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(ev => AdjustAutoAdjustMarkerColors(clientSettings.CoverageMarkerStyle.Get()), EventSubscriptionThread.Asynchronous, clientSettings.CoverageMarkerStyle.Id);
        }

        private bool _autoAdjustMarkerColors;
        public bool AutoAdjustMarkerColors
        {
            get { return _autoAdjustMarkerColors; }
        }

        private void AdjustAutoAdjustMarkerColors(bool autoAdjustMarkerColors)
        {
            _autoAdjustMarkerColors = autoAdjustMarkerColors;
        }

        private CoverageMarkerStyle _coverageMarkerStyle;
        public CoverageMarkerStyle MarkerStyle
        {
            get { return _coverageMarkerStyle; }
        }

        /// <summary>
        /// Shares its name with the bool overload; the call site's argument type decides which
        /// field is set.
        /// </summary>
        private void AdjustAutoAdjustMarkerColors(CoverageMarkerStyle coverageMarkerStyle)
        {
            _coverageMarkerStyle = coverageMarkerStyle;
        }
    }
}
