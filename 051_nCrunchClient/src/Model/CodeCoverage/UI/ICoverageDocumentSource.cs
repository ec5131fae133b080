/*
 * Supplies one document's coverage for display. It gives the covering tests both as model tests
 * and as a name set, and the document's line count and path. Per line, it gives the visible line,
 * exception and entry coverage points, plus the first runtime-data scope that starts or ends on
 * that line.
 */
using System.Collections.Generic;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public interface ICoverageDocumentSource
    {
        IEnumerable<ModelTest> CoveringTests { get; }
        HashSet<TestName> CoveringTestNames { get; }
        int LineCount { get; }
        FilePath FilePath { get; }

        IEnumerable<IVisibleLineCoveragePoint> GetLineCoveragePoints(int lineIndex);
        IEnumerable<ExceptionCoveragePoint> GetExceptionCoveragePoints(int lineIndex);
        IEnumerable<EntryCoveragePoint> GetEntryCoveragePoints(int lineIndex);
        RdiScope GetFirstScopeStartingOnLine(int lineIndex);
        RdiScope GetFirstScopeEndingOnLine(int lineIndex);
    }
}
