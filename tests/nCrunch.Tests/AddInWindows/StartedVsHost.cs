using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.MCP;
using nCrunch.Client.UI;
using nCrunch.Common.EventPiping;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Tests.ConsoleTool;
using nCrunch.Tests.GridNode;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using nCrunch.VSAddIn.UI.TestTree;
using NCrunch.VsHost;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    [CollectionDefinition("VsHost")]
    public class VsHostCollection : ICollectionFixture<StartedVsHost>
    {
    }

    /// <summary>
    /// The stand-in Visual Studio host started once on its own UI thread (as bin/NCrunch.VsHost.exe starts it) with a
    /// copy of the sample solution open, the Tests window open and the engine's first run on the sample finished.
    /// The product's own files are taken from bin/ (its install directory), as the package takes them from its own.
    /// </summary>
    public sealed class StartedVsHost : IDisposable
    {
        private readonly ConsoleDirectory _directory = new ConsoleDirectory();
        private readonly Thread _uiThread;

        private class InstallDirectory : IWorkingDirectory
        {
            public DirectoryPath Value => DirectoryPath.FromAbsolutePath(GridNodeProcess.BinDirectory);
        }

        public StartedVsHost()
        {
            var solution = Path.Combine(_directory.CopySample("Sample"), "Sample.sln");
            Environment.SetEnvironmentVariable("NCrunchTestMode", "1");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _directory.RegistryDirectory);
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");

            var started = new ManualResetEvent(false);
            Exception startFailure = null;
            _uiThread = new Thread(() =>
            {
                try
                {
                    ServiceLocator.Reset();
                    // Tests before this one may have left the router dispatching to their own threads.
                    EventRouter.ResetMessageDispatchers();
                    Host = new VsHost();
                    Host.Initialise();
                    ServiceLocator.Instance.AddInstance<IWorkingDirectory>(new InstallDirectory());
                    EventRouter.SubscribeTo<EngineWorkCompletedEvent>(e => Interlocked.Increment(ref _engineWorkCompleted));
                    Host.OpenSolution(FilePath.FromAbsolutePath(solution));
                    Host.MainWindow.Shown += (sender, e) => started.Set();
                    Host.MainWindow.Show();
                }
                catch (Exception e)
                {
                    startFailure = e;
                    started.Set();
                    return;
                }
                Application.Run(Host.MainWindow);
            });
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.IsBackground = true;
            _uiThread.Start();
            try
            {
                started.WaitOne(TimeSpan.FromSeconds(60));
                if (startFailure != null)
                    throw startFailure;

                OnUI(() => ServiceLocator.Get<IMainMenu>().GetMenuOption<ResultsToolWindowMenuOption>().OnOptionSelected(null, EventArgs.Empty));
                WaitFor(() => TestRows().Any(row => row.Name == "FailsOnPurpose" && row.Test.Status == ModelTestStatus.Fail), 180);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private int _engineWorkCompleted;

        public VsHost Host { get; private set; }

        /// <summary>
        /// Does the action and waits for the engine to finish the work it started.
        /// </summary>
        public void WaitForEngineWork(Action action)
        {
            var completed = _engineWorkCompleted;
            action();
            WaitFor(() => _engineWorkCompleted > completed);
        }

        public TestRow[] TestRows() => OnUI(() => StandInWindowFrame.Find<TestsWindow>()?.TestTree.Rows?.AllRows.OfType<TestRow>().ToArray() ?? new TestRow[0]);

        /// <summary>
        /// The main menu's command for the option, as Visual Studio finds it in the package's menu command service.
        /// </summary>
        public MenuCommand Command<TOption>() where TOption : IMainMenuOption => OnUI(() => Host.MenuCommandService.FindCommand(ServiceLocator.Get<IMainMenu>().GetMenuOption<TOption>().CommandID));

        /// <summary>
        /// Clicks the command: a window it opens modally stays open until closed (see OpenForm).
        /// </summary>
        public void Click<TOption>() where TOption : IMainMenuOption
        {
            var command = Command<TOption>();
            Host.MainWindow.BeginInvoke(() => command.Invoke());
        }

        /// <summary>
        /// Waits for a form of the type (by name: some are internal) to be open and returns it.
        /// </summary>
        public Form OpenForm(string typeName)
        {
            WaitFor(() => Application.OpenForms.Cast<Form>().Any(form => form.Visible && form.GetType().Name == typeName));
            return OnUI(() => Application.OpenForms.Cast<Form>().First(form => form.Visible && form.GetType().Name == typeName));
        }

        /// <summary>
        /// The control of the form with the name it's given in its designer.
        /// </summary>
        public static T Find<T>(Control parent, string name) where T : Control => parent.Controls.Find(name, true).OfType<T>().Single();

        public void OnUI(Action action) => OnUI(() =>
        {
            action();
            return true;
        });

        /// <summary>
        /// Runs on the UI thread; a UI thread that doesn't answer within a minute fails the test.
        /// </summary>
        public T OnUI<T>(Func<T> function)
        {
            if (!Host.MainWindow.InvokeRequired)
                return function();
            var result = default(T);
            Exception failure = null;
            var done = new ManualResetEvent(false);
            Host.MainWindow.BeginInvoke((Action) (() =>
            {
                try
                {
                    result = function();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                done.Set();
            }));
            Assert.True(done.WaitOne(TimeSpan.FromMinutes(1)), "The UI thread didn't answer");
            if (failure != null)
                throw new TargetInvocationException(failure);
            return result;
        }

        /// <summary>
        /// Waits up to a minute for the condition (read on the UI thread).
        /// </summary>
        public void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!OnUI(condition))
            {
                Assert.True(DateTime.Now < until, "Timed out waiting for the add-in");
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// The screen (Xvfb's) with the form in front, saved to $TMPDIR/addin-windows/name.png to be looked at; skipped
        /// where ImageMagick's import isn't installed.
        /// </summary>
        public void Screenshot(Form form, string name)
        {
            OnUI(() => form.Activate());
            Thread.Sleep(1000);
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "addin-windows")).FullName;
            try
            {
                using (var import = Process.Start(new ProcessStartInfo("import", "-window root \"" + Path.Combine(directory, name + ".png") + "\"") { UseShellExecute = false }))
                    import.WaitForExit(30000);
            }
            catch (Win32Exception)
            {
            }
        }

        public void Dispose()
        {
            try
            {
                if (Host == null)
                    return;
                OnUI(() => Application.ExitThread());
                _uiThread.Join(TimeSpan.FromSeconds(30));
                Host.Terminate();
            }
            finally
            {
                _directory.Dispose();
                Environment.SetEnvironmentVariable("MONO_IOMAP", null);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                // The host marks this process as an IDE-hosted MCP session; processes the later tests start mustn't inherit it.
                Environment.SetEnvironmentVariable(McpIdeHostedEnvironment.IdeHostedMcpEnabledEnvironmentVariableName, null);
                Environment.SetEnvironmentVariable(McpIdeHostedEnvironment.MasterProcessIdEnvironmentVariableName, null);
                ServiceLocator.Reset();
                EventRouter.ResetMessageDispatchers();
            }
        }
    }
}
