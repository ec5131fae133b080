/*
 * Names four built-in engine modes as fixed display strings and maps each one to an icon colour.
 * It also defines a contract for a controller that holds a list of modes and one current mode. The
 * colour dictionary is keyed by the constants themselves, so editing a constant's text keeps its
 * colour entry matched. The dictionary is static and mutable, so any write to it is seen by every
 * reader.
 */
using System.Collections.Generic;
using nCrunch.Core;

namespace nCrunch.Client.EngineModes
{
    public static class DefaultEngineModes
    {
        public const string RunTestsAutomatically = "Run all tests automatically";
        public const string RunTestsManually = "Run all tests manually";
        public const string RunImpactedTestsAutomatically = "Run impacted tests automatically, others manually";
        public const string RunPinnedTestsAutomatically = "Run pinned tests automatically, others manually";

        /// <summary>
        /// The colour each built-in mode shows in its icon unless the mode sets its own.
        /// </summary>
        public static readonly Dictionary<string, LightweightColor> ColorsPerEngineMode = new Dictionary<string, LightweightColor>
        {
            { RunTestsAutomatically, LightweightColor.Colors.Green },
            { RunTestsManually, LightweightColor.Colors.Gray },
            { RunImpactedTestsAutomatically, LightweightColor.Colors.Orange },
            { RunPinnedTestsAutomatically, LightweightColor.Colors.Blue }
        };
    }

    public interface IEngineModeController
    {
        EngineMode[] EngineModes { get; }
        EngineMode CurrentMode { get; }
        void SetModes(IEnumerable<EngineMode> modes, bool adjustPipeline, bool assignEngineModesToConfiguration);
        void SetDefaultEngineModes();
        bool IsDefaultEngineModeSelected();
    }
}
