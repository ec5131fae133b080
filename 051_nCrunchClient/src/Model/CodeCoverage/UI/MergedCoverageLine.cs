/*
 * Groups coverage data for a line: execution times keyed by covering test, plus the exception and
 * entry coverage points.
 */
using System.Collections.Generic;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	public class MergedCoverageLine
	{
		public Dictionary<ModelTest, uint> ExecutionTimesByTest { get; set; }
		public IEnumerable<ExceptionCoveragePoint> ExceptionCoverage { get; set; }
		public IEnumerable<EntryCoveragePoint> EntryCoverage { get; set; }
	}
}
