/*
 * Reads a legacy XML client configuration file and turns its root-level elements into a dictionary
 * of setting values. TryImportSettings resets the inherited Settings dictionary and records the
 * file path. When the file exists, it hands the parsed document to loadConfigurationFromXml, which
 * resolves the client and core setting sets from the service locator. It then fills entries one
 * element at a time through the base-class helpers. Scalars are kept only when they differ from
 * their default and lists only when non-empty, while tool window colours and the output font are
 * stored only when every part is present.
 */
using System.Xml.Linq;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Settings;
using nCrunch.Compiler;
using nCrunch.TestExecution;
using nCrunch.Client.UI;
using System;
using System.Linq;
using System.Collections.Generic;

namespace nCrunch.Client.Settings.LegacySettingsHandling
{
    public class LegacyV2ClientSettingsImporter : LegacyV2SettingsImporter
    {
        /// <summary>
        /// Settings is replaced on every call, so a missing file leaves an empty dictionary rather
        /// than values from an earlier import. The path is stored first because the base-class
        /// parsers pass it as the source of each value, and the error message quotes it.
        /// </summary>
        public void TryImportSettings(FilePath clientSettingsFile)
        {
            Settings = new Dictionary<ISetting, object>();
            _legacyConfigFile = clientSettingsFile;
            try
            {
                if (_legacyConfigFile.Exists())
                {
                    loadConfigurationFromXml(XDocument.Parse(_legacyConfigFile.ReadContentAsString()));
                }
            }
            catch (Exception ex)
            {
                // Entries stored before the exception remain in Settings, because the dictionary
                // is filled step by step and is not cleared here. The null-conditional call skips
                // logging when no error handler is registered.
                ServiceLocator.TryGet<IErrorHandler>()?.LogException(ex);
                GlobalErrorManager.TryAddError("Unable to import settings from a legacy solution config file", "NCrunch attempted to import settings from the legacy configuration file at '" + _legacyConfigFile + "', but this failed due to an error.\r\n\r\nAll settings that would have been loaded from this file have been reverted to their default values.");
            }
        }

        /// <summary>
        /// Returns with nothing loaded when either setting set is unavailable. Exceptions from any
        /// step are not caught here, so they end the load and skip every later element.
        /// </summary>
        private void loadConfigurationFromXml(XDocument document)
        {
            var clientSettings = ServiceLocator.TryGet<ClientSettings>();
            if (clientSettings == null)
                return;

            var coreSettings = ServiceLocator.TryGet<CoreSettings>();
            if (coreSettings == null)
                return;

            // Addresses are separated by ';'. A missing element gives an empty array and stores
            // nothing, while an element that is present but empty still yields one empty string to
            // parse.
            var gridNodeAddresses = readStringArray(document, "GridNodeAddresses")
                .Select(GridServerReference.FromString)
                .ToArray();

            if (gridNodeAddresses.Length > 0)
                Settings[clientSettings.GridServerReferencesForComputer] = gridNodeAddresses;

            // Entries are split on line feeds and each carriage return is then removed, so
            // "A=1\r\nB=2" becomes "A=1" and "B=2". Entries that parse to null are dropped before
            // the non-empty check.
            var customEnvironmentVariables = readStringArray(document, "CustomEnvironmentVariables", '\n')
                .Select(s => CustomVariable.FromString(s.Replace("\r", "")))
                .WhereNotNull()
                .ToArray();

            if (customEnvironmentVariables.Length > 0)
                Settings[clientSettings.CustomEnvironmentVariables] = customEnvironmentVariables;

            var capabilityStrings = readStringArray(document, "Capabilities");

            // The ';'-separated capability names are wrapped in one CapabilitySet rather than
            // stored as a raw array.
            if (capabilityStrings.Length > 0)
                Settings[coreSettings.Capabilities] = new CapabilitySet(capabilityStrings);

            // Each call below stores a value only if the element has text, parses to non-null and
            // differs from the setting's default, so a value equal to the default leaves no entry.
            tryLoadStringValueFromXml(clientSettings.CoverageMarkerStyle, document, "CoverageMarkerStyle");
            tryLoadStringValueFromXml(clientSettings.AutoAdjustMarkerColors, document, "AutoAdjustMarkerColors");
            tryLoadStringValueFromXml(clientSettings.MarkerPerformanceDisplaySensitivity, document, "MarkerPerformanceDisplaySensitivity");
            tryLoadStringValueFromXml(clientSettings.MarkerPerformanceAggregationType, document, "MarkerPerformanceAggregationType");
            tryLoadStringValueFromXml(clientSettings.EngineHostingStrategy, document, "EngineHostingStrategy");

            tryLoadStringValueFromXml(clientSettings.SpinnerInnerCircleColor, document, "SpinnerInnerCircleColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerBuildFailureCircleColor, document, "SpinnerBuildFailureCircleColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerTestFailureCircleColor, document, "SpinnerTestFailureCircleColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerInitialisingCircleColor, document, "SpinnerInitialisingCircleColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerNormalCircleColor, document, "SpinnerNormalCircleColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerNormalTextColor, document, "SpinnerNormalTextColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerFailingTestsTextColor, document, "SpinnerFailingTestsTextColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerRecentlyFailingTestsTextColor, document, "SpinnerRecentlyFailingTestsTextColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerFailingBuildTextColor, document, "SpinnerFailingBuildTextColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerRecentlyFailingBuildTextColor, document, "SpinnerRecentlyFailingBuildTextColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerTestsQueuedTextColor, document, "SpinnerTestsQueuedTextColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerBuildTaskSpinnerColor, document, "SpinnerBuildTaskSpinnerColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerAnalysisTaskSpinnerColor, document, "SpinnerAnalysisTaskSpinnerColor");
            tryLoadStringValueFromXml(clientSettings.SpinnerTestTaskSpinnerColor, document, "SpinnerTestTaskSpinnerColor");
            tryLoadStringValueFromXml(clientSettings.GridReconnectionDelayInSeconds, document, "GridReconnectionDelayInSeconds");
            tryLoadStringValueFromXml(clientSettings.FastLaneThreads, document, "FastLaneThreads");
            tryLoadStringValueFromXml(clientSettings.FastLaneThresholdInMilliseconds, document, "FastLaneThresholdInMilliseconds");
            tryLoadStringValueFromXml(clientSettings.SlidingBuildDelayInMilliseconds, document, "SlidingBuildDelayInMilliseconds");
            tryLoadStringValueFromXml(clientSettings.LogToOutputWindow, document, "LogToOutputWindow");
            tryLoadStringValueFromXml(clientSettings.CheckForUpdates, document, "CheckForUpdates");
            // The legacy element name differs from the setting's name, so this line is the only
            // link between the two.
            tryLoadStringValueFromXml(clientSettings.CPUCoresAssignedToIde, document, "CPUCoresAssignedToVisualStudio");
            tryLoadStringValueFromXml(clientSettings.CPUCoresAssignedToNCrunch, document, "CPUCoresAssignedToNCrunch");

            tryLoadStringValueFromXml(clientSettings.MarkerColorNoCoverage, document, "MarkerColorNoCoverage");
            tryLoadStringValueFromXml(clientSettings.MarkerColorPoorPerformance, document, "MarkerColorPoorPerformance");
            tryLoadStringValueFromXml(clientSettings.MarkerColorPassingCoverage, document, "MarkerColorPassingCoverage");
            tryLoadStringValueFromXml(clientSettings.MarkerColorFailingCoverage, document, "MarkerColorFailingCoverage");

            tryLoadStringValueFromXml(coreSettings.WorkspaceBasePath, document, "WorkspaceBasePath");
            tryLoadStringValueFromXml(coreSettings.BuildProcessMemoryLimit, document, "BuildProcessMemoryLimit");
            tryLoadStringValueFromXml(coreSettings.TestProcessMemoryLimit, document, "TestProcessMemoryLimit");
            tryLoadStringValueFromXml(coreSettings.MaxNumberOfProcessingThreads, document, "MaxNumberOfProcessingThreads");
            tryLoadStringValueFromXml(coreSettings.LogVerbosity, document, "LogVerbosity");
            // These element names come from nameof, so renaming either property also changes which
            // element is read from legacy files.
            tryLoadStringValueFromXml(coreSettings.TerminateTestRunnerTasksOnExecutionComplete, document, nameof(CoreSettings.TerminateTestRunnerTasksOnExecutionComplete));
            tryLoadStringValueFromXml(coreSettings.MaxTestRunnerProcessesToPool, document, nameof(CoreSettings.MaxTestRunnerProcessesToPool));

            // Stored as the raw ';'-split strings under the global setting; the component importer
            // reads the same element name into a component-level setting.
            tryLoadStringArrayFromXml(clientSettings.HiddenGlobalWarnings, document, "HiddenWarnings");

            var useVisualStudioColors = readString(document, "UseVSColors");
            var foregroundColor = readString(document, "ForegroundColor");
            var backgroundColor = readString(document, "BackgroundColor");
            var secondaryForegroundColor = readString(document, "SecondaryForegroundColor");
            var secondaryBackgroundColor = readString(document, "SecondaryBackgroundColor");

            // Colours are imported only when all five elements have text; if any is missing, no
            // colour entry is stored.
            if (!useVisualStudioColors.IsEmptyOrNull() &&
                !foregroundColor.IsEmptyOrNull() &&
                !backgroundColor.IsEmptyOrNull() &&
                !secondaryForegroundColor.IsEmptyOrNull() &&
                !secondaryBackgroundColor.IsEmptyOrNull())
            {
                // Failures here are swallowed, so a malformed flag or colour skips only this group
                // instead of aborting the whole import.
                try
                {
                    var visualStudioColorsConfigured = bool.Parse(useVisualStudioColors);
                    // When the flag parses as true nothing is stored, so the four colours are used
                    // only in the false case.
                    if (!visualStudioColorsConfigured)
                    {
                        Settings[clientSettings.ToolWindowColors] = new ToolWindowColorValues(
                            false,
                            LightweightColor.FromString(foregroundColor),
                            LightweightColor.FromString(backgroundColor),
                            LightweightColor.FromString(secondaryForegroundColor),
                            LightweightColor.FromString(secondaryBackgroundColor)
                        );
                    }
                }
                catch
                {
                }
            }

            var fontName = readString(document, "TextOutputFontName");
            var fontStyle = readString(document, "TextOutputFontStyle");
            var fontSize = readString(document, "TextOutputFontSize");

            // The font is built only when name, style and size all have text.
            if (!fontName.IsEmptyOrNull() &&
                !fontStyle.IsEmptyOrNull() &&
                !fontSize.IsEmptyOrNull())
            {
                float fontSizeAsFloat;
                // Unparseable sizes or sizes above 600 fall back to 8.25, so "700" or "large"
                // become 8.25 while "10" stays 10. float.TryParse uses the current culture's
                // number format.
                if (!float.TryParse(fontSize, out fontSizeAsFloat) || fontSizeAsFloat > 600)
                    fontSizeAsFloat = 8.25f;

                // Enum.Parse throws on an unknown style name, which ends the load through the
                // outer catch and skips the test selector import below.
                var lightweightFont = new LightweightFont(fontName, fontSizeAsFloat, (System.Drawing.FontStyle)Enum.Parse(typeof(System.Drawing.FontStyle), fontStyle));
                // Stored only when it differs from the default font, in the same way scalar
                // settings are handled.
                if (!lightweightFont.Equals(clientSettings.TextOutputFont.GetDefaultValue()))
                    Settings[clientSettings.TextOutputFont] = lightweightFont;
            }

            var testSelectors = readString(document, "TestSelectorExpression");
            if (!testSelectors.IsEmptyOrNull())
            {
                // The element holds Base64 text; invalid Base64 throws a FormatException that
                // reaches the catch in TryImportSettings.
                Settings[clientSettings.TestFilter] = SelectorNode.FromBinary(Convert.FromBase64String(testSelectors));
            }
        }
    }
}
