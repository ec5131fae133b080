/*
 * Immutable, serializable data for a scope tooltip: the optional primary test, how it was chosen,
 * how many tests apply, and the scope's durable id.
 */
using System;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	[Serializable]
	public class RdiScopeToolTipInfo
	{
		public RdiScopeToolTipInfo(SimplifiedTest? primaryTest, PrimaryTestSource primaryTestSource, int applicableTestCount, RdiScopeDurableId scopeId)
		{
			PrimaryTest = primaryTest;
			PrimaryTestSource = primaryTestSource;
			ApplicableTestCount = applicableTestCount;
			ScopeId = scopeId;
		}

		public SimplifiedTest? PrimaryTest { get; }
		public int ApplicableTestCount { get; }
		public PrimaryTestSource PrimaryTestSource { get; }
		public RdiScopeDurableId ScopeId { get; }
	}
}
