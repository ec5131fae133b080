/*
 * Declares how coverage line data is applied to tests and components, with a callback that
 * receives progress messages as strings.
 */
using System.Collections.Generic;

namespace nCrunch.Client.Model
{
    public interface ICodeCoverageMerger
    {
        void PopulateTestCoveredLines(IList<UITest> tests, IEnumerable<UIComponent> components,
                                      System.Action<string> progressReportingAction);

        void MapAllTestLineDataToLatestVersion();
        void ApplyTestCoveredLinesToComponent(IList<UITest> tests, UIComponent component);
    }
}
