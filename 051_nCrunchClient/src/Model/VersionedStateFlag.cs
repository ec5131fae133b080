/*
 * A boolean flag on a ModelTest that remembers the version at which it was last set, so a clear
 * request tied to an older version cannot undo a newer set. Any real change of the value registers
 * the owning test as updated.
 */
namespace nCrunch.Client.Model
{
    public class VersionedStateFlag
    {
        private bool _value;
        private int _lastSetVersion;
        private readonly ModelTest _owner;

        public VersionedStateFlag(ModelTest owner)
        {
            _owner = owner;
        }

        public int LastSetVersion
        {
            get { return _lastSetVersion; }
        }

        public void Set(int version)
        {
            _lastSetVersion = version;
            Value = true;
        }

        public void TryClear(int version)
        {
            // Set at version 10: TryClear(9) keeps it set, TryClear(10) or TryClear(12) clears it,
            // and any negative version always clears it.
            if (version >= _lastSetVersion || version < 0)
            {
                Value = false;
            }
        }

        public void ForceClear()
        {
            Value = false;
        }

        public bool Value
        {
            get { return _value; }
            private set
            {
                // Only a real change of value notifies, so repeated sets or clears register no
                // extra updates.
                if (_value != value)
                {
                    _value = value;
                    ModelDataUpdate.RegisterTestUpdated(_owner);
                }
            }
        }
    }
}
