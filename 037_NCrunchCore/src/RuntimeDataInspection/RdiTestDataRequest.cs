/*
 * Base for requests for a test's runtime data, holding the request id, test, storage id and
 * component structures keyed by mapping id. The structure dictionary is marked NonSerialized, so a
 * serializer that honours that attribute skips it. RequiredStructureIds still keeps the structure
 * ids, and the receiver can reattach a dictionary through the public setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    public abstract class RdiTestDataRequest
    {
        [NonSerialized] private Dictionary<int, RdiComponentStructure> _rdiStructuresByComponentMappingId;

        protected RdiTestDataRequest(Guid requestId, TestName contextualTest, string rdiStorageId, Dictionary<int, RdiComponentStructure> rdiStructuresByComponentMappingId)
        {
            RequestId = requestId;
            ContextualTest = contextualTest;
            RdiStorageId = rdiStorageId;
            _rdiStructuresByComponentMappingId = rdiStructuresByComponentMappingId;
            // A null dictionary leaves RequiredStructureIds null, not an empty array, and the ids
            // follow the dictionary's value order.
            RequiredStructureIds = rdiStructuresByComponentMappingId?.Values.Select(c => c.Id).ToArray();
        }

        public Guid RequestId { get; }

        public TestName ContextualTest { get; }

        public string RdiStorageId { get; }

        public RdiComponentStructureId[] RequiredStructureIds { get; }

        public Dictionary<int, RdiComponentStructure> RdiStructuresByComponentMappingId
        {
            get => _rdiStructuresByComponentMappingId;
            set => _rdiStructuresByComponentMappingId = value;
        }

        /// <summary>
        /// A linear scan over the dictionary that returns the first structure with an equal unique
        /// name, or null. It skips null values, but the dictionary itself must be set before the
        /// call.
        /// </summary>
        public RdiComponentStructure GetStructureByComponentUniqueName(ComponentUniqueName componentUniqueName)
        {
            foreach (var componentStructure in RdiStructuresByComponentMappingId)
            {
                if (componentStructure.Value != null && componentStructure.Value.ComponentUniqueName == componentUniqueName)
                {
                    return componentStructure.Value;
                }
            }

            return null;
        }
    }
}
