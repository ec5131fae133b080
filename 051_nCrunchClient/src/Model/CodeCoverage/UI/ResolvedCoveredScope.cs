/*
 * Pairs the chosen primary test with the full list of tests covering a scope; both are set once at
 * construction.
 */
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	public class ResolvedCoveredScope
	{
		public ResolvedCoveredScope(SelectedPrimaryTest primaryTest, List<ModelTest> allCoveringTests)
		{
			PrimaryTest = primaryTest;
			AllCoveringTests = allCoveringTests;
		}

		public SelectedPrimaryTest PrimaryTest { get; }
		public List<ModelTest> AllCoveringTests { get; }
	}
}
