/*
 * Loads configuration through an inner ConfigIOManager but ignores SaveCrunchConfig, so saving
 * through this object leaves stored configuration unchanged.
 */
using nCrunch.Core.Configuration;

namespace nCrunch.Client
{
    public class ReadOnlyConfigIOManager : IConfigIOManager
    {
        private IConfigIOManager _ioManager;

        public ReadOnlyConfigIOManager()
        {
            _ioManager = new ConfigIOManager();
        }

        public void SaveCrunchConfig(ConfigContainer config)
        {
        }

        public void LoadCrunchConfig(ConfigContainer config)
        {
            _ioManager.LoadCrunchConfig(config);
        }
    }
}
