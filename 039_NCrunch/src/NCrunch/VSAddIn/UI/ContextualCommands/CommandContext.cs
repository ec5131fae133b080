/*
 * Collects the objects a contextual command can act on, indexed by each object's exact runtime
 * type, plus an optional adjective for command descriptions. The fluent With methods and
 * AddObjects fill the index. GetObjectTypesInContext and GetObjectsOfTypes read it back so callers
 * can match commands to what is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.Client.UI.ContextualCommands
{
    public class CommandContext
    {
        /// <summary>
        /// Keys are runtime types, not declared types, so a base class or interface key never
        /// matches stored objects.
        /// </summary>
        private readonly IDictionary<Type, List<object>> objectsInContext = new Dictionary<Type, List<object>>();
        private string adjective;

        public CommandContext()
        {}

        public CommandContext WithAdjective(string adjective)
        {
            this.adjective = adjective;
            return this;
        }

        public string Adjective
        {
            get { return adjective; }
        }

        public CommandContext WithObjects<T>(IEnumerable<T> objectsInContext)
        {
            AddObjects(objectsInContext.Cast<object>());
            return this;
        }

        public CommandContext WithObject<T>(T obj)
        {
            AddObjects(new[] { (object)obj });
            return this;
        }

        /// <summary>
        /// Appends to the list for a type if one exists, otherwise creates it; a null from TryGet
        /// counts as no entry.
        /// </summary>
        private void AddObjectsOfType(Type type, IEnumerable<object> objects)
        {
            var existingList = objectsInContext.TryGet(type);
            if (existingList == null)
            {
                existingList = new List<object>(objects);
                objectsInContext.Add(type, existingList);
            }
            else
            {
                existingList.AddRange(objects);
            }
        }

        public void AddObjects(IEnumerable<object> objectsToInclude)
        {
            // Nulls are dropped, and duplicates are removed only within this call; the same object
            // passed in a later call is stored again. Example: [a, null, a, b], with a and b of
            // one type, stores [a, b].
            var actualObjects = objectsToInclude.Where(o => o != null).Distinct();
            var objectsByType = actualObjects.GroupBy(o => o.GetType());
            foreach (var groupedObjects in objectsByType)
            {
                AddObjectsOfType(groupedObjects.Key, groupedObjects);
            }
        }

        public void RemoveObjectOfType(Type type)
        {
            objectsInContext.Remove(type);
        }

        public Type[] GetObjectTypesInContext()
        {
            return objectsInContext.Select(x => x.Key).ToArray();
        }

        /// <summary>
        /// Results follow the order of the types argument, and types with no entry are skipped, so
        /// an unmatched request yields an empty array.
        /// </summary>
        public object[] GetObjectsOfTypes( params Type[] types )
        {
            var objects = new List<object>();

            foreach (var type in types)
            {
                var objectsOfType = objectsInContext.TryGet(type);
                if (objectsOfType != null)
                    objects.AddRange(objectsOfType);
            }

            return objects.ToArray();
        }
    }
}
