/*
 * Resolves which build engine serves Rider: either a registered Visual Studio engine looked up by
 * major version, or a dotnet engine built on demand from the chosen executable. Parameters and
 * CheckIsAvailable both go through _GetActualBuildEngine. That method caches the dotnet engine
 * until a RiderBuildEngineChanged event replaces the configured engine, clears the cache and
 * requests a system reset.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler;
using nCrunch.Core.BuildSandbox;
using nCrunch.Core.Events;
using nCrunch.Core.PlatformTypes.DotNetCore;

namespace nCrunch.Core.BuildManagement
{
    public class RiderBuildEngine : IRegisteredBuildEngine
    {
        private RiderAbstractedBuildEngine _riderAbstractedBuildEngine;
        private DotNetBuildEngine _riderDotnetBuildEngine;

        public BuildSystemParameters Parameters => _GetActualBuildEngine().Parameters;

        public RiderBuildEngine(RiderAbstractedBuildEngine initialBuildEngine)
        {
            // A null or unset engine falls back to a Visual Studio engine with major version 17.
            if (initialBuildEngine == null || initialBuildEngine is RiderBuildEngineNotSet)
                _riderAbstractedBuildEngine = new RiderVisualStudioBuildEngine { MajorVersion = 17, MinorVersion = 0};
            else
                _riderAbstractedBuildEngine = initialBuildEngine;

            EventRouter.SubscribeTo<RiderBuildEngineChanged>(_OnRiderBuildEngineUpdated);
        }

        private void _OnRiderBuildEngineUpdated(RiderBuildEngineChanged riderBuildEngineChanged)
        {
            // A system reset is requested so that everything built with the old engine is rebuilt;
            // any dotnet engine already cached in _riderDotnetBuildEngine is discarded.
            _riderAbstractedBuildEngine = riderBuildEngineChanged.BuildEngine;
            _riderDotnetBuildEngine = null;
            EventRouter.Publish(new SystemResetRequiredEvent());
        }

        private IDEVersion _GetMatchingVisualStudioVersion()
        {
            // Only Visual Studio engines with a two-digit major version map by casting, so 17
            // becomes (IDEVersion)17. Every other engine, including any non-Visual-Studio one, is
            // treated as VisualStudio_15.
            if ((_riderAbstractedBuildEngine.MajorVersion >= 10) && (_riderAbstractedBuildEngine.MajorVersion < 100) &&
                _riderAbstractedBuildEngine is RiderVisualStudioBuildEngine)
            {
                return (IDEVersion)_riderAbstractedBuildEngine.MajorVersion;
            }

            return IDEVersion.VisualStudio_15;
        }

        private IRegisteredBuildEngine _GetActualBuildEngine()
        {
            // The dotnet path is taken both for the fallback and for a Visual Studio engine whose
            // major version is 15.
            if (_GetMatchingVisualStudioVersion() == IDEVersion.VisualStudio_15)
            {
                if (_riderDotnetBuildEngine != null)
                    return _riderDotnetBuildEngine;

                var dotNetProcessFrameworkResolver = new StaticBuildProcessFrameworkResolver(DotNetClassicFrameworkVersion.v4_6);
                var bindingRedirectsBuilder = new DotNetBindingRedirectBuilder(IDEVersion.VisualStudio_15, _riderAbstractedBuildEngine.ExePath.Directory);

                // Reading Major and Minor here requires ExePath to contain dotnet.exe, since
                // DotNetVersion is null otherwise. For example, an executable folder named 6.0.100
                // gives framework version 6.0.
                var reMBuildSandboxResolver = new DotNetGeneratedSandboxResolver(
                    IDEVersion.DotNetCore, null, bindingRedirectsBuilder,
                    new DotNetCoreFrameworkVersion($"{_riderAbstractedBuildEngine.DotNetVersion.Major}.{_riderAbstractedBuildEngine.DotNetVersion.Minor}"),
                    _riderAbstractedBuildEngine.ExePath);

                var remMsBuildSystemParameters = new BuildSystemParameters(IDEVersion.DotNetCore, dotNetProcessFrameworkResolver, "dotnet", "dotnet", "/usr/bin/", reMBuildSandboxResolver, _riderAbstractedBuildEngine.ExePath.Directory);
                _riderDotnetBuildEngine = new DotNetBuildEngine(remMsBuildSystemParameters);

                return _riderDotnetBuildEngine;
            }

            // Other versions come from the shared BuildEngines table and are not cached in this
            // instance.
            return BuildEngines.BuildEnginesByVisualStudioVersion[_GetMatchingVisualStudioVersion()];
        }

        public bool CheckIsAvailable()
        {
            return _GetActualBuildEngine().CheckIsAvailable();
        }
    }
}
