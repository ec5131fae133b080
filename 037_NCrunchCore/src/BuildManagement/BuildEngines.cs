/*
 * Builds and caches a table that maps build engine identifiers to registered build engines. The
 * table holds fixed entries for Visual Studio versions 2010 through 2026, plus one entry for each
 * installed .NET SDK directory that contains MSBuild.dll. On the first call,
 * GetAllInstalledBuildEngines fills the fixed entries, then registerDotNetBuildEngines appends the
 * SDK entries. The finished dictionary is stored in a static field, and every later call returns
 * that same instance. The MSBuild 14 binding-redirect fragment is used only by the VS2015 sandbox
 * resolver.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.BuildSandbox;
using nCrunch.Core.PlatformTypes.DotNetCore;

namespace nCrunch.Core.BuildManagement;

public static class BuildEngines
{
    /// <summary>
    /// This field stays null until a first call completes. After that, the same dictionary instance
    /// is handed to every caller, so SDKs installed later in the process lifetime do not appear,
    /// and changes a caller makes to the returned dictionary are seen by everyone.
    /// </summary>
    private static IDictionary<BuildEngineId, IRegisteredBuildEngine> _allInstalledBuildEngines;

    private const string _msbuild14BindingRedirections =
        @"  <assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">
    <dependentAssembly>
      <assemblyIdentity name=""Microsoft.Build.Framework"" publicKeyToken=""b03f5f7f11d50a3a"" culture=""neutral""/>
      <bindingRedirect oldVersion=""0.0.0.0-99.9.9.9"" newVersion=""14.0.0.0""/>
    </dependentAssembly>
    <dependentAssembly>
      <assemblyIdentity name=""Microsoft.Build.Engine"" publicKeyToken=""b03f5f7f11d50a3a"" culture=""neutral""/>
      <bindingRedirect oldVersion=""0.0.0.0-99.9.9.9"" newVersion=""14.0.0.0""/>
    </dependentAssembly>
    <dependentAssembly>
      <assemblyIdentity name=""Microsoft.Build"" publicKeyToken=""b03f5f7f11d50a3a"" culture=""neutral""/>
      <bindingRedirect oldVersion=""0.0.0.0-99.9.9.9"" newVersion=""14.0.0.0""/>
    </dependentAssembly>
    <dependentAssembly>
      <assemblyIdentity name=""Microsoft.CompactFramework.Build.Tasks"" publicKeyToken=""b03f5f7f11d50a3a"" culture=""neutral""/>
      <bindingRedirect oldVersion=""0.0.0.0-99.9.9.9"" newVersion=""9.0.0.0""/>
    </dependentAssembly>
  </assemblyBinding>
";

    public static IDictionary<BuildEngineId, IRegisteredBuildEngine> GetAllInstalledBuildEngines()
    {
        // Caching means the SDK directory scan runs only once, on the first successful call.
        if (_allInstalledBuildEngines != null)
            return _allInstalledBuildEngines;

        // VS2010 and VS2012 differ only in their id: both use framework 4.0, tools version "4.0",
        // the 2010 integration DLL and a fixed sandbox config file. VS2013 and VS2015 additionally
        // pass a strong Microsoft.Build assembly name to GacReferencedBuildEngine. From VS2017 on,
        // VSInstalledBuildEngine is used with a generated sandbox whose redirects come from the
        // IDE's MSBuild Bin folder. VS2019, VS2022 and VS2026 all use tools version "Current".
        var allInstalledBuildEngines = new Dictionary<BuildEngineId, IRegisteredBuildEngine>
        {
            {
                new BuildEngineId(IDEVersion.VS2010),
                new GacReferencedBuildEngine(
                    new BuildSystemParameters(
                        new BuildEngineId(IDEVersion.VS2010),
                        new StaticBuildProcessFrameworkResolver(DotNetClassicFrameworkVersion.Framework_4_0),
                        "4.0",
                        "nCrunch.VSIntegration2010.dll",
                        "nCrunch.VSIntegration2010.MSBuildIntegration.BuildableProject2010",
                        new StaticBuildSandboxResolver("nCrunch.build.4.0.config"), null), null)
            },
            {
                new BuildEngineId(IDEVersion.VS2012),
                new GacReferencedBuildEngine(
                    new BuildSystemParameters(
                        new BuildEngineId(IDEVersion.VS2012),
                        new StaticBuildProcessFrameworkResolver(DotNetClassicFrameworkVersion.Framework_4_0),
                        "4.0",
                        "nCrunch.VSIntegration2010.dll",
                        "nCrunch.VSIntegration2010.MSBuildIntegration.BuildableProject2010",
                        new StaticBuildSandboxResolver("nCrunch.build.4.0.config"), null), null)
            },
            {
                new BuildEngineId(IDEVersion.VS2013),
                new GacReferencedBuildEngine(
                    new BuildSystemParameters(
                        new BuildEngineId(IDEVersion.VS2013),
                        new StaticBuildProcessFrameworkResolver(DotNetClassicFrameworkVersion.Framework_4_5),
                        "12.0",
                        "nCrunch.VSIntegration2013.dll",
                        "nCrunch.VSIntegration2010.MSBuildIntegration.BuildableProject2010",
                        new StaticBuildSandboxResolver("nCrunch.build.12.0.config"), null),
                    "Microsoft.Build, Version=12.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a, processorArchitecture=MSIL")
            },
            {
                new BuildEngineId(IDEVersion.VS2015),
                new GacReferencedBuildEngine(
                    new BuildSystemParameters(
                        new BuildEngineId(IDEVersion.VS2015),
                        new Fallback462To461BuildProcessFrameworkResolver(),
                        "14.0",
                        "nCrunch.VSIntegration2015.dll",
                        "nCrunch.VSIntegration2010.MSBuildIntegration.BuildableProject2010",
                        new GeneratedSandboxResolver(IDEVersion.VS2015, _msbuild14BindingRedirections, new Fallback462To461BuildProcessFrameworkResolver(), null), null),
                    "Microsoft.Build, Version=14.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a, processorArchitecture=MSIL")
            }, {
                new BuildEngineId(IDEVersion.VS2017),
                new VSInstalledBuildEngine(
                    new BuildSystemParameters(
                        new BuildEngineId(IDEVersion.VS2017),
                        new Fallback462To461BuildProcessFrameworkResolver(),
                        "15.0", "nCrunch.VSIntegration2017.dll",
                        "nCrunch.VSIntegration2017.BuildableProject2017",
                        new GeneratedSandboxResolver(IDEVersion.VS2017, null, new Fallback462To461BuildProcessFrameworkResolver(),
                            new BindingRedirectBuilder(IDEVersion.VS2017, @"MSBuild\15.0\Bin")), null))
            }, {
                new BuildEngineId(IDEVersion.VS2019),
                new VSInstalledBuildEngine(
                    new BuildSystemParameters(
                        new BuildEngineId(IDEVersion.VS2019),
                        new Fallback462To461BuildProcessFrameworkResolver(),
                        "Current",
                        "nCrunch.VSIntegration2019.dll",
                        "nCrunch.VSIntegration2019.BuildableProject2019",
                        new GeneratedSandboxResolver(IDEVersion.VS2019, null, new Fallback462To461BuildProcessFrameworkResolver(),
                            new BindingRedirectBuilder(IDEVersion.VS2019, @"MSBuild\Current\Bin")), null))
            }, {
                new BuildEngineId(IDEVersion.VS2022),
                new VSInstalledBuildEngine(
                    new BuildSystemParameters(
                        new BuildEngineId(IDEVersion.VS2022),
                        new Fallback462To461BuildProcessFrameworkResolver(),
                        "Current",
                        "nCrunch.VSIntegration2022.dll",
                        "nCrunch.VSIntegration2022.BuildableProject2022",
                        new GeneratedSandboxResolver(IDEVersion.VS2022, null, new Fallback462To461BuildProcessFrameworkResolver(),
                            new BindingRedirectBuilder(IDEVersion.VS2022, @"MSBuild\Current\Bin")), null))
            }, {
                new BuildEngineId(IDEVersion.VS2026),
                new VSInstalledBuildEngine(
                    new BuildSystemParameters(
                        new BuildEngineId(IDEVersion.VS2026),
                        new Fallback462To461BuildProcessFrameworkResolver(),
                        "Current",
                        "nCrunch.VSIntegration2026.dll",
                        "nCrunch.VSIntegration2026.BuildableProject2026",
                        new GeneratedSandboxResolver(IDEVersion.VS2026, null, new Fallback462To461BuildProcessFrameworkResolver(),
                            new BindingRedirectBuilder(IDEVersion.VS2026, @"MSBuild\Current\Bin")), null))
            }
        };

        // SDK engines are added before the dictionary is cached, so they become part of the cached
        // result. If this call throws, the field below is never assigned and the next call
        // rebuilds everything from scratch.
        registerDotNetBuildEngines(allInstalledBuildEngines);

        // The field is assigned only after the dictionary is complete, so a partly filled table is
        // never cached.
        _allInstalledBuildEngines = allInstalledBuildEngines;

        return _allInstalledBuildEngines;
    }

    /// <summary>
    /// Adds one DotNetBuildEngine for each SDK directory that holds MSBuild.dll. It mutates the
    /// dictionary passed in and returns nothing.
    /// </summary>
    private static void registerDotNetBuildEngines(Dictionary<BuildEngineId, IRegisteredBuildEngine> allInstalledBuildEngines)
    {
        IList<DotNetCoreSdkDirectory> installedSdkDirectories = DotNetCoreSdkDirectory.GetInstalledSdkDirectories();

        // A null list leaves only the Visual Studio entries in place. An empty list simply adds
        // nothing.
        if (installedSdkDirectories == null)
            return;

        foreach (var sdkDirectory in installedSdkDirectories)
        {
            // Every SDK entry shares this one integration assembly, unlike the Visual Studio
            // entries, which each name a version-specific DLL.
            var integrationAssemblyFileName = "nCrunch.BuildIntegration.dll";
                
            // Only MSBuild.dll directly under the SDK directory is checked. SDK directories
            // without that file are skipped silently.
            var msbuildFile = sdkDirectory.Path.GetFile("MSBuild.dll", false);
            if (msbuildFile.Exists())
            {
                // The key is built from the MSBuild file rather than an IDE version, so each SDK
                // gets its own entry. Dictionary.Add throws ArgumentException if two keys compare
                // equal, which propagates out and leaves the cache unset. The target framework is
                // "net" plus the SDK version string; for example, a VersionString of 8.0.100
                // yields "net8.0.100". Unlike the Visual Studio entries, the MSBuild directory is
                // passed as the final BuildSystemParameters argument. The SDK version also goes to
                // the engine itself.
                allInstalledBuildEngines.Add(new BuildEngineId(msbuildFile),
                    new DotNetBuildEngine(
                        new BuildSystemParameters(
                            new BuildEngineId(msbuildFile),
                            new StaticBuildProcessFrameworkResolver(DotNetClassicFrameworkVersion.Unknown),
                            "Current",
                            integrationAssemblyFileName,
                            "nCrunch.BuildIntegration.BuildableProjectDotNet",
                            new DotNetGeneratedSandboxResolver(
                                new DotNetBindingRedirectBuilder(IDEVersion.NotApplicable, msbuildFile.Directory),
                                new DotNetCoreFrameworkVersion("net" + sdkDirectory.Version.VersionString),
                                msbuildFile), msbuildFile.Directory
                        ),
                        sdkDirectory.Version));
            }
        }
    }
}
