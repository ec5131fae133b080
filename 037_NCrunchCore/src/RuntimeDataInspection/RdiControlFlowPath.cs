/*
 * A serializable value type for a control-flow step from an origin line id to a destination line
 * id, with value equality so paths can be compared and used as keys. Equals, == and != all compare
 * origin and destination with the default comparer of the line id type.
 */
using System;
using System.Collections.Generic;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public struct RdiControlFlowPath
    {
        public RdiControlFlowPath(RdiControlFlowLineDurableId origin, RdiControlFlowLineDurableId destination)
        {
            Origin = origin;
            Destination = destination;
        }

        public RdiControlFlowLineDurableId Origin { get; }
        public RdiControlFlowLineDurableId Destination { get; }

        public override bool Equals(object obj)
        {
            // Any other type, including null, is unequal.
            if (!(obj is RdiControlFlowPath))
                return false;

            var path = (RdiControlFlowPath) obj;

            return EqualityComparer<RdiControlFlowLineDurableId>.Default.Equals(Origin, path.Origin) && EqualityComparer<RdiControlFlowLineDurableId>.Default.Equals(Destination, path.Destination);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // XOR makes the hash symmetric, so A to B and B to A share a hash and A to A
                // hashes to zero; Equals still tells them apart.
                return Origin.GetHashCode() ^ Destination.GetHashCode();
            }
        }

        public override string ToString()
        {
            return $"{Origin} to {Destination}";
        }

        public static bool operator ==(RdiControlFlowPath left, RdiControlFlowPath right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RdiControlFlowPath left, RdiControlFlowPath right)
        {
            return !(left == right);
        }
    }
}
