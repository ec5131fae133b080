/*
 * Filters a component's test names, returning them with the ignored ones removed.
 */
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public interface IIgnoredTestIdentifier
    {
        IEnumerable<TestName> RemoveIgnoredTestIds(ComponentUniqueName componentUniqueName, IEnumerable<TestName> testIds);
    }
}
