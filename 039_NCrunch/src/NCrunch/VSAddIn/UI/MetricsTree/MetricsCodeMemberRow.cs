/*
 * Shows one code member in the metrics tree as a row named after its file, and double-clicking the
 * row opens that file. Line and coverage metrics are computed once, in the constructor, and only
 * when the member has coverage data. Otherwise every count reads 0 and the percentage reads null.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Core.Configuration;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
	public class MetricsCodeMemberRow : MetricsTreeRow
	{
		private readonly UICodeMember _codeMember;
		/// <summary>
		/// Stays null when the member has no coverage data, and each metric property checks for
		/// that.
		/// </summary>
		private CodeMemberMetrics _metrics;

		public MetricsCodeMemberRow(string id, ISnapshotConfig snapshotConfig, UICodeMember codeMember, HashSet<TestName> testsTargetedByFilter)
			: base(id, snapshotConfig)
		{
			_codeMember = codeMember;
			// The image index is fixed at 3 for code member rows, where directory rows use 1.
			PrimaryImageIndex = 3;
			Name = codeMember.FilePath.GetFileName();
		    var codeCoverage = codeMember.CodeCoverage;
		    if (codeCoverage == null)
		        return;
			_metrics = new CodeMemberMetrics(codeMember, testsTargetedByFilter);
		}

		public override object GetContextualObject()
		{
			return _codeMember;
		}

		public override void DoubleClick()
		{
			ServiceLocator.Get<IAutomationIntegrator>().JumpToDocument(_codeMember.FilePath);
		}

		public override string Id
		{
			// The row reports the code member's own Id, not the id string passed to the base
			// constructor.
			get { return _codeMember.Id.ToString(); }
		}

		public override int CodeLines
		{
			get { return _metrics != null ? _metrics.CodeLines : 0; }
		}

		public override int CompiledLines
		{
			get { return _metrics != null ? _metrics.CompiledLines : 0; }
		}

		public override int CoveredLines
		{
			get { return _metrics != null ? _metrics.CoveredLines : 0; }
		}

		public override int UncoveredLines
		{
			get { return _metrics != null ? _metrics.UncoveredLines : 0; }
		}

		public override decimal? CodeCoveragePercentage
		{
			get { return _metrics != null ? _metrics.CodeCoveragePercentage : null; }
		}
	}
}
