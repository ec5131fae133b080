/*
 * Holds machine-wide settings as properties backed by private fields, and every read and write
 * goes through the base ConfigContainer's DoGetProperty and DoSetProperty wrappers. The capability
 * set and the test filter bytes are saved and loaded by hand in four overrides, for XML and for
 * the local-machine registry, and each override calls the base implementation first. Capabilities
 * are stored as one joined string and split on ';' when read back. Filter bytes are stored as
 * Base64, and an empty string stands for null. GetDefaultGlobalConfigFilePath builds the default
 * file location under the user's ApplicationData folder.
 */
using System;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;

namespace nCrunch.Core.Configuration
{
    public class GlobalConfig : ConfigContainer, IGlobalConfig
    {
        /// <summary>
        /// This is public, static and writable, so changing it before construction changes the
        /// starting thread count of every GlobalConfig created afterwards.
        /// </summary>
        public static int DefaultMaxNumberOfProcessingThreads = 1;
        
        private int _fileVersion;
        protected byte[] _testFilterData;
        private DirectoryPath _workspaceBasePath;
        /// <summary>
        /// Starts as an empty set so Capabilities is not null before anything is loaded.
        /// </summary>
        private CapabilitySet _capabilities = new CapabilitySet(new string[0]);
        /// <summary>
        /// Build process memory limit defaults to 125,000,000. The test process limit starts at 0.
        /// </summary>
        private long _buildProcessMemoryLimit = 125000000L;
        private long _testProcessMemoryLimit;
        private int _maxNumberOfProcessingThreads = DefaultMaxNumberOfProcessingThreads;
        private LogVerbosity _logVerbosity = LogVerbosity.Debug;
        private bool _terminateTestRunnerTasksOnExecutionComplete;
        private int _maxTestRunnerProcessesToPool = 1;

        public static FilePath GetDefaultGlobalConfigFilePath()
        {
            var appDataGlobalConfigFileName = aq.ou(1453637163);
            // Joins the ApplicationData special folder, a subdirectory named by aq.ou(1453637193)
            // and the file name. The false flag is passed unchanged to GetFile.
            return DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.ApplicationData).GetDirectory(aq.ou(1453637193)).GetFile(appDataGlobalConfigFileName, false);
        }

        protected override void SaveNonScalarElementsToXml(XDocument document)
        {
            base.SaveNonScalarElementsToXml(document);
            writeStringArray(document, Capabilities.Capabilities, aq.ou(1453637191), aq.ou(1453634300));
            // A null filter is written as an empty string, and LoadNonScalarElementsFromXml turns
            // that back into null.
            writeString(document, _testFilterData == null ? string.Empty : Convert.ToBase64String(_testFilterData), aq.ou(1453637224));
        }

        protected override void LoadNonScalarElementsFromXml(XDocument document)
        {
            base.LoadNonScalarElementsFromXml(document);
            // Assigns the field directly, bypassing DoSetProperty, and replaces the whole set
            // rather than merging into it.
            _capabilities = new CapabilitySet(readStringArray(document, aq.ou(1453637191), ';'));
            var testFilterData = readString(document, aq.ou(1453637224));
            // A null or empty value becomes null. Any other text must be valid Base64, or
            // Convert.FromBase64String throws a FormatException.
            _testFilterData = testFilterData.IsEmptyOrNull() ? null : Convert.FromBase64String(testFilterData);
        }

        protected override void SaveNonScalarElementsToRegistry(IRegistryWrapper registry)
        {
            base.SaveNonScalarElementsToRegistry(registry);
            // Writes all capabilities as one string. LoadNonScalarElementsFromRegistry later
            // splits it on ';'.
            registry.WriteStringToLocalMachine(RegistryPath, aq.ou(1453637191), Capabilities.Capabilities.JoinAsStrings(aq.ou(1453634300)));
            // The filter data uses registry value name aq.ou(1453637271), not the key
            // aq.ou(1453637224) used for the XML element.
            registry.WriteStringToLocalMachine(RegistryPath, aq.ou(1453637271), _testFilterData == null ? string.Empty : Convert.ToBase64String(_testFilterData));
        }

        protected override void LoadNonScalarElementsFromRegistry(IRegistryWrapper registry)
        {
            base.LoadNonScalarElementsFromRegistry(registry);
            var capabilityString = registry.ReadStringFromLocalMachine(RegistryPath, aq.ou(1453637191));
            // A missing registry value gives an empty set instead of null. For example, "A;B"
            // yields capabilities A and B. Unlike the XML loader, this step assigns through the
            // property setter.
            Capabilities = new CapabilitySet(capabilityString == null ? new string[0] : capabilityString.Split(';'));
            var testFilterData = registry.ReadStringFromLocalMachine(RegistryPath, aq.ou(1453637271));
            // Uses the same rule as the XML path: null or empty becomes null, and anything else is
            // decoded as Base64.
            TestFilterData = testFilterData.IsEmptyOrNull() ? null : Convert.FromBase64String(testFilterData);
        }

        public int FileVersion { get { return DoGetProperty(() => _fileVersion); } set { DoSetProperty(() => _fileVersion = value); } }

        public virtual byte[] TestFilterData { get { return DoGetProperty(() => _testFilterData); } set { DoSetProperty(() => _testFilterData = value); } }

        /// <summary>
        /// Marked StoredManually, and the four overrides above persist it explicitly.
        /// </summary>
        [StoredManually]
        public CapabilitySet Capabilities { get { return DoGetProperty(() => _capabilities); } set { DoSetProperty(() => _capabilities = value); } }

        public DirectoryPath WorkspaceBasePath { get { return DoGetProperty(() => _workspaceBasePath); } set { DoSetProperty(() => _workspaceBasePath = value); } }

        public long BuildProcessMemoryLimit { get { return DoGetProperty(() => _buildProcessMemoryLimit); } set { DoSetProperty(() => _buildProcessMemoryLimit = value); } }

        public long TestProcessMemoryLimit { get { return DoGetProperty(() => _testProcessMemoryLimit); } set { DoSetProperty(() => _testProcessMemoryLimit = value); } }

        public int MaxNumberOfProcessingThreads { get { return DoGetProperty(() => _maxNumberOfProcessingThreads); } set { DoSetProperty(() => _maxNumberOfProcessingThreads = value); } }

        public LogVerbosity LogVerbosity { get { return DoGetProperty(() => _logVerbosity); } set { DoSetProperty(() => _logVerbosity = value); } }

        public bool TerminateTestRunnerTasksOnExecutionComplete { get { return DoGetProperty(() => _terminateTestRunnerTasksOnExecutionComplete); } set { DoSetProperty(() => _terminateTestRunnerTasksOnExecutionComplete = value); } }

        public int MaxTestRunnerProcessesToPool { get { return DoGetProperty(() => _maxTestRunnerProcessesToPool); } set { DoSetProperty(() => _maxTestRunnerProcessesToPool = value); } }

        public GlobalConfig(FilePath configFilePath)
            : base(configFilePath)
        {
        }

        /// <summary>
        /// Returns the root element name for the XML document, looked up with aq.ou(1453637302).
        /// </summary>
        protected override string GetRootElementName()
        {
            return aq.ou(1453637302);
        }
    }
}
