using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.VSAddIn.Menu;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.StatusIndicator;
using nCrunch.VSIntegration2010;
using Xunit;

namespace nCrunch.Tests.VSIntegration
{
    /// <summary>
    /// The VS 2010-2019 package's start, with the Visual Studio services it asks for supplied by stand-ins in the
    /// package's own service container. Under Mono it runs up to the WPF editor integration (no WPF here); the rest of
    /// the service registration and the tool window panes run as in Visual Studio.
    /// </summary>
    [Collection("ServiceLocator")]
    public class CrunchPackageTests : IDisposable
    {
        /// <summary>
        /// IVsPackage.SetSite calls Initialize in Visual Studio; SetSite itself needs WPF (ThreadHelper), so the host
        /// calls Initialize directly.
        /// </summary>
        private class HostedCrunchPackage : CrunchPackage
        {
            public void Start() => Initialize();
        }

        /// <summary>
        /// A Visual Studio service: answers every call with S_OK (or the default value) and keeps the calls.
        /// </summary>
        private class VsServiceStandIn : RealProxy
        {
            public readonly List<IMethodCallMessage> Calls = new List<IMethodCallMessage>();

            public VsServiceStandIn(Type serviceInterface) : base(serviceInterface)
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage) msg;
                Calls.Add(call);
                var method = (MethodInfo) call.MethodBase;
                var result = method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
                var args = method.GetParameters().Select((p, i) => p.IsOut && p.ParameterType.GetElementType().IsValueType ? Activator.CreateInstance(p.ParameterType.GetElementType()) : call.Args[i]).ToArray();
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
        }

        public CrunchPackageTests()
        {
            ServiceLocator.Reset();
        }

        public void Dispose()
        {
            ServiceLocator.Reset();
        }

        [Fact]
        public void PackageStartRegistersTheAddInsServicesAndItsPanesHostTheAddInsWindows()
        {
            var buildManager = new VsServiceStandIn(typeof(IVsSolutionBuildManager));
            var package = new HostedCrunchPackage();
            ((IServiceContainer) package).AddService(typeof(IVsSolutionBuildManager), buildManager.GetTransparentProxy());
            ((IServiceContainer) package).AddService(typeof(SDTE), new VsServiceStandIn(typeof(DTE2)).GetTransparentProxy());

            var stop = Record.Exception(() => package.Start());
            Assert.Contains("PresentationFramework", stop?.Message ?? "(the start did not reach the WPF editor integration)");

            Assert.IsType<UIScaling>(ServiceLocator.Get<IUIScaling>());
            Assert.IsType<VsMenuCommandFactory>(ServiceLocator.Get<IMenuCommandFactory>());
            Assert.IsType<AddInMenu>(ServiceLocator.Get<IVsMenu>());
            Assert.Equal("NCrunch", ServiceLocator.Get<CommandsMenuStructure>().MainMenu.MenuTextWithoutAmpersand);
            Assert.Same(package, ServiceLocator.Get<IPackageServiceProvider>());
            Assert.Same(package, ServiceLocator.Get<IVsPackageServiceProvider>());
            Assert.IsType<VsIntegrationDebugger>(ServiceLocator.Get<IVsIntegrationDebugger>());
            var advise = buildManager.Calls.Single(c => c.MethodName == nameof(IVsSolutionBuildManager.AdviseUpdateSolutionEvents));
            Assert.Same(ServiceLocator.Get<VsBuildMonitor>(), advise.Args[0]);

            // What WpfServiceInitialiser goes on with after its WPF registrations
            VsServiceInitialiser.InitialiseServiceLocator(true, package.IdeVersion);
            Assert.IsType<PackageIntegrator>(ServiceLocator.Get<IPackageIntegrator>());
            Assert.Same(ServiceLocator.Get<IAutomationIntegrator>(), ServiceLocator.Get<IAutomationIntegratorShared>());
            Assert.IsType<PopupShower>(ServiceLocator.Get<IPopupShower>());
            Assert.NotNull(ServiceLocator.Get<ClientSettings>());

            var pane = new StatusIndicatorToolWindowPane();
            var window = Assert.IsType<StatusIndicatorWindow>(pane.Window);
            Assert.Equal(window.Caption, pane.Caption);
            pane.OnShow((int) __FRAMESHOW.FRAMESHOW_WinShown);
            Assert.True(window.IsOpenAccordingToDte);
            pane.OnShow((int) __FRAMESHOW.FRAMESHOW_WinHidden);
            Assert.False(window.IsOpenAccordingToDte);
        }
    }
}
