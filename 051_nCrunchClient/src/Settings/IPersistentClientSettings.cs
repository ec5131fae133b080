/*
 * Saves settings to a file under a given root element name and loads them back, with TryLoadFrom
 * returning whether the load succeeded.
 */
using nCrunch.Common.Settings;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;
using nCrunch.Client.EngineModes;


namespace nCrunch.Client.Settings
{
	public interface IPersistentClientSettings
	{
		void SaveTo(FilePath file, string rootElementName);

		bool TryLoadFrom(FilePath file, SettingKind settingKind, EngineModeScope engineModeScope);
    }
}
