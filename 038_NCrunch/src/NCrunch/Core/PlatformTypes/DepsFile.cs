/*
 * Pairs an assembly name with the raw text of its deps file and parses that text into JSON on
 * first access, caching the result. A failed parse caches nothing, so it is retried on every
 * access.
 */
using Newtonsoft.Json.Linq;

namespace nCrunch.Core.PlatformTypes
{
    public class DepsFile
    {
        public DepsFile(string assemblyName, string depsContent)
        {
            AssemblyName = assemblyName;
            DepsContent = depsContent;
        }

        public string AssemblyName { get; }

        public JObject JsonContent => _depsJson ?? (_depsJson = JObject.Parse(DepsContent));

        public string DepsContent { get; }

        private JObject _depsJson;
    }
}
