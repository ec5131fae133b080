/*
 * Reads settings and engine modes from an XML snapshot file beside the solution, filling the
 * Settings and EngineModes properties for the caller. TryImportSettings resets both collections
 * and then parses the file only if it exists. importSettings takes each value from a direct child
 * of the root element and converts the raw text through the matching setting's parser. Engine
 * modes are stored as colon-separated fields with base64 selector payloads, and modes that match
 * built-in defaults are dropped. Missing elements and settings the engine cannot resolve are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Settings
{
	public partial class LegacyV2SnapshotSettingsImporter
	{
		/// <summary>
		/// Passed to each setting's parser alongside the raw value.
		/// </summary>
		private FilePath snapshotFilePath;

		public IDictionary<ISetting, object> Settings { get; set; }

		public IList<EngineMode> EngineModes { get; set; }

		public void TryImportSettings(FilePath solutionFilePath)
		{
			// Both collections are replaced on every call, so an earlier import's results are
			// discarded even when no file exists.
			Settings = new Dictionary<ISetting, object>();
			EngineModes = new List<EngineMode>();
			snapshotFilePath = solutionFilePath.ChangeExtension(n.og(-14468495));

			if (snapshotFilePath.Exists())
				importSettings(XDocument.Parse(snapshotFilePath.ReadContentAsString((Encoding) null)));
		}

		/// <summary>
		/// Stores a value only when the element exists and the parser returns non-null; otherwise
		/// Settings gets no entry for this setting.
		/// </summary>
		private void importSetting(ISetting setting, XDocument document, string elementName)
		{
			var rawValue = readString(document, elementName);
			if (rawValue == null)
				return;

			var parsedValue = setting.ParseSettingValue(rawValue, snapshotFilePath.ToString());
			if (parsedValue != null)
				Settings[setting] = parsedValue;
		}

		/// <summary>
		/// Same as the overload above, but resolves the setting by id first, so ids unknown to the
		/// settings engine are skipped.
		/// </summary>
		private void importSetting(string settingId, XDocument document, string elementName)
		{
			var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(settingId);
			if (setting == null)
				return;

			var rawValue = readString(document, elementName);
			if (rawValue == null)
				return;

			var parsedValue = setting.ParseSettingValue(rawValue, snapshotFilePath.ToString());
			if (parsedValue != null)
				Settings[setting] = parsedValue;
		}

		private void importSettings(XDocument document)
		{
			// When client or core settings are not registered, the import stops and both
			// collections stay empty.
			var clientSettings = ServiceLocator.TryGet<ClientSettings>();
			if (clientSettings == null)
				return;

			if (ServiceLocator.TryGet<CoreSettings>() == null)
				return;

			// Lists are stored only when they have entries. An element with empty text still
			// splits into one empty string, which counts as an entry.
			var additionalFilesToInclude = readStringArray(document, n.og(-14468586), ';');
			if (additionalFilesToInclude != null && additionalFilesToInclude.Length != 0)
				Settings[clientSettings.AdditionalFilesToIncludeForSolution] = additionalFilesToInclude;

			var additionalFilesForGrid = readStringArray(document, n.og(-14468551), ';');
			if (additionalFilesForGrid != null && additionalFilesForGrid.Length != 0)
				Settings[clientSettings.AdditionalFilesForGridProcessing] = additionalFilesForGrid;

			var encodedEngineModes = readStringArray(document, n.og(-14468395), ';');
			// Each encoded mode is parsed and kept unless isDefaultEngineMode recognises it.
			if (encodedEngineModes.Length != 0)
			{
				foreach (var encodedEngineMode in encodedEngineModes)
				{
					var engineMode = parseEngineMode(encodedEngineMode);
					if (!isDefaultEngineMode(engineMode))
						EngineModes.Add(engineMode);
				}
			}

			var gridServers = readStringArray(document, n.og(-14467049), ';').Select<string, GridServerReference>(GridServerReference.Parse).ToArray();
			if (gridServers.Length != 0)
				Settings[clientSettings.GridServerReferencesForSolution] = gridServers;

			// Exclusions are one per line, filtered by isMetricsExclusionLine and deduplicated
			// ignoring case under the current culture, so Foo and foo collapse to one entry.
			var metricsExclusions = new HashSet<string>(readStringArray(document, n.og(-14473767), '\n').Where(isMetricsExclusionLine), StringComparer.CurrentCultureIgnoreCase);
			if (metricsExclusions.Count > 0)
				Settings[clientSettings.MetricsExclusionList] = metricsExclusions.ToArray();

			importSetting(clientSettings.InferProjectReferencesUsingAssemblyNames, document, n.og(-14472797));
			importSetting(clientSettings.AllowParallelTestExecution, document, n.og(-14472889));
			importSetting(clientSettings.AllowTestsToRunInParallelWithThemselves, document, n.og(-14472422));
			importSetting(clientSettings.NCrunchCacheStoragePath, document, n.og(-14472089));
			// These settings are resolved by id, with elements named the same as the ids. The last
			// one reads its value from a differently named element.
			importSetting(n.og(-14468381), document, n.og(-14468381));
			importSetting(n.og(-14468453), document, n.og(-14468453));
			importSetting(n.og(-14468430), document, n.og(-14468430));
			importSetting(n.og(-14468246), document, n.og(-14468246));
			importSetting(n.og(-14468350), document, n.og(-14468294));

			// The element already imported for the last setting above is compared to a fixed
			// value, and a match sets another resolved setting to false.
			if (readString(document, n.og(-14468294)) == n.og(-14468139))
			{
				var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(n.og(-14468124));
				if (setting != null)
					Settings[setting] = false;
			}
		}

		/// <summary>
		/// A mode counts as a default only when its name matches and its overrides have the
		/// expected shape. The first name needs no overrides. The second needs exactly one, the
		/// automatic test setting with a given text. The last two need only a given automatic test
		/// setting, whatever else is overridden.
		/// </summary>
		private bool isDefaultEngineMode(EngineMode engineMode)
		{
			if (engineMode.Name == n.og(-14468841) && engineMode.OverriddenSettingValuesBySettingId.Count == 0)
				return true;

			if (engineMode.Name == n.og(-14468811)
				&& engineMode.OverriddenSettingValuesBySettingId.Count == 1
				&& engineMode.OverriddenSettingValuesBySettingId.TryGet(ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id)?.ToString() == n.og(-14481600))
				return true;

			if (engineMode.Name == n.og(-14468650)
				&& engineMode.OverriddenSettingValuesBySettingId.TryGet(ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id)?.ToString() == n.og(-14468112))
				return true;

			if (engineMode.Name == n.og(-14468706)
				&& engineMode.OverriddenSettingValuesBySettingId.TryGet(ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id)?.ToString() == n.og(-14468223))
				return true;

			return false;
		}

		private EngineMode parseEngineMode(string encodedEngineMode)
		{
			// Fields are the name, then three base64 selectors (tests to run automatically,
			// coverage, metrics), then two optional booleans (auto-pin, out-of-date alignment). A
			// selector becomes an override only when its text differs from a fixed value.
			var parts = encodedEngineMode.Split(':');
			var engineMode = new EngineMode(parts[0]);

			var testsToExecute = parseSelector(parts, 1);
			if (testsToExecute.ToString() != n.og(-14481754))
				engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id] = testsToExecute;

			var showCoverageFor = parseSelector(parts, 2);
			if (showCoverageFor.ToString() != n.og(-14481754))
				engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().ShowCoverageForTests.Id] = showCoverageFor;

			var showMetricsFor = parseSelector(parts, 3);
			if (showMetricsFor.ToString() != n.og(-14481754))
				engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().ShowMetricsForTests.Id] = showMetricsFor;

			// bool.Parse throws on text other than true or false, so a malformed flag field makes
			// this parse throw.
			if (parts.Length >= 5 && bool.Parse(parts[4]))
				engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().AutoPinNewTests.Id] = true;

			if (parts.Length >= 6 && bool.Parse(parts[5]))
				engineMode.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().AlignOutOfDateStatusWithImpactStatus.Id] = true;

			return engineMode;
		}

		private static SelectorNode parseSelector(string[] parts, int index)
		{
			// A missing field becomes a True node.
			if (index >= parts.Length)
				return new True();

			// Convert.FromBase64String throws FormatException on text that is not valid base64.
			return SelectorNode.FromBinary(Convert.FromBase64String(parts[index]));
		}

		/// <summary>
		/// An absent element gives an empty array rather than null, so callers can enumerate the
		/// result directly.
		/// </summary>
		protected static string[] readStringArray(XDocument document, string elementName, char seperator = ';')
		{
			var value = readString(document, elementName);
			if (value != null)
				return value.Split(seperator);

			return new string[0];
		}

		protected static string readString(XDocument document, string elementName)
		{
			// Only direct children of the root are searched, by a name with no XML namespace.
			// Value concatenates the text of all descendants.
			var element = document.Root.Element(elementName);
			if (element != null)
				return element.Value;

			return null;
		}
	}
}
