using System.Text;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using NCrunch.TaskRunner;
using nCrunch.Client;
namespace nCrunch.Rider.EngineHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Must run first so assembly resolution works for everything below.
            RiderTaskRunnerProgram.HookUpResolver();

            var uiMessageDispatcher = new UIMessageDispatcher();
            ServiceLocator.Instance.AddInstance<IUIMessageDispatcher>(uiMessageDispatcher);

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
#endif

            // Hooked before MainEntry so UI messages raised during task setup are dispatched.
            uiMessageDispatcher.HookMessageQueue();

            // Makes legacy code page encodings available, which .NET 8 does not provide by
            // default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            RiderTaskRunnerProgram.MainEntry(args);

            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            // Runs the message loop with no form; it keeps the process alive until the owner
            // watcher calls Environment.Exit.
            System.Windows.Forms.Application.Run();
        }
    }
}
