using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Module.MSpec
{
	/// <summary>
	/// Configuration settings for Machine Spec test integration
	/// </summary>
	public class MSpecSettings : ISettingsProvider, IModuleExtension
	{
		/// <summary>
		/// A setting indicating whether MSpec test discovery and execution is enabled.  The default is TRUE.
		/// </summary>
		public static ComponentSetting<bool> MSpecEnabled = new ComponentSetting<bool>("MSpecEnabled", "MSpec Enabled", "Test Frameworks", new ComponentReloadingChangeHandler(), SettingKind.RuntimeIntermediateData, SettingKind.UserPrivate, true, "Set to FALSE to disable MSpec test discovery and execution");

		/// <summary>
		/// Gets the settings that are evaluated by this provider.
		/// </summary>
		public IList<ISetting> GetSettingsToRegisterWithEngine()
		{
			// Only settings returned here are registered with the engine. MSpecEnabled must stay
			// in this list because the utilisation identifier reads its value.
			return new[]
			{
				MSpecEnabled
			};
		}
	}
}
