/*
 * Describes a test queued for execution: its name, class method, display name, framework metadata,
 * setting overrides and framework timeout. Equality, hashing and text all come from TestName
 * alone, so two instances with the same name but different settings count as equal.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class PendingTest
    {
        /// <summary>
        /// Both collections start out empty rather than null, though their setters accept any
        /// value.
        /// </summary>
        private Dictionary<string, string> _frameworkMetadata = new Dictionary<string, string>();
        private TestSettingOverrides _settingOverrides = new TestSettingOverrides();

        public TestName TestName { get; set; }
        public ClassMethodSignature ClassMethod { get; set; }
        public string LongDisplayName { get; set; }

        public TestSettingOverrides SettingOverrides
        {
            get { return _settingOverrides; }
            set { _settingOverrides = value; }
        }

        public Dictionary<string, string> FrameworkMetadata
        {
            get { return _frameworkMetadata; }
            set { _frameworkMetadata = value; }
        }

        public Timeout FrameworkTimeout { get; set; }

        public override bool Equals(Object obj)
        {
            // Null or any non-PendingTest falls back to reference equality, which is false here.
            if (obj == null || !(obj is PendingTest))
                return base.Equals(obj);

            return TestName.Equals(((PendingTest)obj).TestName);
        }

        public override int GetHashCode()
        {
            return TestName.GetHashCode();
        }

        public override string ToString()
        {
            return TestName.ToString();
        }
    }
}
