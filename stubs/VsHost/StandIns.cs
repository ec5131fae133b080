// Stand-ins for what Visual Studio itself provides to the add-in (see VsHost.cs): the tool window frames
// (ToolWindowPane/IVsWindowFrame), the OleMenuCommand factory, the DTE (solution events, the main window, the
// MSBuild project data of the loaded projects). The add-in's own classes do the rest.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.Events;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.Menu;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.UI;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace NCrunch.VsHost
{
	/// <summary>
	/// A tool window frame: a form holding the add-in's window, made once per window type (FindToolWindow(type, 0, true))
	/// and hidden rather than closed; showing and hiding it is passed on as CrunchToolWindowPane does.
	/// </summary>
	public class StandInWindowFrame : IVsWindowFrameWrapper
	{
		private static readonly Dictionary<Type, StandInWindowFrame> _frames = new Dictionary<Type, StandInWindowFrame>();

		public static StandInWindowFrame For<T>(Form mainWindow) where T : DockableWindow, new()
		{
			if (!_frames.TryGetValue(typeof(T), out var frame))
				_frames[typeof(T)] = frame = new StandInWindowFrame(new T(), mainWindow);
			return frame;
		}

		public static T Find<T>() where T : DockableWindow => _frames.TryGetValue(typeof(T), out var frame) ? (T) frame.Window : null;

		private StandInWindowFrame(DockableWindow window, Form mainWindow)
		{
			Window = window;
			Frame = new Form { Text = window.Caption ?? window.GetType().Name, Width = 900, Height = 500, Owner = mainWindow };
			window.Dock = DockStyle.Fill;
			Frame.Controls.Add(window);
			Frame.FormClosing += (sender, e) =>
			{
				e.Cancel = true;
				Frame.Hide();
				if (Window.IsOpenAccordingToDte)
					Window.OnCloseAccordingToDte();
			};
		}

		public DockableWindow Window { get; }
		public Form Frame { get; }

		public void Show()
		{
			Frame.Show();
			if (!Window.IsOpenAccordingToDte)
				Window.OnOpenAccordingToDte();
		}
	}

	/// <summary>
	/// OleMenuCommand's part the add-in uses: a text, and BeforeQueryStatus raised when the command's status is read.
	/// </summary>
	public class StandInMenuCommand : MenuCommand
	{
		public StandInMenuCommand(EventHandler handler, CommandID id) : base(handler, id)
		{
		}

		public event EventHandler BeforeQueryStatus;
		public string Text { get; set; }

		public override int OleStatus
		{
			get
			{
				BeforeQueryStatus?.Invoke(this, EventArgs.Empty);
				return base.OleStatus;
			}
		}
	}

	public class StandInMenuCommandFactory : IMenuCommandFactory
	{
		public MenuCommand Create(EventHandler e, CommandID id) => new StandInMenuCommand(e, id);

		public MenuCommand Create(EventHandler e, CommandID id, EventHandler beforeQueryStatusAction)
		{
			var menuCommand = new StandInMenuCommand(e, id);
			menuCommand.BeforeQueryStatus += beforeQueryStatusAction;
			return menuCommand;
		}

		public string GetText(MenuCommand command) => ((StandInMenuCommand) command).Text;
		public void SetText(MenuCommand menuCommand, string text) => ((StandInMenuCommand) menuCommand).Text = text;
	}

	/// <summary>
	/// The DTE's part: the main window, a solution opening with its projects, and the projects' build XML once the
	/// engine is enabled (as AutomationIntegrator reports them). Projects build with the installed dotnet SDK, as
	/// Visual Studio's MSBuild isn't here.
	/// </summary>
	public class StandInDte : IAutomationIntegratorShared
	{
		private readonly Form _mainWindow;
		private IntPtr _mainWindowHandle;
		private FilePath[] _projectFilePaths = new FilePath[0];

		public StandInDte(Form mainWindow)
		{
			_mainWindow = mainWindow;
		}

		public void Initialise()
		{
			_mainWindowHandle = _mainWindow.Handle;
			ServiceLocator.Instance.AddInstance<IAutomationIntegratorShared>(this);
			new ProjectXmlWatcher().SubscribeToEvents();
			((UIMessageDispatcher) ServiceLocator.Get<IUIMessageDispatcher>()).HookMessageQueue();

			EventRouter.SubscribeTo<SystemEnabledEvent>(e => IsSystemEnabled = true);
			EventRouter.SubscribeTo<SystemDisabledEvent>(e => IsSystemEnabled = false);
			EventRouter.SubscribeTo<EngineEnabledEvent>(e => engineEnabled());
			EventRouter.SubscribeTo<JumpToDocumentRequestedEvent>(e => JumpToDocument(e.DocumentFilePath));
		}

		/// <summary>
		/// The DTE gives each project's full path in the platform's form (Project.FullName), whatever separator the
		/// solution file uses.
		/// </summary>
		public void OpenSolution(FilePath solutionFilePath)
		{
			_projectFilePaths = File.ReadAllLines(solutionFilePath.AbsolutePath)
				.Where(line => line.StartsWith("Project(\""))
				.Select(line => FilePath.FromAbsoluteOrRelativePath(line.Split(',')[1].Trim(' ', '"').Replace('\\', Path.DirectorySeparatorChar), solutionFilePath.Directory))
				.Where(projectFilePath => projectFilePath.Exists())
				.ToArray();
			EventRouter.Publish(new DteSolutionOpenedEvent(solutionFilePath, _projectFilePaths));
		}

		private void engineEnabled()
		{
			EventRouter.Publish(new DteInitialOpenDocumentContentAvailableEvent(new Dictionary<FilePath, string>()));
			var buildEngineId = new BuildEngineId(DotNetCoreSdkDirectory.GetHighestDotNetSdkVersion());
			new ProjectXmlBulkLoader(ServiceLocator.Get<IMSBuildProjectDataProxy>(), ServiceLocator.Get<IPackageServiceProvider>().IdeDescriptor, buildEngineId)
				.LoadXmlForProjects(_projectFilePaths);
		}

		public void JumpToDocument(FilePath documentFilePath)
		{
			Logger.LogLine("DTE stand-in: open document " + documentFilePath);
		}

		public bool IsSystemEnabled { get; private set; }

		public IntPtr GetMainWindowHandle() => _mainWindowHandle;
	}

	/// <summary>
	/// The project data Visual Studio's MSBuild gives: here the project file as it is on disk.
	/// </summary>
	public class StandInProjectDataProxy : IMSBuildProjectDataProxy
	{
		public void GetBuildXmlForProjectASync(FilePath projectFilePath, Action<FilePath, BuildXml> callback)
		{
			callback(projectFilePath, new BuildXml(projectFilePath.ReadContentAsString(Encoding.UTF8)));
		}

		public DateTime? GetTimeLastChangedForProject(FilePath projectFilePath) => File.GetLastWriteTimeUtc(projectFilePath.AbsolutePath);

		public bool TrySubscribeToChangeEvent(FilePath projectFilePath) => false;
		public bool TryUnsubscribeFromChangeEvent(FilePath projectFilePath) => false;
		public Action<FilePath> ChangeEventHandler { get; set; }

		public void UnsubscribeFromAllChangeEvents()
		{
		}
	}

	/// <summary>
	/// The DTE's debugger: there is none here, so every request is refused (the add-in logs the refusal).
	/// </summary>
	public class StandInDebugger : IVsIntegrationDebugger
	{
		public void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber) => throw new NotSupportedException("No debugger in the stand-in host");
		public void AttachToProcess(int processId, Guid? debugEngine) => throw new NotSupportedException("No debugger in the stand-in host");
		public void DetachFromProcess(int processId) => throw new NotSupportedException("No debugger in the stand-in host");
	}
}
