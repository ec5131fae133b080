/*
 * Sends core log output to a Visual Studio Output window pane. Each logged chunk reaches
 * handleLoggedChunk and is published as a private routed event.
 * writeTextToOutputWindowInMainThread then picks it up and writes it to the pane, or buffers it
 * until SetOutputPaneGuid has been called and asks for the pane to be set up. The
 * LogToOutputWindow client setting decides whether the listener is registered with the
 * SharedMemoryLogBuffer, and so whether it receives chunks at all.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core.Logging;
using nCrunch.Core.Settings;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI
{
    public class OutputWindowLogListener : CoreLogListener
    {
        /// <summary>
        /// The pane is looked up on the first write and then reused. If the loader returns null it
        /// stays null, so the next write tries again.
        /// </summary>
        private IVsOutputWindowPane _windowPane;

        private bool? _logToOutputWindow;

        private bool _subscribed;

        private bool _outputPaneRegistered;

        private bool _isEnabled;

        /// <summary>
        /// This is the pane used for the lookup on the first write. It starts as the general pane
        /// and SetOutputPaneGuid replaces it.
        /// </summary>
        private Guid _outputPaneGuid = VSConstants.GUID_OutWindowGeneralPane;

        /// <summary>
        /// Holds text logged before SetOutputPaneGuid runs; SetOutputPaneGuid writes it out in
        /// arrival order.
        /// </summary>
        private readonly List<string> _preRegistrationMessages = new List<string>();

        public OutputWindowLogListener()
        {
            // The handler is subscribed with EventSubscriptionThread.Background.
            EventRouter.SubscribeTo<TextLoggedToOutputWindowEvent>(writeTextToOutputWindowInMainThread, EventSubscriptionThread.Background);
            // Only setting changes keyed "LogToOutputWindow" reach this handler. It re-reads the
            // current setting value instead of using the event's contents.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => adjustEnabledStatus(ServiceLocator.Get<ClientSettings>().LogToOutputWindow.Get<bool>()), EventSubscriptionThread.Sequential, "LogToOutputWindow");
            ClientSettings clientSettings = ServiceLocator.Get<ClientSettings>();
            
            // _isEnabled starts false, so this call registers with the log buffer only when the
            // setting is already true.
            adjustEnabledStatus(clientSettings.LogToOutputWindow.Get<bool>());
        }
        
        private void adjustEnabledStatus(bool isEnabled)
        {
            // Registration changes only when the value actually flips, so repeated events carrying
            // the same value never register or unregister the listener twice.
            if (_isEnabled != isEnabled)
            {
                _isEnabled = isEnabled;
                
                if (_isEnabled)
                    ServiceLocator.Get<SharedMemoryLogBuffer>().RegisterListener(this);
                else
                    ServiceLocator.Get<SharedMemoryLogBuffer>().UnregisterListener(this);
            }
        }
        
        private void writeTextToOutputWindowInMainThread(TextLoggedToOutputWindowEvent e)
        {
            if (_outputPaneRegistered)
                WriteTextToOutputWindow(e.Text);
            else
            {
                // Every buffered message publishes its own initialisation request, so three early
                // messages raise three requests.
                _preRegistrationMessages.Add(e.Text);
                EventRouter.Publish(new OutputWindowInitialisationRequestedEvent());
            }
        }

        public void WriteTextToOutputWindow(string text)
        {
            // The GUID in effect at the first successful lookup decides the pane; later calls
            // reuse the cached pane.
            if(_windowPane == null)
                _windowPane = ServiceLocator.Get<IOutputWindowPaneLoader>().GetOutputWindowPane(_outputPaneGuid);

            _windowPane?.OutputString(text);
        }

        public void SetOutputPaneGuid(Guid guid)
        {
            _outputPaneGuid = guid;
            // The flag is set before the flush so that events arriving from now on go straight to
            // the pane instead of into the buffer.
            _outputPaneRegistered = true;
            foreach (string preRegistrationMessage in _preRegistrationMessages)
                WriteTextToOutputWindow(preRegistrationMessage);

            _preRegistrationMessages.Clear();
        }

        protected override void handleLoggedChunk(LogDataChunk chunk)
        {
            // Nothing is written here. Publishing hands the text to the background subscriber set
            // up in the constructor.
            EventRouter.Publish(new TextLoggedToOutputWindowEvent(chunk.ToString()));
        }

        private class TextLoggedToOutputWindowEvent : RoutedEvent
        {
            private readonly string _text;

            public TextLoggedToOutputWindowEvent(string text)
            {
                _text = text;
            }

            public string Text => _text;

            /// <summary>
            /// For these events GetEventSummary returns null and LogDispatchMessages returns false.
            /// </summary>
            protected override string GetEventSummary()
            {
                return null;
            }

            public override bool LogDispatchMessages => false;
        }
    }
}
