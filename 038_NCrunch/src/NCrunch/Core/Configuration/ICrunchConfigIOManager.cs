/*
 * Saves and loads configuration through a ConfigContainer that the caller passes in.
 */
namespace nCrunch.Core.Configuration
{
    public interface ICrunchConfigIOManager
    {
        void SaveCrunchConfig(ConfigContainer config);
        void LoadCrunchConfig(ConfigContainer config);
    }
}
