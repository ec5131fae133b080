/*
 * Holds and validates the arguments for starting an engine session. Read takes them from a JSON
 * object. Engine options may sit at the top level or inside a nested "console" object, but not
 * both, and internal keys are rejected. GetConfigOverridesForConsole later flattens the overrides
 * into semicolon-joined strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using nCrunch.Client.MCP;

namespace NCrunch.MCP
{
	public class McpStartSessionRequest
	{
		public McpStartSessionRequest()
		{
			// Matches the fallback Read uses when restoreNugetPackages is absent or null.
			RestoreNugetPackages = true;
		}

		[McpToolParameter("Solution or project path to load with the NCrunch engine.", IsRequired = true)]
		public string Path { get; set; }

		[McpToolParameter("Visual Studio/MSBuild environment to use for the engine session, such as dotnet, 2026, 2022, 2019, or 2017. Defaults to dotnet; use 2026 for current Visual Studio/MSBuild solution loading when available.")]
		public string VisualStudioVersion { get; set; }

		[McpToolParameter("Specifies the NCrunch global config file that should be used for the session.")]
		public string ConfigFile { get; set; }

		[McpToolParameter("Specifies the name of the NCrunch engine mode used for the session, for example 'Run all tests manually'.")]
		public string EngineMode { get; set; }

		[McpToolParameter("Specifies whether NCrunch should perform a package restore step before loading projects. Defaults to true.")]
		public bool RestoreNugetPackages { get; set; }

		[McpToolParameter("NCrunch config setting overrides for the engine session. Values may be strings, numbers, booleans, or arrays of these scalar values. Array values are joined with semicolons.")]
		public JObject ConfigOverrides { get; set; }

		public void Read(JObject arguments)
		{
			if (arguments == null)
				throw new InvalidOperationException("StartSession arguments must be specified");

			if (containsProperty(arguments, "pathFile"))
				throw new InvalidOperationException("StartSession does not accept pathFile; specify a non-empty path instead");

			var consoleOptions = arguments["console"] as JObject;
			// Any top-level option key next to a console object is an error rather than one source
			// silently winning, e.g. {"console":{},"engineMode":"x"}.
			if (consoleOptions != null && hasTopLevelConsoleOptions(arguments))
				throw new InvalidOperationException("StartSession engine startup options must be supplied in one place only");

			if (consoleOptions == null)
				consoleOptions = arguments;

			// These checks go through containsProperty, so they ignore case; the explicit casings
			// listed are redundant but harmless.
			if (containsProperty(consoleOptions, "mcpCircularMode") || containsProperty(consoleOptions, "McpCircularMode") ||
				containsProperty(consoleOptions, "mcpIpcName") || containsProperty(consoleOptions, "McpIpcName"))
				throw new InvalidOperationException("MCP internal engine arguments cannot be supplied by callers");

			// The path always comes from the top level, even with a console object. These Value
			// reads match key case exactly, unlike the containsProperty checks, and Read does not
			// reject a missing path.
			Path = arguments.Value<string>("path");
			VisualStudioVersion = consoleOptions.Value<string>("visualStudioVersion");
			ConfigFile = consoleOptions.Value<string>("configFile");
			EngineMode = consoleOptions.Value<string>("engineMode");
			// A missing key or JSON null gives true through the nullable read.
			RestoreNugetPackages = consoleOptions.Value<bool?>("restoreNugetPackages") ?? true;
			var configOverrides = consoleOptions["configOverrides"];
			// JSON null counts as absent, and any other non-object, such as an array, is rejected.
			// Values inside the object are checked only later, in GetConfigOverridesForConsole.
			if (configOverrides != null && configOverrides.Type != JTokenType.Null && !(configOverrides is JObject))
				throw new InvalidOperationException("StartSession configOverrides must be an object containing scalar values or arrays");

			ConfigOverrides = configOverrides as JObject;
		}

		public Dictionary<string, string> GetConfigOverridesForConsole()
		{
			// Returns null rather than an empty dictionary when no overrides were given.
			if (ConfigOverrides == null)
				return null;

			// Names that differ only in case collide, and the later property overwrites the
			// earlier one.
			var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var property in ConfigOverrides.Properties())
				result[property.Name] = tokenToConsoleSettingValue(property.Value);

			return result;
		}

		/// <summary>
		/// Includes defaultSettings, which Read never reads, so its presence at top level still
		/// conflicts with a console object.
		/// </summary>
		private bool hasTopLevelConsoleOptions(JObject arguments)
		{
			return containsProperty(arguments, "visualStudioVersion") ||
				containsProperty(arguments, "configFile") ||
				containsProperty(arguments, "engineMode") ||
				containsProperty(arguments, "restoreNugetPackages") ||
				containsProperty(arguments, "configOverrides") ||
				containsProperty(arguments, "defaultSettings") ||
				containsProperty(arguments, "mcpCircularMode") ||
				containsProperty(arguments, "McpCircularMode") ||
				containsProperty(arguments, "mcpIpcName") ||
				containsProperty(arguments, "McpIpcName");
		}

		private bool containsProperty(JObject value, string propertyName)
		{
			if (value == null)
				return false;

			foreach (var property in value.Properties())
			{
				if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}

		private string tokenToConsoleSettingValue(JToken value)
		{
			if (value == null || value.Type == JTokenType.Null)
				return null;

			// Each element recurses, so nested arrays flatten into one string and null elements
			// become empty segments: [1,null,"a"] gives "1;;a".
			if (value is JArray)
			{
				var values = new List<string>();
				foreach (var item in (JArray)value)
					values.Add(tokenToConsoleSettingValue(item));

				return string.Join(";", values.ToArray());
			}

			if (value.Type == JTokenType.Object)
				throw new InvalidOperationException("StartSession config override values must be scalar values or arrays");

			var scalar = value as JValue;
			if (scalar == null)
				throw new InvalidOperationException("StartSession config override values must be scalar values or arrays");

			// Invariant culture keeps the text independent of locale: 1.5 stays "1.5", and
			// booleans become "True" or "False".
			return Convert.ToString(scalar.Value, CultureInfo.InvariantCulture);
		}
	}
}
