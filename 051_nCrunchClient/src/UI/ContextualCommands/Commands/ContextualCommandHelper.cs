/*
 * Replaces the test identifiers in a selection with the data store's model tests, passing other
 * objects through unchanged and dropping duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public static class ContextualCommandHelper
    {
        public static object[] ConvertTestsToModelTests(object[] contextualObjects)
        {
            var results = new List<object>();

            var dataStore = ServiceLocator.Get<IModelDataStore>();
            foreach (var obj in contextualObjects)
            {
                if (obj is TestName name)
                    results.Add(dataStore.GetTest(name));
                else if (obj is SimplifiedTest test)
                    results.Add(dataStore.GetTest(test.TestName));
                else
                    results.Add(obj);
            }

            // Distinct uses default equality and keeps first-seen order. A TestName and a
            // SimplifiedTest for the same test collapse to one entry when GetTest yields equal
            // results.
            return results.Distinct().ToArray();
        }
    }
}
