/*
 * Defines the hide filters that the tests window can apply, each deciding whether a test or a
 * component stays visible. Every test filter except HideIgnoredTests keeps ignored tests, and
 * components are hidden only by HidePassingTests and HideIgnoredTests.
 */
using System;
using nCrunch.Client.Model;

namespace nCrunch.Client.UI.TestTree
{
	public abstract class TestTreeUIFilter
	{
		public abstract bool TestIsIncluded(ModelTest test);
		public abstract bool ComponentIsIncluded(ModelComponent component);

		[Serializable]
		public class HidePassingTests : TestTreeUIFilter
		{
			/// <summary>
			/// A test is kept if it has not run, did not pass, or is ignored. A component is hidden
			/// in any of the three build-successful states.
			/// </summary>
			public override bool TestIsIncluded(ModelTest test) => (!test.HasRun || !test.ExecutionOutput.IsPass) || test.IsIgnored;
			public override bool ComponentIsIncluded(ModelComponent component) => ((component.State.Status!=ModelComponentStatus.BuildSuccessful) &&
																				   (component.State.Status!=ModelComponentStatus.LastBuildSuccessfulAndOutOfDate) &&
																				   (component.State.Status!=ModelComponentStatus.LastBuildSuccessfulAndRebuilding));
		}

		[Serializable]
		public class HideFailingTests : TestTreeUIFilter
		{
			/// <summary>
			/// A test is kept if it has not run, did not fail, or is ignored.
			/// </summary>
			public override bool TestIsIncluded(ModelTest test) => (!test.HasRun || !test.ExecutionOutput.IsFail) || test.IsIgnored;
			public override bool ComponentIsIncluded(ModelComponent component) => true;
		}

		[Serializable]
		public class HideUnexecutedTests : TestTreeUIFilter
		{
			/// <summary>
			/// A test is kept only if it has run or is ignored.
			/// </summary>
			public override bool TestIsIncluded(ModelTest test) => test.HasRun || test.IsIgnored;
			public override bool ComponentIsIncluded(ModelComponent component) => true;
		}

		[Serializable]
		public class HideIgnoredTests : TestTreeUIFilter
		{
			public override bool TestIsIncluded(ModelTest test) => !test.IsIgnored;
			public override bool ComponentIsIncluded(ModelComponent component) => component.State.Status!=ModelComponentStatus.Ignored;
		}
	}
}
