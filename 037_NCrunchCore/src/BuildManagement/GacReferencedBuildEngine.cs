/*
 * Treats a build engine as available when the integration binary for its IDE version is present
 * and, if a reference assembly is named, that assembly is in the GAC. BuildEngineNotFoundException
 * carries a message for an engine that cannot be found.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Core.BuildManagement
{
    public class GacReferencedBuildEngine : IRegisteredBuildEngine
    {
        public GacReferencedBuildEngine(BuildSystemParameters parameters, string referenceAssemblyRequiredInGac = null)
        {
            Parameters = parameters;
            ReferenceAssemblyRequiredInGac = referenceAssemblyRequiredInGac;
        }

        public BuildSystemParameters Parameters { get; private set; }
        public string ReferenceAssemblyRequiredInGac { get; private set; }

        public bool CheckIsAvailable()
        {
            // IdeVersion is read through Value, so this engine type relies on its BuildEngineId
            // carrying an IDE version.
            if (!VSInstalledBuildEngine.NCrunchIntegrationBinaryIsAvailable(Parameters.BuildEngineId.IdeVersion.Value))
                return false;

            try
            {
                if (ReferenceAssemblyRequiredInGac != null)
                {
                    if (!ServiceLocator.Get<IGac>().IsAssemblyLoadedInGac(ReferenceAssemblyRequiredInGac))
                        return false;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;
            }
            catch (System.DllNotFoundException)
            {
                return false;
            }

            return true;
        }
    }

    public class BuildEngineNotFoundException : Exception
    {
        public BuildEngineNotFoundException(String message) : base(message) { }
    }
}
