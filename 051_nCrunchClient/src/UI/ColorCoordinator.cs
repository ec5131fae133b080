/*
 * Resolves the four tool window colours from settings and the IDE colour scheme, and publishes
 * UIColorsChangedEvent only when the result differs from the colours last stored. It resolves
 * again when the colour settings change, when the IDE scheme changes, and once at construction.
 * IDE colours are cached from scheme events, so they stay black on white until the first such
 * event arrives.
 */
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Settings;
using System.Windows.Forms;

namespace nCrunch.Client.UI
{
    public class ColorCoordinator
    {
        private readonly IDEVersion _vsVersion;

        /// <summary>
        /// Last IDE scheme colours, black on white until a scheme event replaces them.
        /// </summary>
        private LightweightColor _vsForegroundColor = LightweightColor.Colors.Black;
        private LightweightColor _vsBackgroundColor = LightweightColor.Colors.White;

        /// <summary>
        /// Last published colours. Because they start black on white, the constructor's first
        /// resolve publishes only if its result differs from that.
        /// </summary>
        private LightweightColor _currentForegroundColor = LightweightColor.Colors.Black;
        private LightweightColor _currentBackgroundColor = LightweightColor.Colors.White;
        private LightweightColor _currentSecondaryForegroundColor = LightweightColor.Colors.Black;
        private LightweightColor _currentSecondaryBackgroundColor = LightweightColor.Colors.White;

        public ColorCoordinator(IDEVersion vsVersion)
        {
            EventRouter.SubscribeTo<UIColorConfigurationChangedEvent>(e => publishNewColorsIfChanged());
            EventRouter.SubscribeTo<VsColorSchemeChangedEvent>(vsColorSchemeChanged);
            _vsVersion = vsVersion;
            publishNewColorsIfChanged();
        }

        public LightweightColor CurrentForegroundColor => _currentForegroundColor;

        public LightweightColor CurrentBackgroundColor => _currentBackgroundColor;

        public LightweightColor CurrentSecondaryForegroundColor => _currentSecondaryForegroundColor;

        public LightweightColor CurrentSecondaryBackgroundColor => _currentSecondaryBackgroundColor;

        private void vsColorSchemeChanged(VsColorSchemeChangedEvent e)
        {
            _vsForegroundColor = e.ForegroundColor;
            _vsBackgroundColor = e.BackgroundColor;
            publishNewColorsIfChanged();
        }

        private void publishNewColorsIfChanged()
        {
            var colorSettings = ServiceLocator.Get<ClientSettings>().ToolWindowColors.Get();
            LightweightColor newForegroundColor;
            LightweightColor newBackgroundColor;
            LightweightColor newSecondaryForegroundColor;
            LightweightColor newSecondaryBackgroundColor;

            // IDE colours are used only when the setting asks for them and the IDE is not VS2012.
            // The IDE's single foreground and background pair then fills both the primary and the
            // secondary slots.
            if (colorSettings.UseIDEColors && _vsVersion != IDEVersion.VS2012)
            {
                newForegroundColor = _vsForegroundColor;
                newBackgroundColor = _vsBackgroundColor;
                newSecondaryForegroundColor = _vsForegroundColor;
                newSecondaryBackgroundColor = _vsBackgroundColor;
            }
            else
            {
                newForegroundColor = colorSettings.ToolWindowTextColor;
                newBackgroundColor = colorSettings.ToolWindowBackgroundColor;
                newSecondaryForegroundColor = colorSettings.ToolWindowOutputTextColor;
                newSecondaryBackgroundColor = colorSettings.ToolWindowOutputBackgroundColor;
            }

            // All four must match for publishing to be skipped, so a change to any one sends the
            // whole set.
            if (newForegroundColor == _currentForegroundColor &&
                newBackgroundColor == _currentBackgroundColor &&
                newSecondaryForegroundColor == _currentSecondaryForegroundColor &&
                newSecondaryBackgroundColor == _currentSecondaryBackgroundColor)
                return;

            _currentForegroundColor = newForegroundColor;
            _currentBackgroundColor = newBackgroundColor;
            _currentSecondaryForegroundColor = newSecondaryForegroundColor;
            _currentSecondaryBackgroundColor = newSecondaryBackgroundColor;

            EventRouter.Publish(new UIColorsChangedEvent(
                newForegroundColor,
                newBackgroundColor,
                newSecondaryForegroundColor,
                newSecondaryBackgroundColor
            ));
        }
    }
}
