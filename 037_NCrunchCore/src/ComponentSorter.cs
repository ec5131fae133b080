/*
 * Orders components so that each appears after every component it depends on. In each round it
 * takes the first remaining component whose dependencies are all already placed or outside the
 * input. Dependencies on components that are not in the input never block placement.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Core.GlobalErrorHandling;

namespace nCrunch.Core;

public class ComponentSorter
{
    public IList<SnapshotComponent> SortComponentsInBuildDependencyOrder(IList<SnapshotComponent> components)
    {
        var result = new List<SnapshotComponent>();

        var componentsHash = components.ToHashSet();

        while (componentsHash.Count > 0)
        {
            SnapshotComponent bestComponentToAdd = null;

            foreach (var component in componentsHash)
            {
                // A component waits only while one of its dependencies is still unplaced. For
                // example, with A depending on B, B is placed first and A follows.
                if (component.SnapshotComponentDependencies.Any(r => componentsHash.Contains(r.Component)))
                    continue;

                bestComponentToAdd = component;
                break;
            }

            // When no remaining component can be placed, the references form a cycle. A global
            // error is raised, checked by name so it appears only once, and an empty list is
            // returned instead of a partial order.
            if (bestComponentToAdd == null)
            {
                var errorManager = ServiceLocator.Get<GlobalErrorManager>();
                if (!errorManager.Errors.Any(e => e.Name == "Unable to build projects in this solution due to recursive project references"))
                    errorManager.AddError(new GlobalError("Unable to build projects in this solution due to recursive project references", "NCrunch has detected that there are projects in this solution referencing each other recursively.\r\n\r\nSolutions containing recursive project references are not structurally valid and cannot be built by NCrunch.  Please remove the recursive references and reset the NCrunch engine.", true));

                return new List<SnapshotComponent>();
            }

            componentsHash.Remove(bestComponentToAdd);
            result.Add(bestComponentToAdd);
        }

        return result;
    }
}
