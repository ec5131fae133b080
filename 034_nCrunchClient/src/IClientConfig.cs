/*
 * Declares the client configuration on top of the global config: timeouts and delays, thread and
 * CPU core assignments, coverage marker and spinner colours, the text output font, grid controller
 * and node lists, custom environment variables, the engine hosting choice and the impact detection
 * mode. It also exposes loading from file and a bracketed pair of methods for property updates.
 */
using nCrunch.Client.Model;
using System.Drawing;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.UI.LocalisationEngine;
using nCrunch.Client.UI.ProcessingQueue;
using nCrunch.Core;
using nCrunch.Core.Configuration;

namespace nCrunch.Client
{  
    /// <summary>
    /// Where the engine runs: inside the IDE process, or in a separate satellite process for x86 or
    /// for x64.
    /// </summary>
    public enum EngineHostingStrategy
    {
        HostInsideIDE,
        x86SatelliteProcess,
        x64SatelliteProcess
    }

    public interface IClientConfig : IGlobalConfig
    { 
        /// <summary>
        /// Units are part of each name: seconds for project load timeout and grid reconnection
        /// delay, milliseconds for the fast lane threshold and the sliding build delay.
        /// </summary>
        int ProjectLoadTimeoutInSeconds { get; set; }
        int GridReconnectionDelayInSeconds { get; set; }
        int FastLaneThreads { get; set; }
        int FastLaneThresholdInMilliseconds { get; set; }
        int SlidingBuildDelayInMilliseconds { get; set; }

        void LoadFromFile();

        bool LogToOutputWindow { get; set; }
        bool CheckForUpdates { get; set; }
        bool TrackEnginePerformanceData { get; set; }
        /// <summary>
        /// Core assignments are strings, not numbers, so their format is left to whatever code
        /// parses them.
        /// </summary>
        string CPUCoresAssignedToNCrunch { get; set; }
        string CPUCoresAssignedToVisualStudio { get; set; }          
        string[] HiddenWarnings { get; set; }
        SelectorNode TestFilter { get; set; }

        CoverageMarkerStyle CoverageMarkerStyle { get; set; }
        bool AutoAdjustMarkerColors { get; set; } 
        /// <summary>
        /// Marker, spinner and window colours are stored as plain ints rather than Color values.
        /// </summary>
        int MarkerColorNoCoverage { get; set; }
        int MarkerColorPoorPerformance { get; set; }
        int MarkerColorPassingCoverage { get; set; }
        int MarkerColorFailingCoverage { get; set; }
        int MarkerPerformanceDisplaySensitivity { get; set; }
        PerformanceAggregationType MarkerPerformanceAggregationType { get;set;} 

        EngineHostingStrategy EngineHostingStrategy { get; set; }
        ImpactDetectionMode ImpactDetectionMode { get; set; }

        int SpinnerInnerCircleColor { get; set; }
        int SpinnerBuildFailureCircleColor { get; set; }
        int SpinnerTestFailureCircleColor { get; set; }
        int SpinnerInitialisingCircleColor { get; set; }
        int SpinnerNormalCircleColor { get; set; }
        int SpinnerNormalTextColor { get; set; }
        int SpinnerFailingBuildTextColor { get; set; }
        int SpinnerRecentlyFailingBuildTextColor { get; set; }
        int SpinnerFailingTestsTextColor { get; set; }
        int SpinnerRecentlyFailingTestsTextColor { get; set; }
        int SpinnerTestsQueuedTextColor { get; set; }
        int SpinnerBuildTaskSpinnerColor { get; set; }
        int SpinnerAnalysisTaskSpinnerColor { get; set; }
        int SpinnerTestTaskSpinnerColor { get; set; }

        int BackgroundColor { get; set; }
        int ForegroundColor { get; set; }
        int SecondaryBackgroundColor { get; set; }
        int SecondaryForegroundColor { get; set; }
        bool UseVSColors { get; set; }

        /// <summary>
        /// Font has only a getter, while its name, size and style are set through the three
        /// properties that follow.
        /// </summary>
        Font TextOutputFont { get; }
        string TextOutputFontName { get; set; }
        float TextOutputFontSize { get; set; }
        FontStyle TextOutputFontStyle { get; set; }

        /// <summary>
        /// Controllers and nodes are held as two separate arrays of server references.
        /// </summary>
        GridServerReference[] GridControllerAddresses { get; set; }
        GridServerReference[] GridNodeAddresses { get; set; } 
        
        bool GridIsActive();

        CustomEnvironmentVariable[] CustomEnvironmentVariables { get; set; }
        
        /// <summary>
        /// By their names, this pair brackets property updates that are not persisted; nothing in
        /// the interface enforces that Begin is followed by End.
        /// </summary>
        void BeginUnpersistedUpdateOfProperties();
        void EndUnpersistedUpdateOfProperties();
    }
}
