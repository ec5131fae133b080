/*
 * Adapts delegates supplied by the hosting package to the package service provider contract.
 * Almost every member simply invokes a matching public callback field, so the host must assign
 * each callback before the member that uses it is called. The standard IServiceProvider lookup is
 * routed to local service lookup. VsWindowFrameWrapper lets callers show a native window frame
 * without depending on its full interface.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.VSAddIn;
using JetBrains.Annotations;

namespace nCrunch.VSIntegration2022
{
	public class VsPackageServiceProvider : IVsPackageServiceProvider, IServiceProvider
	{
		/// <summary>
		/// These callbacks are public and marked NotNull, but nothing here assigns them. Calling a
		/// member whose callback is still unset throws NullReferenceException.
		/// </summary>
		[NotNull]
		public Func<IVsWindowFrameWrapper> CallbackCreateComponentConfigToolWindow;

        [NotNull]
        public Func<IVsWindowFrameWrapper> CallbackCreateGridManagementToolWindow;

        [NotNull]
        public Func<IVsWindowFrameWrapper> CallbackCreateMetricsToolWindow;

        [NotNull]
        public Func<IVsWindowFrameWrapper> CallbackCreateStorageInspectorWindow;

        [NotNull]
        public Func<IVsWindowFrameWrapper> CallbackCreateProcessingQueueToolWindow;

        [NotNull]
        public Func<IVsWindowFrameWrapper> CallbackCreateResultsToolWindow;

        [NotNull]
        public Func<IVsWindowFrameWrapper> CallbackCreateStatusIndicatorToolWindow;

        [NotNull]
        public Func<IVsWindowFrameWrapper> CallbackCreateHotSpotsWindow;

        /// <summary>
        /// The host decides what separates global from local lookup; this class only forwards the
        /// requested type.
        /// </summary>
        [NotNull]
        public Func<Type, Object> CallbackGetServiceGlobal;

		[NotNull]
		public Func<Type, Object> CallbackGetServiceLocal;

        [NotNull]
		public Func<IVsTextView, Object> CallbackGetWpfTextView;

        [NotNull]
        public Func<Microsoft.VisualStudio.Text.Editor.IWpfTextView, Object> CallbackGetOutliningManager;

        [NotNull]
		public Func<Boolean> CallbackIsSolutionBuilding;

        [NotNull]
		public Func<IDEVersion> CallbackVisualStudioVersion;

		[NotNull]
		public Func<String> CallbackVisualStudioVersionString;

        /// <summary>
        /// The version and version string are fetched through their callbacks on every access,
        /// never cached, so they reflect whatever the host returns at that moment.
        /// </summary>
        public IDEVersion IdeVersion => CallbackVisualStudioVersion();

        /// <summary>
        /// IdeDescriptor is the only value this class stores itself; whoever configures the package
        /// sets it.
        /// </summary>
        public IDEDescriptor IdeDescriptor { get; set; }

        public String VisualStudioVersionString => CallbackVisualStudioVersionString();

        public Boolean IsSolutionBuilding => CallbackIsSolutionBuilding();

        /// <summary>
        /// This property resolves the provider registered in ServiceLocator, which need not be this
        /// instance, unlike GetMenuCommandService. The cast to the concrete MenuCommandService
        /// throws InvalidCastException if that lookup returns another IMenuCommandService
        /// implementation, and yields null if the lookup returns null.
        /// </summary>
        public IMenuCommandService MenuCommandService => (MenuCommandService) ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceLocal( typeof( IMenuCommandService ));

        /// <summary>
        /// Uses this instance's own local callback, with the same concrete-type cast rules as the
        /// property above.
        /// </summary>
        public MenuCommandService GetMenuCommandService()
		{
			return (MenuCommandService)GetServiceLocal(typeof(IMenuCommandService));
		}

		public Object GetServiceGlobal( Type serviceType )
		{
			return CallbackGetServiceGlobal(serviceType);
		}

		public Object GetServiceLocal( Type serviceType )
		{
			return CallbackGetServiceLocal(serviceType);
		}

		public IVsWindowFrameWrapper CreateResultsToolWindow()
		{
			return CallbackCreateResultsToolWindow();
		}

		public IVsWindowFrameWrapper CreateMetricsToolWindow()
		{
			return CallbackCreateMetricsToolWindow();
		}

		public IVsWindowFrameWrapper CreateProcessingQueueToolWindow()
		{
			return CallbackCreateProcessingQueueToolWindow();
		}

		public IVsWindowFrameWrapper CreateComponentConfigToolWindow()
		{
			return CallbackCreateComponentConfigToolWindow();
		}

		public IVsWindowFrameWrapper CreateStatusIndicatorToolWindow()
		{
			return CallbackCreateStatusIndicatorToolWindow();
		}

		public IVsWindowFrameWrapper CreateGridManagementToolWindow()
		{
			return CallbackCreateGridManagementToolWindow();
		}

		/// <summary>
		/// Backed by CallbackCreateStorageInspectorWindow, whose name differs from this method's.
		/// </summary>
		public IVsWindowFrameWrapper CreateRdiStorageInspectorWindow()
		{
			return CallbackCreateStorageInspectorWindow();
		}

        /// <summary>
        /// The returned object's concrete type depends entirely on the host's callback, so callers
        /// must cast it themselves.
        /// </summary>
        public Object GetWpfTextView( IVsTextView textView )
        {
            return CallbackGetWpfTextView( textView );
        }

        public Object GetOutliningManager( Microsoft.VisualStudio.Text.Editor.IWpfTextView wpfTextView )
        {
            return CallbackGetOutliningManager( wpfTextView );
        }

		public IVsWindowFrameWrapper CreateHotSpotsWindow()
		{
			return CallbackCreateHotSpotsWindow();
		}

        /// <summary>
        /// Code that reaches this class through the standard IServiceProvider interface only ever
        /// gets local lookup, never the global callback.
        /// </summary>
        public Object GetService(Type serviceType)
        {
            return GetServiceLocal(serviceType);
        }
    }

	/// <summary>
	/// Holds a native frame so that callers depending on IVsWindowFrameWrapper see only Show.
	/// </summary>
	public class VsWindowFrameWrapper : IVsWindowFrameWrapper
	{
		private readonly IVsWindowFrame _paneFrame;

		public VsWindowFrameWrapper( IVsWindowFrame paneFrame )
		{
			_paneFrame = paneFrame;
		}

		public void Show()
		{
			_paneFrame.Show();
		}
	}
}
