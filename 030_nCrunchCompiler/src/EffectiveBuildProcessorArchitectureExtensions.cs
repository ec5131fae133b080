/*
 * Maps the configured build architecture to the one actually used. Builds outside the VS build
 * system use x64. Default under VS gives x86 before VS2022 and x64 from it onward. Any other value
 * is cast by its underlying enum value.
 */
namespace nCrunch.Compiler
{
    public static class EffectiveBuildProcessorArchitectureExtensions
    {
        public static EffectiveProcessorArchitecture GetEffectiveProcessorArchitecture(this EffectiveBuildProcessorArchitecture architecture, BuildEngineId buildEngine)
        {
            if (!buildEngine.IsVsBuildSystem)
                return EffectiveProcessorArchitecture.x64;

            if (architecture == EffectiveBuildProcessorArchitecture.Default)
            {
                if (buildEngine.IdeVersion.Value < nCrunch.Common.IDEVersion.VS2022)
                    return EffectiveProcessorArchitecture.x86;

                return EffectiveProcessorArchitecture.x64;
            }

            return (EffectiveProcessorArchitecture)architecture;
        }
    }
}
