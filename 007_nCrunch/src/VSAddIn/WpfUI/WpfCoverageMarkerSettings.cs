/*
 * Reads two marker settings from ClientSettings at construction and keeps each one current through
 * a SettingValueChangedEvent subscription filtered to that setting's Id, using
 * EventSubscriptionThread.Direct. Markers read these properties on every draw, so a change takes
 * effect at the next redraw.
 */
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.WpfUI
{
	public class WpfCoverageMarkerSettings : IWpfCoverageMarkerSettings
	{
		public bool AutoAdjustMarkerColors { get; private set; }
		public CoverageMarkerStyle MarkerStyle { get; private set; }

		public WpfCoverageMarkerSettings()
		{
			var clientSettings = ServiceLocator.Get<ClientSettings>();
			// The stored value is cast to CoverageMarkerStyle, which the drawing factory maps to a
			// style class by name.
			MarkerStyle = (CoverageMarkerStyle)clientSettings.CoverageMarkerStyle.Get();
			AutoAdjustMarkerColors = clientSettings.AutoAdjustMarkerColors.Get();

			EventRouter.SubscribeTo<SettingValueChangedEvent>(e =>
			{
				AutoAdjustMarkerColors = clientSettings.AutoAdjustMarkerColors.Get();
			}, EventSubscriptionThread.Direct, ServiceLocator.Get<ClientSettings>().AutoAdjustMarkerColors.Id);

			EventRouter.SubscribeTo<SettingValueChangedEvent>(e =>
			{
				MarkerStyle = (CoverageMarkerStyle)clientSettings.CoverageMarkerStyle.Get();
			}, EventSubscriptionThread.Direct, ServiceLocator.Get<ClientSettings>().CoverageMarkerStyle.Id);
		}
	}
}
