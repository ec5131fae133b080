/*
 * A scoring pass over pipeline tests, in which each valuer shown adds to the Value of the tests it
 * matches.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Core;

namespace nCrunch.Client.TestPipeline.TestValuers
{
    public interface ITestValuer
    {
        void ValueTests(SnapshotComponent component, IList<TestInPipeline> tests);
    }
}
