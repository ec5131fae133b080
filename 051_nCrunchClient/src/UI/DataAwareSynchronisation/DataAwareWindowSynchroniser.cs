using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.Client.UI.DataAwareSynchronisation
{
    /// <summary>
    /// Base of the synchronisers that feed a data-aware window. Data is built and published only
    /// while the window is open (the window announces its opening and closing, keyed by the
    /// synchroniser's type name), and, for synchronisers that need it, only once the client model
    /// has been aligned with the engine.
    /// </summary>
    public abstract class DataAwareWindowSynchroniser
    {
        private bool _clientModelAligned;

        protected DataAwareWindowSynchroniser(UIState uiState)
        {
            // A window that was open when the UI state was saved is open again when it is restored.
            WindowIsOpen = uiState != null && uiState.OpenDataAwareWindowStateBySynchroniserId != null
                && uiState.OpenDataAwareWindowStateBySynchroniserId.ContainsKey(Key);

            EventRouter.SubscribeTo<DataAwareWindowOpenedEvent>(windowOpened);
            EventRouter.SubscribeTo<DataAwareWindowClosedEvent>(windowClosed);
            EventRouter.SubscribeTo<ClientModelAlignedEvent>(e => _clientModelAligned = true, EventSubscriptionThread.Current);
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => _clientModelAligned = false, EventSubscriptionThread.Current);
        }

        /// <summary>
        /// The id the window announces itself by: the full name of the synchroniser type.
        /// </summary>
        protected virtual string Key => GetType().FullName;

        public bool WindowIsOpen { get; private set; }

        protected abstract bool RequiresClientModelAligned { get; }

        /// <summary>
        /// Builds the event that carries the window's whole data.
        /// </summary>
        protected abstract RoutedEvent CreateUpdateEvent();

        public void RefreshData()
        {
            if (!WindowIsOpen)
                return;

            if (RequiresClientModelAligned && !_clientModelAligned)
                return;

            var updateEvent = CreateUpdateEvent();
            if (updateEvent != null)
                EventRouter.Publish(updateEvent);
        }

        private void windowOpened(DataAwareWindowOpenedEvent e)
        {
            if (e.Key != Key)
                return;

            WindowIsOpen = true;
            AfterWindowOpenedAction();
        }

        /// <summary>
        /// Sends the window its data.
        /// </summary>
        protected virtual void AfterWindowOpenedAction()
        {
            RefreshData();
        }

        private void windowClosed(DataAwareWindowClosedEvent e)
        {
            if (e.Key == Key)
                WindowIsOpen = false;
        }
    }
}
