/*
 * Turns a UI element (test name, component, namespace or category) into the model tests it stands
 * for, as a lazy sequence that runs only when enumerated. Each case either expands a fixture or
 * component or scans AllTests with a filter. Every case except a single named test drops explicit
 * tests unless showExplicitTests is set. An element of any other type yields an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        public IEnumerable<ModelTest> GetTestsForElement(object element, bool includeFixtureTest, bool showExplicitTests)
        {
            switch (element)
            {
                case TestName name:
                {
                    var elementId = name;

                    // For a fixture, its own test comes first and only when requested; unlike its
                    // children, it is not filtered by the explicit flag.
                    if (elementId.IsFixtureTest)
                    {
                        if (includeFixtureTest)
                            yield return GetTest(elementId);

                        foreach (var test in GetAllTestsForFixture(elementId))
                        {
                            if (!showExplicitTests && test.DiscoveryData.IsExplicit)
                                continue;

                            yield return test;
                        }
                    }
                    else
                    {
                        // A single named test is returned even when it is explicit and
                        // showExplicitTests is false.
                        yield return GetTest(elementId);
                    }

                    break;
                }

                case ComponentUniqueName name:
                {
                    var elementId = name;

                    foreach (var test in GetAllTestsForComponent(elementId))
                    {
                        if (!showExplicitTests && test.DiscoveryData.IsExplicit)
                            continue;

                        yield return test;
                    }

                    break;
                }

                case UINamespace uiNamespace:
                {
                    var id = uiNamespace;
                    var ns = id.Namespace;

                    foreach (var test in AllTests)
                    {
                        // A test is kept when its namespace equals ns exactly, or when the element
                        // is a segment and the test's namespace starts with ns as a plain string
                        // prefix, e.g. segment "Foo" keeps "Foo.Bar"; a null ns matches only tests
                        // with a null namespace.
                        if (test.DiscoveryData.Namespace != ns &&
                            (!id.IsSegment || ns == null || null == test.DiscoveryData.Namespace ||
                             !test.DiscoveryData.Namespace.StartsWith(ns)))
                        {
                            continue;
                        }

                        if (!showExplicitTests && test.DiscoveryData.IsExplicit)
                            continue;

                        yield return test;
                    }

                    break;
                }

                case UICategory category:
                {
                    var ns = category.Category;

                    foreach (var test in AllTests)
                    {
                        // A test is kept when it lists the category; a null category instead
                        // collects the tests that have no categories at all.
                        if (!test.DiscoveryData.Categories.Contains(ns) &&
                            !(ns == null && test.DiscoveryData.Categories.Length == 0))
                        {
                            continue;
                        }

                        if (!showExplicitTests && test.DiscoveryData.IsExplicit)
                            continue;

                        yield return test;
                    }

                    break;
                }
            }
        }
    }
}
