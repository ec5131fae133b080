/*
 * Keeps a map from build engine id to a registered MSBuild engine and resolves a requested id to a
 * BuildSystem, using other engines when the exact one is absent. Engines enter through
 * AddRegisteredBuildEngine, directly or via AddAllBuildEngines, and those failing CheckIsAvailable
 * are stored as UnavailableBuildEngine placeholders that both lookup paths treat as absent.
 * GetBuildSystemById sends Visual Studio ids to an IDE version search and other ids to a dotnet
 * SDK search, each falling back to the other kind before throwing BuildEngineNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Compiler;

namespace nCrunch.Core.BuildManagement
{
	public class MSBuildEngineRegistry
	{
		/// <summary>
		/// Keyed by each engine's Parameters.BuildEngineId; a key can map to an
		/// UnavailableBuildEngine placeholder rather than a usable engine.
		/// </summary>
		private readonly IDictionary<BuildEngineId, IRegisteredBuildEngine> _loadedBuildEngines;

		public MSBuildEngineRegistry(IRegisteredBuildEngine[] loadedBuildEngines = null)
		{
			if (loadedBuildEngines == null)
            {
                _loadedBuildEngines = new Dictionary<BuildEngineId, IRegisteredBuildEngine>();
                return;
			}

			// ToDictionary throws ArgumentException if two engines share a BuildEngineId, whereas
			// AddRegisteredBuildEngine overwrites the earlier entry.
			_loadedBuildEngines = loadedBuildEngines.ToDictionary(x => x.Parameters.BuildEngineId, x => x);
		}

		public IDEVersion? GetHighestSupportedVSVersion()
		{
			// Deferred query: it is enumerated by both Any and Max, so CheckIsAvailable runs again
			// on each pass.
			var loadedVsBuildEngines = _loadedBuildEngines.Where(k => k.Key.IsVsBuildSystem && k.Value.CheckIsAvailable());
            if (!loadedVsBuildEngines.Any())
				return null;

			// IdeVersion.Value assumes every VS build system id carries an IDE version; Max picks
			// the newest enum value among available engines.
			return loadedVsBuildEngines.Select(k => k.Key.IdeVersion.Value).Max();
		}

		public BuildSystem GetBuildSystemById(BuildEngineId buildEngineId)
		{
			if (buildEngineId.IsVsBuildSystem)
				return getVsBuildSystem(buildEngineId);

            return getDotnetBuildSystem(buildEngineId);
		}

		private BuildSystem getDotnetBuildSystem(BuildEngineId requestedBuildEngineId)
		{
			var buildEngine = _loadedBuildEngines.TryGet(requestedBuildEngineId);
			// A placeholder for an engine that failed its availability check counts as no match,
			// so the SDK search below runs instead.
			if (buildEngine is UnavailableBuildEngine)
				buildEngine = null;
			if (buildEngine == null)
			{
				var requestedSdkVersion = new DotNetCoreSdkVersion(requestedBuildEngineId.GetDotNetBuildVersion());
				var dotNetBuildEngines = _loadedBuildEngines.Values.OfType<DotNetBuildEngine>();
				// Picks the oldest SDK strictly newer than the requested one; e.g. requesting 5.0
				// with 3.1, 6.0 and 7.0 loaded yields 6.0.
				buildEngine = dotNetBuildEngines.Where(e => e.SdkVersion.CompareTo(requestedSdkVersion) > 0).OrderBy(x => x.SdkVersion).FirstOrDefault();

				if(buildEngine == null)
				{
					//No suitable build engine found, select highest build engine available
					buildEngine = dotNetBuildEngines.OrderByDescending(x => x.SdkVersion).FirstOrDefault();
				}
			}

			// Reached only when no DotNetBuildEngine is loaded at all, so a Visual Studio engine
			// is tried instead.
			if (buildEngine == null)
			{
				//First check if we have a version of VS available
				var highestSupportedVsVersion = GetHighestSupportedVSVersion();
				if (highestSupportedVsVersion.HasValue)
				{
					var vsBuildSystem = getVsBuildSystem(new BuildEngineId(highestSupportedVsVersion.Value));
					if (vsBuildSystem != null)
						buildEngine = _loadedBuildEngines.TryGet(vsBuildSystem.BuildParameters.BuildEngineId);
				}
			}

			if (buildEngine == null)
			{
				throw new BuildEngineNotFoundException("Unable to find a usable version of dotnet's MSBuild.dll on this machine.  Please install the dotnet SDK or Visual Studio.");
			}
			// The requested name is kept alongside the chosen engine's name, and the two differ
			// whenever a fallback was taken.
			return new BuildSystem(buildEngine.Parameters, requestedBuildEngineId.GetName(), buildEngine.Parameters.BuildEngineId.GetName());
		}

        private BuildSystem getVsBuildSystem(BuildEngineId buildEngineId)
		{
			var requestedIdeVersion = buildEngineId.IdeVersion.Value;

			// Enum.GetValues returns members ordered by underlying value, so this is an ascending
			// list of IDE versions below 100.
			var sortedVersions = Enum.GetValues(typeof(IDEVersion)).Cast<int>().Where(i => i < 100).ToList();

			var searchVersions = new List<IDEVersion>(sortedVersions.Count * 2);
			// IndexOf gives -1 for a version not in the list; the first loop then starts at 0 and
			// the second never runs, giving a plain ascending search.
			var requestedIdeVersionIndex = sortedVersions.IndexOf((int)requestedIdeVersion);

			//Look for build engines with higher versions
			for(var i = Math.Max(requestedIdeVersionIndex, 0); i < sortedVersions.Count; i++)
				searchVersions.Add((IDEVersion)sortedVersions[i]);

			// Look for build engines with lower versions
			for (var i = requestedIdeVersionIndex - 1; i >= 0; i--)
				searchVersions.Add((IDEVersion)sortedVersions[i]);

			// Search order is the requested version, then newer ones ascending, then older ones
			// descending; e.g. with four versions and the third requested, the order is 3, 4, 2,
			// 1.
			foreach (var ideVersion in searchVersions)
			{
				var engine = _loadedBuildEngines.TryGet(new BuildEngineId(ideVersion));

				if (engine == null)
					continue;

				if (engine is UnavailableBuildEngine)
					continue;

                return new BuildSystem(engine.Parameters, buildEngineId.GetName(), engine.Parameters.BuildEngineId.GetName());
			}

			// As a last resort attempt to find a dotnet SDK build engine
			var buildEngine = _loadedBuildEngines.Values.OfType<DotNetBuildEngine>().OrderByDescending(x => x.SdkVersion).FirstOrDefault();
			if(buildEngine != null)
			    return new BuildSystem(buildEngine.Parameters, buildEngineId.GetName(), buildEngine.Parameters.BuildEngineId.GetName());

            throw new BuildEngineNotFoundException("Unable to find a usable version of MSBuild on this machine.  Please install Visual Studio or the dotnet SDK.");
        }

		public MSBuildEngineRegistry AddAllBuildEngines()
        {
            foreach (IRegisteredBuildEngine engine in BuildEngines.GetAllInstalledBuildEngines().Values)
            {
                AddRegisteredBuildEngine(engine);
            }
            return this;
		}

		public MSBuildEngineRegistry AddRegisteredBuildEngine(IRegisteredBuildEngine engine)
        {
            // Unavailable engines are still recorded as placeholders, so their id is known but
            // never resolved; a later registration with the same id replaces the earlier entry.
            if (!engine.CheckIsAvailable())
            {
                _loadedBuildEngines[engine.Parameters.BuildEngineId] = new UnavailableBuildEngine(engine.Parameters);
                return this;
            }
            _loadedBuildEngines[engine.Parameters.BuildEngineId] = engine;
            return this;
		}
	}
}
