/*
 * Enumerates coverage points, including those of tests that have been removed.
 */
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public interface IEnumerableWithRemovedTests
    {
        IEnumerable<CoveragePoint> EnumerateWithRemovedTests();
    }
}
