/*
 * Declares how tests' covered-line data is filled from components, moved to the latest version,
 * and applied back to one component.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage
{
    public interface ICodeCoverageMerger
    {
        void PopulateTestCoveredLines(IList<ModelTest> tests, IEnumerable<ModelComponent> components, Action<string> progressReportingAction);
        void MapAllTestLineDataToLatestVersion();
        void ApplyTestCoveredLinesToComponent(IList<ModelTest> tests, ModelComponent component);
    }
}
