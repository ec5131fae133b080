/*
 * Holds setting overrides for a test at two levels, test and fixture, as name-to-value
 * dictionaries. Both fields start out pointing at one shared empty dictionary and get a private
 * dictionary on the first write, so instances without overrides allocate nothing. A fixture value
 * is copied into the test level unless the test already has that setting, so the test level holds
 * the effective values.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class TestSettingOverrides
    {
        /// <summary>
        /// This shared instance must never be written to, because every unmodified instance refers
        /// to it.
        /// </summary>
        private static readonly Dictionary<string, string> _emptyValues = new Dictionary<string, string>();

        [CacheContentsForSerialization]
        private Dictionary<string, string> _testLevelOverrides = _emptyValues;
        [CacheContentsForSerialization]
        private Dictionary<string, string> _fixtureLevelOverrides = _emptyValues;

        public void SetFixtureLevelOverride(string settingName, string settingValue)
        { // Fixture-level attributes apply to tests that don't define their own
            // A reference comparison detects the shared empty dictionary, which is swapped out
            // before any write.
            if (_fixtureLevelOverrides == _emptyValues)
            {
                _fixtureLevelOverrides = new Dictionary<string, string>();
            }
            if (_testLevelOverrides == _emptyValues)
            {
                _testLevelOverrides = new Dictionary<string, string>();
            }

            // With test X=1 and then fixture X=2, the test level keeps 1. With fixture X=2 and
            // then test X=1, the test level also ends at 1. Either order gives the same result.
            if (!_testLevelOverrides.ContainsKey(settingName))
            {
                _testLevelOverrides[settingName] = settingValue;
            }
            _fixtureLevelOverrides[settingName] = settingValue;
        }

        public void SetTestLevelOverride(string settingName, string settingValue)
        { // Test-level attributes override fixture attributes
            if (_testLevelOverrides == _emptyValues)
            {
                _testLevelOverrides = new Dictionary<string, string>();
            }
            _testLevelOverrides[settingName] = settingValue;
        }

        public Dictionary<string,string> FixtureLevelOverrides
        {
            // The getters expose the live dictionaries, which may be the shared empty one.
            get { return _fixtureLevelOverrides; }
        }

        public Dictionary<string, string> TestLevelOverrides
        {
            get { return _testLevelOverrides; }
        }

        public bool IsIdenticalTo(TestSettingOverrides other)
        {
            // Keys and values at each level are compared separately through the containers'
            // IsIdenticalTo, test level first, stopping at the first mismatch. The other instance
            // must not be null.
            if (!_testLevelOverrides.Keys.IsIdenticalTo(other._testLevelOverrides.Keys))
            {
                return false;
            }
            if (!_testLevelOverrides.Values.IsIdenticalTo(other._testLevelOverrides.Values))
            {
                return false;
            }
            if (!_fixtureLevelOverrides.Keys.IsIdenticalTo(other._fixtureLevelOverrides.Keys))
            {
                return false;
            }
            if (!_fixtureLevelOverrides.Values.IsIdenticalTo(other._fixtureLevelOverrides.Values))
            {
                return false;
            }

            return true;
        }
    }
}
