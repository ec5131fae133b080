/*
 * Saves and loads crunch configuration through an existing ConfigContainer passed in, with no
 * return value.
 */
namespace nCrunch.Core.Configuration
{
    public interface IConfigIOManager
    {
        void SaveCrunchConfig(ConfigContainer config);
        void LoadCrunchConfig(ConfigContainer config);
    }
}
