/*
 * Holds the client's settings on top of GlobalConfig: marker, spinner and tool window colors,
 * output font, timeouts, CPU core assignments and grid addresses, with every property read and
 * written through the base class's DoGetProperty and DoSetProperty wrappers. Array-valued settings
 * are converted to and from string arrays when the base saves or loads XML, and the base's own
 * elements are handled before them. The test filter is held twice: as a binary blob in
 * TestFilterData and as a SelectorNode decoded from it on first read and cached in _testFilter.
 * Loading clears that cache, so the next read decodes whatever TestFilterData then holds.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Configuration;

namespace nCrunch.Client
{
    [Serializable]
    public class ClientConfig : GlobalConfig, IClientConfig
    {
        public const int CurrentFileVersion = 2;

        /// <summary>
        /// Cache of the SelectorNode decoded from TestFilterData; null means nothing has been
        /// decoded yet or there is no filter, and the TestFilter getter tells these apart by
        /// checking TestFilterData.
        /// </summary>
        private SelectorNode _testFilter;

        /// <summary>
        /// Colors in this class are kept as ARGB integers rather than Color values, so each default
        /// is converted once with ToArgb and the properties pass plain ints in and out.
        /// </summary>
        private CoverageMarkerStyle _coverageMarkerStyle;
        private bool _autoAdjustMarkerColors = true;
        private int _markerPerformanceDisplaySensitivity = 100;
        private PerformanceAggregationType _markerPerformanceAggregationType;
        /// <summary>
        /// The default hosting strategy is computed by DefaultEngineHostingStrategyCalculator when
        /// each instance is constructed, not fixed at compile time; a stored value replaces it when
        /// one is assigned.
        /// </summary>
        private EngineHostingStrategy _engineHostingStrategy = DefaultEngineHostingStrategyCalculator.CalculateDefaultHostingStrategy();
        private bool _trackEnginePerformanceData;

        private int _spinnerInnerCircleColor = LightweightColor.Colors.White.ToArgb();
        private int _spinnerBuildFailureCircleColor = LightweightColor.Colors.DarkOrange.ToArgb();
        private int _spinnerTestFailureCircleColor = LightweightColor.Colors.Red.ToArgb();
        private int _spinnerInitialisingCircleColor = LightweightColor.Colors.Blue.ToArgb();
        private int _spinnerNormalCircleColor = LightweightColor.Colors.Green.ToArgb();

        private int _spinnerNormalTextColor = LightweightColor.Colors.Blue.ToArgb();
        private int _spinnerFailingTestsTextColor = LightweightColor.Colors.Red.ToArgb();
        private int _spinnerRecentlyFailingTestsTextColor = LightweightColor.Colors.FadedBlack.ToArgb();
        private int _spinnerFailingBuildTextColor = LightweightColor.Colors.Black.ToArgb();
        private int _spinnerRecentlyFailingBuildTextColor = LightweightColor.Colors.FadedBlack.ToArgb();
        private int _spinnerTestsQueuedTextColor = LightweightColor.Colors.DarkGreen.ToArgb();

        private int _spinnerBuildTaskSpinnerColor = LightweightColor.Colors.White.ToArgb();
        private int _spinnerAnalysisTaskSpinnerColor = LightweightColor.Colors.White.ToArgb();
        private int _spinnerTestTaskSpinnerColor = LightweightColor.Colors.White.ToArgb();

        private bool _useVSColors = true;

        private int _toolWindowBackgroundColor = LightweightColor.Colors.White.ToArgb();
        private int _toolWindowTextColor = LightweightColor.Colors.Black.ToArgb();
        private int _toolWindowOutputBackgroundColor = new LightweightColor(0xFF, 0xE0, 0xE0, 0xE0).ToArgb();
        private int _toolWindowOutputTextColor = LightweightColor.Colors.Black.ToArgb();

        [StoredManually]
        private ImpactDetectionMode _impactDetectionMode;

        /// <summary>
        /// The output font is stored as three separate parts (name, size, style), which the
        /// TextOutputFont property combines on demand.
        /// </summary>
        private string _textOutputFontName = "Consolas";
        private float _textOutputFontSize = 8.25f;
        private FontStyle _textOutputFontStyle;
        private int _projectLoadTimeoutInSeconds = 60;
        private int _gridReconnectionDelay = 10;

        private int _fastLaneThreads;
        private int _fastLaneThresholdInMilliseconds = 10000;
        private int _slidingBuildDelayInMilliseconds;

        private bool _logToOutputWindow;
        private bool _checkForUpdates = true;
        /// <summary>
        /// Both core descriptors start from CPUCoreConfigHelper defaults computed at construction;
        /// the setters below pass any new value through CleanUpCoreDescriptor.
        /// </summary>
        private string _cpuCoresAssignedToVisualStudio = CPUCoreConfigHelper.GetDefaultUICoreDescriptor();
        private string _cpuCoresAssignedToNCrunch = CPUCoreConfigHelper.GetDefaultCrunchCoreDescriptor();
        /// <summary>
        /// Array settings start empty rather than null, so GridIsActive can read Length and
        /// SaveNonScalarElementsToXml can call Select on them before anything has been loaded.
        /// </summary>
        private string[] _hiddenWarnings = new string[0];
        private int _markerColorNoCoverage = Color.Black.ToArgb();
        private int _markerColorPoorPerformance = Color.FromArgb(0xFF, 0xFF, 0x00).ToArgb();
        private int _markerColorPassingCoverage = Color.Green.ToArgb();
        private int _markerColorFailingCoverage = Color.Red.ToArgb();
        private GridServerReference[] _gridNodeAddresses = new GridServerReference[0];
        private CustomEnvironmentVariable[] _customEnvironmentVariables = new CustomEnvironmentVariable[0];
        private GridServerReference[] _gridControllerAddresses = new GridServerReference[0];

        public ClientConfig(FilePath configFilePath)
            : base(configFilePath)
        {
        }

        /// <summary>
        /// Adds this class's array settings to the document after the base has written its
        /// elements. Grid addresses are written through GridServerReference.ToString, matching the
        /// GridServerReference.FromString used when loading.
        /// </summary>
        protected override void SaveNonScalarElementsToXml(XDocument document)
        {
            base.SaveNonScalarElementsToXml(document);
            document.writeStringArray(HiddenWarnings, Core.Constants.XmlElement.HiddenVisualStudioWarning);
            document.writeStringArray(GridControllerAddresses.Select(x => x.ToString()).ToArray(), Core.Constants.XmlElement.GridControllerHosts);
            document.writeStringArray(GridNodeAddresses.Select(x => x.ToString()).ToArray(), Core.Constants.XmlElement.GridHosts);
            // Custom environment variables are joined with Environment.NewLine here, while
            // LoadNonScalarElementsFromXml splits them on '\n' when reading them back.
            document.writeStringArray(CustomEnvironmentVariables.Select(x => x.ToString()).ToArray(), Core.Constants.XmlElement.CustomEnvironmentVariables, Environment.NewLine);
        }

        /// <summary>
        /// Rebuilds the array settings from the document after the base has loaded its part,
        /// assigning the backing fields directly instead of going through the property setters.
        /// </summary>
        protected override void LoadNonScalarElementsFromXml(XDocument document)
        {
            base.LoadNonScalarElementsFromXml(document);
            _hiddenWarnings = document.readStringArray(Core.Constants.XmlElement.HiddenVisualStudioWarning);
            // Each stored host string is turned back into a GridServerReference with FromString;
            // an empty element list gives an empty array.
            _gridControllerAddresses = document.readStringArray(Core.Constants.XmlElement.GridControllerHosts).Select(GridServerReference.FromString).ToArray();
            _gridNodeAddresses = document.readStringArray(Core.Constants.XmlElement.GridHosts).Select(GridServerReference.FromString).ToArray();
            // Each line is parsed with AsCustomEnvironmentVariable, and WhereNotNull filters the
            // parsed results before they are stored.
            _customEnvironmentVariables = document.readStringArray(Core.Constants.XmlElement.CustomEnvironmentVariables, '\n').Select(x => x.AsCustomEnvironmentVariable()).WhereNotNull().ToArray();

            // Discards the decoded filter so that the next TestFilter read decodes it again from
            // TestFilterData instead of returning a node left over from before the load.
            _testFilter = null;
        }

        [StoredManually]
        public SelectorNode TestFilter
        {
            // Decodes lazily: the first read after a reset converts TestFilterData with
            // SelectorNode.FromBinary and caches the result, and later reads return the cached
            // node until it is cleared or replaced. If TestFilterData is null, null is returned
            // and nothing is cached.
            get
            {
                if (_testFilter == null)
                {
                    if (TestFilterData == null)
                        return null;
                    _testFilter = SelectorNode.FromBinary(TestFilterData);
                }

                return _testFilter;
            }
            // Keeps the cached node and the binary form in step: a non-null value is both cached
            // and encoded with ToBinary into TestFilterData.
            set
            {
                _testFilter = value;

                // A null value returns before ToBinary is called, and TestFilterData is cleared
                // to null.
                if (value == null)
                {
                    TestFilterData = null;
                    _testFilter = null;
                    return;
                }

                TestFilterData = value.ToBinary();
            }
        }

        /// <summary>
        /// Overrides the inherited blob property so it goes through the same DoGetProperty and
        /// DoSetProperty wrappers as the other settings; it is backed by the inherited
        /// _testFilterData field.
        /// </summary>
        public override byte[] TestFilterData
        {
            get => DoGetProperty(() => _testFilterData);
            set => DoSetProperty(() => _testFilterData = value);
        }

        public CoverageMarkerStyle CoverageMarkerStyle
        {
            get => DoGetProperty(() => _coverageMarkerStyle);
            set => DoSetProperty(() => _coverageMarkerStyle = value);
        }

        public bool AutoAdjustMarkerColors
        {
            get => DoGetProperty(() => _autoAdjustMarkerColors);
            set => DoSetProperty(() => _autoAdjustMarkerColors = value);
        }

        public int MarkerPerformanceDisplaySensitivity
        {
            get => DoGetProperty(() => _markerPerformanceDisplaySensitivity);
            set => DoSetProperty(() => _markerPerformanceDisplaySensitivity = value);
        }

        public PerformanceAggregationType MarkerPerformanceAggregationType
        {
            get => DoGetProperty(() => _markerPerformanceAggregationType);
            set => DoSetProperty(() => _markerPerformanceAggregationType = value);
        }

        public EngineHostingStrategy EngineHostingStrategy
        {
            get => DoGetProperty(() => _engineHostingStrategy);
            set => DoSetProperty(() => _engineHostingStrategy = value);
        }

        public int SpinnerInnerCircleColor
        {
            get => DoGetProperty(() => _spinnerInnerCircleColor);
            set => DoSetProperty(() => _spinnerInnerCircleColor = value);
        }

        public int SpinnerBuildFailureCircleColor
        {
            get => DoGetProperty(() => _spinnerBuildFailureCircleColor);
            set => DoSetProperty(() => _spinnerBuildFailureCircleColor = value);
        }

        public int SpinnerTestFailureCircleColor
        {
            get => DoGetProperty(() => _spinnerTestFailureCircleColor);
            set => DoSetProperty(() => _spinnerTestFailureCircleColor = value);
        }

        public int SpinnerInitialisingCircleColor
        {
            get => DoGetProperty(() => _spinnerInitialisingCircleColor);
            set => DoSetProperty(() => _spinnerInitialisingCircleColor = value);
        }

        public int SpinnerNormalCircleColor
        {
            get => DoGetProperty(() => _spinnerNormalCircleColor);
            set => DoSetProperty(() => _spinnerNormalCircleColor = value);
        }

        public int SpinnerNormalTextColor
        {
            get => DoGetProperty(() => _spinnerNormalTextColor);
            set => DoSetProperty(() => _spinnerNormalTextColor = value);
        }

        public int SpinnerFailingTestsTextColor
        {
            get => DoGetProperty(() => _spinnerFailingTestsTextColor);
            set => DoSetProperty(() => _spinnerFailingTestsTextColor = value);
        }

        public int SpinnerRecentlyFailingTestsTextColor
        {
            get => DoGetProperty(() => _spinnerRecentlyFailingTestsTextColor);
            set => DoSetProperty(() => _spinnerRecentlyFailingTestsTextColor = value);
        }

        public int SpinnerFailingBuildTextColor
        {
            get => DoGetProperty(() => _spinnerFailingBuildTextColor);
            set => DoSetProperty(() => _spinnerFailingBuildTextColor = value);
        }

        public int SpinnerRecentlyFailingBuildTextColor
        {
            get => DoGetProperty(() => _spinnerRecentlyFailingBuildTextColor);
            set => DoSetProperty(() => _spinnerRecentlyFailingBuildTextColor = value);
        }

        public int SpinnerTestsQueuedTextColor
        {
            get => DoGetProperty(() => _spinnerTestsQueuedTextColor);
            set => DoSetProperty(() => _spinnerTestsQueuedTextColor = value);
        }

        public int SpinnerBuildTaskSpinnerColor
        {
            get => DoGetProperty(() => _spinnerBuildTaskSpinnerColor);
            set => DoSetProperty(() => _spinnerBuildTaskSpinnerColor = value);
        }

        public int SpinnerAnalysisTaskSpinnerColor
        {
            get => DoGetProperty(() => _spinnerAnalysisTaskSpinnerColor);
            set => DoSetProperty(() => _spinnerAnalysisTaskSpinnerColor = value);
        }

        /// <summary>
        /// The four tool window colors are exposed under general names (BackgroundColor,
        /// ForegroundColor, SecondaryBackgroundColor, SecondaryForegroundColor), while their fields
        /// use the tool window names.
        /// </summary>
        public int BackgroundColor
        {
            get => DoGetProperty(() => _toolWindowBackgroundColor);
            set => DoSetProperty(() => _toolWindowBackgroundColor = value);
        }

        public int ForegroundColor
        {
            get => DoGetProperty(() => _toolWindowTextColor);
            set => DoSetProperty(() => _toolWindowTextColor = value);
        }

        public int SecondaryBackgroundColor
        {
            get => DoGetProperty(() => _toolWindowOutputBackgroundColor);
            set => DoSetProperty(() => _toolWindowOutputBackgroundColor = value);
        }

        public int SecondaryForegroundColor
        {
            get => DoGetProperty(() => _toolWindowOutputTextColor);
            set => DoSetProperty(() => _toolWindowOutputTextColor = value);
        }

        public int SpinnerTestTaskSpinnerColor
        {
            get => DoGetProperty(() => _spinnerTestTaskSpinnerColor);
            set => DoSetProperty(() => _spinnerTestTaskSpinnerColor = value);
        }

        public bool TrackEnginePerformanceData
        {
            get => DoGetProperty(() => _trackEnginePerformanceData);
            set => DoSetProperty(() => _trackEnginePerformanceData = value);
        }

        public bool UseVSColors
        {
            get => DoGetProperty(() => _useVSColors);
            set => DoSetProperty(() => _useVSColors = value);
        }

        /// <summary>
        /// Each read constructs a new Font from the current name, size and style, so callers get a
        /// separate instance every time.
        /// </summary>
        [StoredManually]
        public Font TextOutputFont => new Font(TextOutputFontName, TextOutputFontSize, TextOutputFontStyle);

        public string TextOutputFontName
        {
            get => DoGetProperty(() => _textOutputFontName);
            set => DoSetProperty(() => _textOutputFontName = value);
        }

        public FontStyle TextOutputFontStyle
        {
            get => DoGetProperty(() => _textOutputFontStyle);
            set => DoSetProperty(() => _textOutputFontStyle = value);
        }

        public ImpactDetectionMode ImpactDetectionMode
        {
            get => ImpactDetectionMode.WatchText;
            set => DoSetProperty(() => _impactDetectionMode = value);
        }

        public float TextOutputFontSize
        {
            get => DoGetProperty(() => _textOutputFontSize);
            // Sizes above 600 are replaced by the 8.25 default before being stored: setting 700
            // stores 8.25, while 600 is stored as given.
            set => DoSetProperty(() => _textOutputFontSize = value > 600f ? 8.25f : value);
        }

        public int ProjectLoadTimeoutInSeconds
        {
            get => DoGetProperty(() => _projectLoadTimeoutInSeconds);
            set => DoSetProperty(() => _projectLoadTimeoutInSeconds = value);
        }

        public int GridReconnectionDelayInSeconds
        {
            get => DoGetProperty(() => _gridReconnectionDelay);
            set => DoSetProperty(() => _gridReconnectionDelay = value);
        }

        public int FastLaneThreads
        {
            get => DoGetProperty(() => _fastLaneThreads);
            set => DoSetProperty(() => _fastLaneThreads = value);
        }

        public int FastLaneThresholdInMilliseconds
        {
            get => DoGetProperty(() => _fastLaneThresholdInMilliseconds);
            set => DoSetProperty(() => _fastLaneThresholdInMilliseconds = value);
        }

        public int SlidingBuildDelayInMilliseconds
        {
            get => DoGetProperty(() => _slidingBuildDelayInMilliseconds);
            set => DoSetProperty(() => _slidingBuildDelayInMilliseconds = value);
        }

        public bool LogToOutputWindow
        {
            get => DoGetProperty(() => _logToOutputWindow);
            set => DoSetProperty(() => _logToOutputWindow = value);
        }

        public bool CheckForUpdates
        {
            get => DoGetProperty(() => _checkForUpdates);
            set => DoSetProperty(() => _checkForUpdates = value);
        }

        public string CPUCoresAssignedToVisualStudio
        {
            get => DoGetProperty(() => _cpuCoresAssignedToVisualStudio);
            // CleanUpCoreDescriptor receives both the incoming descriptor and the one currently
            // stored, so the stored result can depend on the previous value as well as the new
            // one.
            set => DoSetProperty(() => _cpuCoresAssignedToVisualStudio = CPUCoreConfigHelper.CleanUpCoreDescriptor(value, _cpuCoresAssignedToVisualStudio));
        }

        public string CPUCoresAssignedToNCrunch
        {
            get => DoGetProperty(() => _cpuCoresAssignedToNCrunch);
            set => DoSetProperty(() => _cpuCoresAssignedToNCrunch = CPUCoreConfigHelper.CleanUpCoreDescriptor(value, _cpuCoresAssignedToNCrunch));
        }

        public string[] HiddenWarnings
        {
            get => DoGetProperty(() => _hiddenWarnings);
            set => DoSetProperty(() => _hiddenWarnings = value);
        }

        public int MarkerColorNoCoverage
        {
            get => DoGetProperty(() => _markerColorNoCoverage);
            set => DoSetProperty(() => _markerColorNoCoverage = value);
        }

        public int MarkerColorPoorPerformance
        {
            get => DoGetProperty(() => _markerColorPoorPerformance);
            set => DoSetProperty(() => _markerColorPoorPerformance = value);
        }

        public int MarkerColorPassingCoverage
        {
            get => DoGetProperty(() => _markerColorPassingCoverage);
            set => DoSetProperty(() => _markerColorPassingCoverage = value);
        }

        public int MarkerColorFailingCoverage
        {
            get => DoGetProperty(() => _markerColorFailingCoverage);
            set => DoSetProperty(() => _markerColorFailingCoverage = value);
        }

        public GridServerReference[] GridNodeAddresses
        {
            get => DoGetProperty(() => _gridNodeAddresses);
            set => DoSetProperty(() => _gridNodeAddresses = value);
        }

        public CustomEnvironmentVariable[] CustomEnvironmentVariables
        {
            get => DoGetProperty(() => _customEnvironmentVariables);
            set => DoSetProperty(() => _customEnvironmentVariables = value);
        }

        /// <summary>
        /// Grid use is on when at least one controller or node address is configured. For example,
        /// no controllers and one node gives true, and two empty arrays give false. Both arrays are
        /// read through their properties.
        /// </summary>
        public bool GridIsActive()
        {
            if (GridControllerAddresses.Length > 0)
                return true;

            if (GridNodeAddresses.Length > 0)
                return true;

            return false;
        }

        public GridServerReference[] GridControllerAddresses
        {
            get => DoGetProperty(() => _gridControllerAddresses);
            set => DoSetProperty(() => _gridControllerAddresses = value);
        }

        /// <summary>
        /// Returns the fixed name "ncrunch" regardless of the instance's state or its
        /// configFilePath.
        /// </summary>
        public string GetGlobalConfigFileName()
        {
            return "ncrunch";
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the base method of the same name, so
        /// it can only be called through an IClientConfig reference.
        /// </summary>
        void IClientConfig.BeginUnpersistedUpdateOfProperties()
        {
            base.BeginUnpersistedUpdateOfProperties();
        }

        /// <summary>
        /// Explicit counterpart that forwards to the base EndUnpersistedUpdateOfProperties; like
        /// the Begin method, it can only be called through IClientConfig.
        /// </summary>
        void IClientConfig.EndUnpersistedUpdateOfProperties()
        {
            base.EndUnpersistedUpdateOfProperties();
        }
    }
}
