/*
 * Resolves a tree-node key into the model tests it covers, yielding them lazily; the key's runtime
 * type selects the rule for a test or fixture, a component, a namespace or a category. Explicit
 * tests are skipped unless includeChildren is set.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Core.Impl;

namespace nCrunch.Client.Model
{
  public partial class ModelDataStore : IModelDataStore
  {
    private IEnumerable<ModelTest> GetTests(object key, bool includeFixture, bool includeChildren)
    {
      if (key is TestName)
      {
        TestName testName = (TestName)key;
        // A plain test is yielded alone, whatever the two flags say.
        if (!testName.IsFixtureTest)
        {
          yield return this.GetTest(testName);
          yield break;
        }
        // The fixture's own entry comes first only on request; its member tests follow.
        if (includeFixture)
          yield return this.GetTest(testName);
        foreach (ModelTest modelTest in this.GetAllTestsForFixture(testName))
        {
          if (includeChildren || !modelTest.DiscoveryData.IsExplicit)
            yield return modelTest;
        }
      }
      else if (key is ComponentUniqueName)
      {
        ComponentUniqueName componentName = (ComponentUniqueName)key;
        foreach (ModelTest modelTest in this.GetAllTestsForComponent(componentName))
        {
          if (!includeChildren && modelTest.DiscoveryData.IsExplicit)
            continue;
          yield return modelTest;
        }
      }
      else if (key is UINamespace)
      {
        UINamespace uiNamespace = (UINamespace)key;
        string ns = uiNamespace.Namespace;
        foreach (ModelTest modelTest in this.AllTests)
        {
          // Keeps exact namespace matches and, for a segment key, any namespace starting with it,
          // so segment Foo also takes Foo.Bar.
          if (!(modelTest.DiscoveryData.Namespace == ns) && (!uiNamespace.IsSegment || ns == null || (modelTest.DiscoveryData.Namespace == null || !modelTest.DiscoveryData.Namespace.StartsWith(ns))) || !includeChildren && modelTest.DiscoveryData.IsExplicit)
            continue;
          yield return modelTest;
        }
      }
      else if (key is UICategory)
      {
        string category = ((UICategory)key).Category;
        foreach (ModelTest modelTest in this.AllTests)
        {
          // A null category matches only tests that carry no categories.
          if (!((IEnumerable<string>)modelTest.DiscoveryData.Categories).Contains<string>(category) && (category != null || modelTest.DiscoveryData.Categories.Length != 0) || !includeChildren && modelTest.DiscoveryData.IsExplicit)
            continue;
          yield return modelTest;
        }
      }
    }
  }
}
