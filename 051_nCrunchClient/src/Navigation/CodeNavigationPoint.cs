/*
 * A navigation target made of a kind, a document position, an optional test and a component. The
 * constructor computes a 64-bit FNV hash of these once, and equality compares only that stored
 * hash. GetHashCode instead combines the members' own hash codes.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Client.Navigation
{
    [Serializable]
    public class CodeNavigationPoint
    {
        private ulong _id;
        public CodeNavigationPoint(CodeNavigationPointKind pointKind, DocumentPosition position, TestName test, ComponentUniqueName component)
        {
            PointKind = pointKind;
            Position = position;
            Test = test;
            Component = component;

            // The kind seeds the hash, then position, component and test are folded in. Test is
            // null for points such as build failures and is then skipped. Position is dereferenced
            // here, so it must not be null.
            var hash = new FNV64((ulong)PointKind);
            Position.AddToHash(ref hash);
            Component.AddToHash(ref hash);
            Test?.AddToHash(ref hash);

            _id = hash.Value;
        }
        public CodeNavigationPointKind PointKind { get; private set; }
        public DocumentPosition Position { get; private set; }
        public TestName Test { get; private set; }
        public ComponentUniqueName Component { get; private set; }

        public override bool Equals(object obj)
        {
            var anotherPoint = obj as CodeNavigationPoint;
            if (anotherPoint == null)
                return false;

            // Points built from equal kind, position, component and test always produce the same
            // id and so compare equal.
            return anotherPoint._id == _id;
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 before each XOR makes the result depend on which member each hash
            // came from.
            return ((((int)PointKind*397) ^ (Position != null ? Position.GetHashCode() : 0))*397 ^ (Test != null ? Test.GetHashCode() : 0))*397 ^ Component.GetHashCode();
        }

        public static bool operator ==(CodeNavigationPoint left, CodeNavigationPoint right)
        {
            // The static object.Equals returns true when both are null and false when only one is.
            // Otherwise it calls the override above.
            return Equals(left, right);
        }

        public static bool operator !=(CodeNavigationPoint left, CodeNavigationPoint right)
        {
            return !Equals(left, right);
        }
    }
}
