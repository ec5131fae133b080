namespace nCrunch.Core.Configuration
{
    /// <summary>
    /// For processes that keep no solution configuration (the grid node): nothing is saved and
    /// loading leaves the container as it is.
    /// </summary>
    public class NullConfigIOManager : IConfigIOManager
    {
        public void SaveCrunchConfig(ConfigContainer config)
        {
        }

        public void LoadCrunchConfig(ConfigContainer config)
        {
        }
    }
}
