/*
 * Immutable bundle of settings passed with SystemEnabledEvent: an optional IDE descriptor, an
 * engine initialiser type name, execution-monitoring and read-only-config flags, and the
 * assemblies resident in the IDE. The assembly list defaults to null, so readers must allow for a
 * missing array.
 */
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.Events
{
    public class SystemEnableData
    {
        public IDEDescriptor? IdeDescriptor { get; private set; }
        public string EngineInitialiserQualifiedTypeName { get; private set; }
        public bool MonitorExecution { get; private set; }
        public bool ReadOnlyConfig { get; private set; }
        public FilePath[] AssembliesResidentInIDE { get; private set; }

        public SystemEnableData(IDEDescriptor? ideDescriptor, string engineInitialiserQualifiedTypeName, bool monitorExecution, bool readOnlyConfig, FilePath[] assembliesResidentInIDE = null)
        {
            IdeDescriptor = ideDescriptor;
            EngineInitialiserQualifiedTypeName = engineInitialiserQualifiedTypeName;
            MonitorExecution = monitorExecution;
            ReadOnlyConfig = readOnlyConfig;
            AssembliesResidentInIDE = assembliesResidentInIDE;
        }
    }
}
