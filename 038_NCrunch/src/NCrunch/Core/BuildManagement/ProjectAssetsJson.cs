/*
 * Lazily yields, as JProperty values, every grandchild of each property whose name matches name
 * case-insensitively, searching the object stored on owner's Json under a key taken from
 * StringTable. MoveNext drives three nested enumerators (top-level properties, a matching
 * property's children, and each child's children) and resumes wherever the last yield left off.
 * The state field tracks the phase: 0 before the first call, 1 right after a yield, and negative
 * values while running or inside a nested loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using nCrunch.Common;

namespace nCrunch.Core.BuildManagement;

[Serializable]
public partial class ProjectAssetsJson
{
    private sealed partial class MatchingPropertiesIterator : IEnumerable<JToken>, IEnumerable, IEnumerator<JToken>, IDisposable, IEnumerator
    {
        [DebuggerHidden]
        public MatchingPropertiesIterator(int initialState)
        {
            // Enumeration only begins when this is 0; any other starting value falls to the
            // default case, and MoveNext returns false at once.
            state = initialState;
            initialThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        bool IEnumerator.MoveNext()
        {
            // Any exception disposes the iterator before it propagates, so open nested enumerators
            // are released.
            try
            {
                ProjectAssetsJson projectAssetsJson = owner;
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        {
                            state = -1;
                            // The value under this key is cast to JObject, so it must be an object
                            // for enumeration to start.
                            JObject jObject = (JObject)projectAssetsJson.Json[StringTable.Get(-2120392349)];
                            propertyEnumerator = ((JToken)jObject).Children().GetEnumerator();
                            state = -3;
                            break;
                        }
                    case 1:
                        state = -5;
                        break;
                }

                // The innermost enumerator is drained before the next level is advanced, so all
                // grandchildren of one child come out before the next child or property is
                // visited.
                while (true)
                {
                    if (grandchildEnumerator != null)
                    {
                        if (grandchildEnumerator.MoveNext())
                        {
                            // A grandchild that is not a JProperty throws InvalidCastException
                            // here, which the catch turns into disposal plus rethrow.
                            JProperty jProperty = (JProperty)grandchildEnumerator.Current;
                            current = jProperty;
                            state = 1;
                            return true;
                        }
                        DisposeGrandchildEnumerator();
                        grandchildEnumerator = null;
                    }

                    if (childEnumerator != null)
                    {
                        if (childEnumerator.MoveNext())
                        {
                            JToken child = childEnumerator.Current;
                            grandchildEnumerator = child.Children().GetEnumerator();
                            state = -5;
                            continue;
                        }
                        DisposeChildEnumerator();
                        childEnumerator = null;
                    }

                    if (propertyEnumerator.MoveNext())
                    {
                        JProperty property = (JProperty)propertyEnumerator.Current;
                        // Properties that do not match are skipped by continuing the loop, and
                        // each matching property contributes its grandchildren in turn.
                        if (property.Name.CompareCaseInsensitive(name))
                        {
                            childEnumerator = ((JToken)property).Children().GetEnumerator();
                            state = -4;
                        }
                        continue;
                    }

                    // Running out of top-level properties ends the sequence; state is left at -3,
                    // so later calls hit the default case and return false.
                    DisposePropertyEnumerator();
                    propertyEnumerator = null;
                    return false;
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }
    }
}
