/*
 * Describes one test waiting to run: its name, class-method signature, display name, setting
 * overrides, framework metadata and framework timeout, marked serializable so it can travel as
 * data. Identity rests on TestName alone, since equality, hash code and string form all delegate
 * to it.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class PendingTest
	{

		public TestName TestName { get; set; }

		public ClassMethodSignature ClassMethod { get; set; }


		/// <summary>
		/// An easier-to-read version of TestName that can be used in UI
		/// </summary>
		public string LongDisplayName { get; set; }


        public TestSettingOverrides SettingOverrides
        {
            get { return _settingOverrides; }
            set { _settingOverrides = value; }
        }

        private TestSettingOverrides _settingOverrides = new TestSettingOverrides();


        public Dictionary<string, string> FrameworkMetadata
        {
            get { return _frameworkMetadata; }
            set { _frameworkMetadata = value; }
        }

        private Dictionary<string, string> _frameworkMetadata = new Dictionary<string, string>();

	    public Timeout FrameworkTimeout { get; set; }

        #region Equality Checks

        public override bool Equals(object obj)
        {
            // For any object that is not a PendingTest, including null, this falls back to
            // reference equality and so yields false.
            if (!(obj is PendingTest))
                return base.Equals(obj);

            return TestName.Equals(((PendingTest) obj).TestName);
        }

        /// <summary>
        /// TestName must be set before a PendingTest is compared, hashed or printed.
        /// </summary>
        public override int GetHashCode()
        {
            return TestName.GetHashCode();
        }

        public override string ToString()
        {
            return TestName.ToString();
        }

        #endregion


    }
}
