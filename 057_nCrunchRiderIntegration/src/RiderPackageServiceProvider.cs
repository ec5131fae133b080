/*
 * Describes the host IDE as Rider to code shared with the Visual Studio integration. It supplies
 * fixed IDE identity values, a solution that never reports building, one menu command service
 * created with the provider, and tool window factories that return a wrapper carrying the window
 * caption.
 */
using System.ComponentModel.Design;
using nCrunch.Common;
using nCrunch.Client;
using nCrunch.RiderIntegration.Menu;

namespace nCrunch.RiderIntegration
{
	public class RiderPackageServiceProvider : IPackageServiceProvider
	{
		private readonly RiderMenuCommandService _commandService;
		
		public RiderPackageServiceProvider()
		{
			_commandService = new RiderMenuCommandService();
		}
		public IDEVersion IdeVersion => IDEVersion.RIDER;

		/// <summary>
		/// A new descriptor is built on each read.
		/// </summary>
		public IDEDescriptor IdeDescriptor => new IDEDescriptor(IdeVersion, false);

		public string VisualStudioVersionString => "RIDER";

		public bool IsSolutionBuilding => false;

		public IMenuCommandService MenuCommandService => _commandService;
		
		/// <summary>
		/// Each call creates a separate wrapper; nothing here caches or reuses windows.
		/// </summary>
		public IVsWindowFrameWrapper CreateResultsToolWindow() => new RiderWindowFrameWrapper("NCrunch Tests");

		public IVsWindowFrameWrapper CreateMetricsToolWindow() => new RiderWindowFrameWrapper("NCrunch Metrics");

		public IVsWindowFrameWrapper CreateProcessingQueueToolWindow() => new RiderWindowFrameWrapper("NCrunch Processing Queue");

		public IVsWindowFrameWrapper CreateComponentConfigToolWindow() => new RiderWindowFrameWrapper("NCrunch Configuration");

		public IVsWindowFrameWrapper CreateStatusIndicatorToolWindow() => new RiderWindowFrameWrapper("Status Indicator Window");

		public IVsWindowFrameWrapper CreateGridManagementToolWindow() => new RiderWindowFrameWrapper("NCrunch Distributed Processing");

		public IVsWindowFrameWrapper CreateHotSpotsWindow() => new RiderWindowFrameWrapper("NCrunch Hotspots");

		public IVsWindowFrameWrapper CreateRdiStorageInspectorWindow() => new RiderWindowFrameWrapper("NCrunch RDI Storage Management");
	}
}
