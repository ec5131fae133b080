/*
 * Imports settings from an older solution-level XML config file: it looks first for a file with
 * the v2.ncrunchsolution extension, then ncrunchsolution, parses the first one found and fills the
 * Settings dictionary and the EngineModes list. Engine modes are stored as colon-separated strings
 * whose middle parts are base64-encoded selector expressions, and modes equal to one of four
 * built-in defaults are dropped. Any exception is logged and reported as a global error naming the
 * file.
 */
namespace nCrunch.Client.Settings.LegacySettingsHandling;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model.TestSelectorExpressions;
using static nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;
using Convert = System.Convert;

public class LegacyV2SnapshotSettingsImporter : LegacyV2SettingsImporter
{
    /// <summary>
    /// Holds the non-default engine modes found in the file, in file order; each import call
    /// replaces it with a new list.
    /// </summary>
    public IList<EngineMode> EngineModes { get; set; }

    public void TryImportSettings(FilePath solutionFilePath)
    {
        // Both collections are reset on every call, so they start empty even when no file exists.
        Settings = new Dictionary<ISetting, object>();
        EngineModes = new List<EngineMode>();

        try
        {
            // The v2 file takes priority; when it exists the plain file is never read.
            _legacyConfigFile = solutionFilePath.ChangeExtension("v2.ncrunchsolution");

            if (_legacyConfigFile.Exists())
            {
                loadConfigurationFromXml(XDocument.Parse(_legacyConfigFile.ReadContentAsString()));
                return;
            }

            // Reached only when the v2 file is absent; if neither file exists, both collections
            // stay empty.
            _legacyConfigFile = solutionFilePath.ChangeExtension("ncrunchsolution");

            if (_legacyConfigFile.Exists())
            {
                loadConfigurationFromXml(XDocument.Parse(_legacyConfigFile.ReadContentAsString()));
            }
        }
        catch (Exception ex)
        {
            // Catches read, parse and decoding failures, such as a bad base64 part or a
            // non-boolean flag; the message names the path last assigned to _legacyConfigFile.
            ServiceLocator.Get<IErrorHandler>().LogException(ex);
            ServiceLocator.Get<nCrunch.Core.GlobalErrorHandling.GlobalErrorManager>().AddError(new nCrunch.Core.GlobalErrorHandling.GlobalError("Unable to import settings from a legacy solution config file", "NCrunch attempted to import settings from the legacy configuration file at '{0}', but this failed due to an error.\r\n\r\nAll settings that would have been loaded from this file have been reverted to their default values.".FormatWith(_legacyConfigFile), true));
        }
    }

    /// <summary>
    /// Copies each recognised element into Settings, keyed by the live setting objects, adding a
    /// key only when the file supplies a value, so absent or empty entries add nothing.
    /// </summary>
    private void loadConfigurationFromXml(XDocument document)
    {
        // If either settings service is not registered, nothing is imported.
        var clientSettings = ServiceLocator.TryGet<ClientSettings>();

        if (clientSettings == null)
            return;

        var coreSettings = ServiceLocator.TryGet<CoreSettings>();

        if (coreSettings == null)
            return;

        var additionalFilesToIncludeInProjects = readStringArray(document, "AdditionalFilesToInclude");
        // The property pattern also rejects a null array, not only an empty one.
        if (additionalFilesToIncludeInProjects is { Length: > 0 })
            Settings[clientSettings.AdditionalFilesToIncludeForSolution] = new AdditionalFilesToInclude(additionalFilesToIncludeInProjects);

        var additionalFilesForGridProcessing = readStringArray(document, "AdditionalFilesGridProcessing");
        if (additionalFilesForGridProcessing is { Length: > 0 })
            Settings[clientSettings.AdditionalFilesForGridProcessing] = new AdditionalFilesToIncludeForGridProcessing(additionalFilesForGridProcessing);

        var legacyEngineModes = readStringArray(document, "EngineModes");

        if (legacyEngineModes.Length > 0)
        {
            foreach (var stringMode in legacyEngineModes)
            {
                var engineMode = decodeEngineMode(stringMode);

                // A decoded mode equal to a V2 default is skipped; every other mode is kept in
                // file order.
                if (!isV2DefaultEngineMode(engineMode))
                    EngineModes.Add(engineMode);
            }
        }

        // Each address string becomes a GridServerReference, and the setting is added only when at
        // least one exists.
        var gridServerReferences = readStringArray(document, "GridNodeAddresses").Select(GridServerReference.FromString).ToArray();
        if (gridServerReferences.Length > 0)
            Settings[clientSettings.GridServerReferencesForSolution] = gridServerReferences;

        // This list is read with a newline separator, and empty or null lines are removed before
        // the count is checked.
        var metricsExclusions = new MetricsExclusions(readStringArray(document, "MetricsExclusionList", '\n').Where(s => !s.IsEmptyOrNull()).ToArray());
        if (metricsExclusions.Count > 0)
            Settings[clientSettings.MetricsExclusionList] = metricsExclusions;

        // Each of these four copies the element with the same name into the given setting.
        tryLoadStringValueFromXml(clientSettings.InferProjectReferencesUsingAssemblyNames, document, "InferProjectReferencesUsingAssemblyNames");
        tryLoadStringValueFromXml(clientSettings.AllowParallelTestExecution, document, "AllowParallelTestExecution");
        tryLoadStringValueFromXml(clientSettings.AllowTestsToRunInParallelWithThemselves, document, "AllowTestsToRunInParallelWithThemselves");
        tryLoadStringValueFromXml(coreSettings.NCrunchCacheStoragePath, document, "NCrunchCacheStoragePath");

        // These resolve settings by name string instead of by property; the NUnit2 setting is read
        // from the element named FrameworkUtilisationTypeForNUnit.
        tryLoadLegacySettingValueFromXml("FrameworkUtilisationTypeForGallio", document, "FrameworkUtilisationTypeForGallio");
        tryLoadLegacySettingValueFromXml("FrameworkUtilisationTypeForMSpec", document, "FrameworkUtilisationTypeForMSpec");
        tryLoadLegacySettingValueFromXml("FrameworkUtilisationTypeForMSTest", document, "FrameworkUtilisationTypeForMSTest");
        tryLoadLegacySettingValueFromXml("FrameworkUtilisationTypeForXUnit2", document, "FrameworkUtilisationTypeForXUnit2");
        tryLoadLegacySettingValueFromXml("FrameworkUtilisationTypeForNUnit2", document, "FrameworkUtilisationTypeForNUnit");

        // The same NUnit element also drives NUnit3Enabled: when it reads Disabled, that setting
        // is set to false, but only if the settings engine can resolve it.
        if (readString(document, "FrameworkUtilisationTypeForNUnit") == "Disabled")
        {
            var nunit3Setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting("NUnit3Enabled");

            if (nunit3Setting != null)
                Settings[nunit3Setting] = false;
        }
    }

    /// <summary>
    /// Recognises the four modes a V2 file holds by default, matching on exact name and on
    /// overridden values, so they are not added to EngineModes.
    /// </summary>
    private bool isV2DefaultEngineMode(EngineMode engineMode)
    {
        if (engineMode.Id.Name == "Run all tests automatically" && engineMode.OverriddenSettingValuesBySettingId.Count == 0)
            return true;

        // The automatic mode must have no overrides at all, and the manual mode exactly one,
        // TestsToExecuteAutomatically equal to False; the impacted and pinned modes check only
        // that override's text and allow others.
        if (engineMode.Id.Name == "Run all tests manually" && engineMode.OverriddenSettingValuesBySettingId.Count == 1 && engineMode.OverriddenSettingValuesBySettingId.TryGet(ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id)?.ToString() == "False")
            return true;

        if (engineMode.Id.Name == "Run impacted tests automatically, others manually" && engineMode.OverriddenSettingValuesBySettingId.TryGet(ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id)?.ToString() == "IsImpacted")
            return true;

        if (engineMode.Id.Name == "Run pinned tests automatically, others manually" && engineMode.OverriddenSettingValuesBySettingId.TryGet(ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id)?.ToString() == "IsPinned")
            return true;

        return false;
    }

    private EngineMode decodeEngineMode(string encodedEngineMode)
    {
        // Parts are the name, up to three base64 filters for tests to execute, coverage and
        // metrics, then optional auto-pin and align flags; for example, a bare name yields a mode
        // with no overrides.
        var parts = encodedEngineMode.Split(':');
        // Every decoded mode is given snapshot-shared scope.
        var engineMode = new EngineMode(new EngineModeId(parts[0], EngineModeScope.SnapshotShared));

        var testsToExecuteAutomatically = decodeFilter(parts, 1);
        // A filter whose text is True is the default and is not stored as an override.
        if (testsToExecuteAutomatically.ToString() != "True")
            engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id] = testsToExecuteAutomatically;

        var showCoverageForTests = decodeFilter(parts, 2);
        if (showCoverageForTests.ToString() != "True")
            engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().ShowCoverageForTests.Id] = showCoverageForTests;

        var showMetricsForTests = decodeFilter(parts, 3);
        if (showMetricsForTests.ToString() != "True")
            engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().ShowMetricsForTests.Id] = showMetricsForTests;

        // Only a true flag is stored; false or a missing part adds nothing, and text that
        // bool.Parse rejects throws.
        if (parts.Length >= 5 && bool.Parse(parts[4]))
            engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().AutoPinNewTests.Id] = true;

        if (parts.Length >= 6 && bool.Parse(parts[5]))
            engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().AlignOutOfDateStatusWithImpactStatus.Id] = true;

        return engineMode;
    }

    /// <summary>
    /// A missing trailing part counts as the always-true selector; a present part must be valid
    /// base64 or Convert throws a FormatException.
    /// </summary>
    private static SelectorNode decodeFilter(string[] modes, int index)
    {
        if (index >= modes.Length)
            return new True();

        return SelectorNode.FromBinary(Convert.FromBase64String(modes[index]));
    }
}
