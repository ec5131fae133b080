/*
 * Signals that no RDI structure exists for a component mapping id, which is carried in both the
 * message and the ComponentMappingId property.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiStructureNotFoundException : Exception
    {
        public RdiStructureNotFoundException(int componentMappingId) : base("RDI structure with mapping ID " + componentMappingId + " was not found")
        {
            ComponentMappingId = componentMappingId;
        }

        public int ComponentMappingId { get; }
    }
}
