/*
 * Filters logged chunks by a verbosity threshold before handing them to a subclass's handler,
 * reading that threshold from core settings. Initialisation is retried on every chunk until both
 * settings services resolve; after that, a settings-changed subscription keeps the threshold
 * current.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Settings;
using nCrunch.Common;

namespace nCrunch.Core.Logging
{
    public abstract class CoreLogListener : ISharedMemoryLogListener
    {
        private readonly object _lockHandle = new object();
        private LogVerbosity _verbosity;
        /// <summary>
        /// Volatile so that the unlocked check in DataLogged sees the flag once tryInitialise sets
        /// it inside the lock.
        /// </summary>
        private volatile bool _isInitialised;

        protected abstract void handleLoggedChunk(LogDataChunk chunk);

        private void tryInitialise()
        {
            lock (_lockHandle)
            {
                if (_isInitialised)
                    return;

                var settings = ServiceLocator.TryGet<CoreSettings>();
                if (settings == null)
                    return;

                var settingsEngine = ServiceLocator.TryGet<SettingsEngine>();
                if (settingsEngine == null)
                    return;

                _verbosity = ServiceLocator.Get<CoreSettings>().LogVerbosity.Get();

                EventRouter.SubscribeTo<SettingValueChangedEvent>(e => _verbosity = ServiceLocator.Get<CoreSettings>().LogVerbosity.Get(), EventSubscriptionThread.AnyThread, settings.LogVerbosity.Id);

                _isInitialised = true;
            }
        }

        public void DataLogged(LogDataChunk chunk)
        {
            if (!_isInitialised)
                tryInitialise();

            // Until initialisation succeeds, _verbosity holds its default value, so early chunks
            // are compared against that.
            if (chunk.Verbosity >= _verbosity)
                handleLoggedChunk(chunk);
        }
    }
}
