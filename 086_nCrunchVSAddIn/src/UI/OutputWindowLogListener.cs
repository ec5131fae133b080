/*
 * Sends log text to a Visual Studio output window pane while the LogToOutputWindow client setting
 * is on. While that setting is on, the listener stays registered with the shared-memory log
 * buffer. Each logged chunk is republished as a private routed event that is handled on a
 * background thread. Until SetOutputPaneGuid is called, incoming text is queued, and each queued
 * message publishes a request to initialise the output window. That call then sets the pane id and
 * flushes the queue in order, and later text goes straight to the pane.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Client.Settings;
using nCrunch.Core;
using nCrunch.Core.Logging;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI
{
	public class OutputWindowLogListener : CoreLogListener
	{
		private Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane outputPane;
		/// <summary>
		/// Read only while outputPane is still null, so the id in effect at the first successful
		/// lookup decides which pane is used.
		/// </summary>
		private Guid outputGuid = Microsoft.VisualStudio.VSConstants.GUID_OutWindowGeneralPane;
		private bool? outputEnabled;

		private List<string> logMessageBuffer = new List<string>();
		private bool outputPaneRegistered;
		private bool outputPaneLoaded;
		private bool listenerRegistered;

		public OutputWindowLogListener()
		{
			EventRouter.SubscribeTo<ClientLogEvent>(handleClientData, EventSubscriptionThread.Background);
			EventRouter.SubscribeTo<SettingValueChangedEvent>(handleSettingValueChanged, settingName: ClientSettings.LogToOutputWindowSetting);

			handleSettingChange(ServiceLocator.Get<ClientSettings>().LogToOutputWindow.Get<bool>());
		}

		private void handleSettingChange(bool newSettingValue)
		{
			// Acts only when the value changes, so repeated notifications never register or
			// unregister the listener twice.
			if (listenerRegistered != newSettingValue)
			{
				listenerRegistered = newSettingValue;
				if (listenerRegistered)
					ServiceLocator.Get<SharedMemoryLogBuffer>().RegisterListener(this);
				else
					ServiceLocator.Get<SharedMemoryLogBuffer>().UnregisterListener(this);
			}
		}

		private void handleClientData(ClientLogEvent e)
		{
			if (outputPaneLoaded)
			{
				WriteTextToOutputWindow(e.Text);
			}
			else
			{
				logMessageBuffer.Add(e.Text);
				EventRouter.Publish(new OutputWindowInitialisationRequestedEvent());
			}
		}

		public void WriteTextToOutputWindow(string text)
		{
			if (outputPane == null)
				outputPane = ServiceLocator.Get<IOutputWindowPaneLoader>().GetOutputWindowPane(outputGuid);

			// If the loader returns no pane, the text is dropped and the lookup is tried again on
			// the next write.
			if (outputPane != null)
				outputPane.OutputString(text);
		}

		public void SetOutputPaneGuid(Guid guid)
		{
			outputGuid = guid;
			outputPaneLoaded = true;

			foreach (var message in logMessageBuffer)
				WriteTextToOutputWindow(message);
			logMessageBuffer.Clear();
		}

		protected override void handleLoggedChunk(LogDataChunk chunk)
		{
			EventRouter.Publish(new ClientLogEvent(chunk.ToString()));
		}

		private void handleSettingValueChanged(SettingValueChangedEvent e)
		{
			handleSettingChange(ServiceLocator.Get<ClientSettings>().LogToOutputWindow.Get<bool>());
		}

		private sealed class ClientLogEvent : RoutedEvent
		{
			private readonly string text;

			public ClientLogEvent(string text)
			{
				this.text = text;
			}

			public string Text
			{
				get { return text; }
			}

			protected override string GetEventSummary()
			{
				return null;
			}

			public override bool LogDispatchMessages
			{
				get { return false; }
			}
		}
	}
}
