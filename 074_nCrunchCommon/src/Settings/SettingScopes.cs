using System;

namespace nCrunch.Common.Settings
{
	/// <summary>
	/// Settings declared by scope: 'now' is the scope the setting has, 'previously' the scope it had
	/// before, kept so values stored under the older scope still load. Single settings are the
	/// user's own (global configuration); team settings live in the shared solution or project
	/// configuration; the Multiple scopes can be set globally and per solution, the solution value
	/// overriding the global one. The kind holds both scopes and every target kind either allows;
	/// the primary kind is where the current scope stores the value.
	/// </summary>
	internal static class SettingScopes
	{
		public static SettingKind GetKind(SettingKind now, SettingKind previously)
		{
			return now | previously | getTargetKinds(now) | getTargetKinds(previously);
		}

		public static SettingKind GetPrimaryKind(SettingKind now)
		{
			return now == SettingKind.Single ? SettingKind.General : SettingKind.Snapshot;
		}

		private static SettingKind getTargetKinds(SettingKind scope)
		{
			if (scope == SettingKind.Single)
				return SettingKind.General;

			if (scope == SettingKind.SingleTeamSetting)
				return SettingKind.Snapshot;

			return SettingKind.General | SettingKind.Snapshot;
		}
	}

	public partial class NonComponentSetting<TValueType>
	{
		public NonComponentSetting(string id, string name = null, string category = null, SettingKind now = SettingKind.Single, SettingKind previously = SettingKind.Single, ISettingChangeHandler changeHandler = null, TValueType defaultValue = default(TValueType), string tooltip = null)
			: this(id, name, category, changeHandler, SettingScopes.GetKind(now, previously), SettingScopes.GetPrimaryKind(now), defaultValue, tooltip)
		{
		}
	}

	public partial class ComponentSetting<TValueType>
	{
		/// <summary>
		/// A component setting applies to projects as well as at its scope's levels, and is kept per
		/// project.
		/// </summary>
		public ComponentSetting(string id, string name = null, string category = null, SettingKind now = SettingKind.Single, SettingKind previously = SettingKind.Single, ISettingChangeHandler changeHandler = null, TValueType defaultValue = default(TValueType), string tooltip = null)
			: this(id, name, category, changeHandler, SettingKind.Component | SettingScopes.GetKind(now, previously), SettingKind.Component, defaultValue, tooltip)
		{
		}
	}
}
