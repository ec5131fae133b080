/*
 * Holds the user's choice for an option that only applies when more than one processing thread is
 * configured. Until the user sets it, the option reads as checked whenever it is enabled.
 */
namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeUse;

public class FastLaneSetting
{
    private int _threads;
    private bool? _settingFromUser;

    public bool IsOptionChecked
    {
        get
        {
            // A stored true still reads as false once the thread count drops to one or fewer.
            if (!this.IsOptionEnabled)
                return false;
            bool? settingFromUser = this._settingFromUser;
            return !settingFromUser.HasValue || settingFromUser.GetValueOrDefault();
        }
        set => this._settingFromUser = new bool?(value);
    }

    public bool IsOptionEnabled => this._threads > 1;

    public void SetNumberOfProcessingThreads(int threads) => this._threads = threads;
}
