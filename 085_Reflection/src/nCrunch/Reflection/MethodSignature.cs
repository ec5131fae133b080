/*
 * Holds a method's name and parameter type names, serializes them through the project's
 * serializer, and compares or hashes them with generic type names simplified first. Id is an FNV64
 * hash of the name and the simplified parameter names, computed on first use and cached. The cache
 * is not serialized, so a deserialized instance recomputes it. Equals and the == operator both go
 * through IsMatchFor.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Serialization;
namespace nCrunch.Reflection
{
    [RequiresTypeForSerialization(typeof(string[]))]
    public class MethodSignature : ISelfSerializable
    {
        [CacheForSerialization]
        private string name;

        [CacheForSerialization]
        private string[] parameterTypes;

        [NonSerialized]
        private ulong? cachedId;

        public MethodSignature(string memberName, string[] parameterTypeNames)
        {
            parameterTypes = parameterTypeNames;
            name = memberName;
        }

        /// <summary>
        /// Reads the fields in the same order and with the same flags that Serialize writes them;
        /// changing one side alone breaks round-tripping.
        /// </summary>
        public void Deserialize(DeserializationContext context)
        {
            name = context.Serializer.DeserializeKnownType<string>(context, true, false);
            parameterTypes = context.Serializer.DeserializeKnownType<string[]>(context, false, true);
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<string>(context, name, true, false);
            context.Serializer.SerializeKnownType<string[]>(context, parameterTypes, false, true);
        }

        /// <summary>
        /// A null name and null entries add nothing to the hash, so ("Foo", [null, "X"]) gets the
        /// same Id as ("Foo", ["X"]). Simplifying each name before hashing gives names that
        /// IsMatchFor treats as equal the same contribution.
        /// </summary>
        public static ulong ComputeId(string memberName, IEnumerable<string> parameterTypeNames)
        {
            var fnv64 = new FNV64();
            if (memberName != null)
                fnv64.AddToHash(memberName);

            if (parameterTypeNames != null)
            {
                foreach (var name in parameterTypeNames)
                {
                    var typeName = name;
                    if (typeName != null)
                        fnv64.AddToHash(SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(typeName));
                }
            }

            return fnv64.Value;
        }

        public ulong Id
        {
            get
            {
                if (!cachedId.HasValue)
                    cachedId = ComputeId(name, parameterTypes);
                return cachedId.Value;
            }
        }

        /// <summary>
        /// Lengths are checked only when both arrays are present, so a null array on either side
        /// matches any parameter list once the names agree. Names compare ordinally and
        /// case-sensitively.
        /// </summary>
        public bool IsMatchFor(string memberName, string[] parameterTypeNames)
        {
            if (parameterTypes != null && parameterTypeNames != null && parameterTypes.Length != parameterTypeNames.Length)
                return false;

            if (!string.Equals(name, memberName))
                return false;

            if (parameterTypes != null && parameterTypeNames != null)
            {
                for (var i = 0; i < parameterTypes.Length; i++)
                {
                    if (!IsMatchFor(parameterTypes[i], parameterTypeNames[i]))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Two nulls match and a single null never does; otherwise both names are simplified first,
        /// so generic spellings that simplify alike compare equal.
        /// </summary>
        private bool IsMatchFor(string a, string b)
        {
            if (a == null && b == null)
                return true;

            if (a == null || b == null)
                return false;

            a = SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(a);
            b = SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(b);

            return a == b;
        }

        public string[] ParameterTypeNames
        {
            get
            {
                return parameterTypes;
            }
        }
        public string MemberName
        {
            get
            {
                return name;
            }
        }
        public override bool Equals(object other)
        {
            if ((object)this == other)
                return true;
            if (!(other is MethodSignature))
                return false;
            var methodSignature = (MethodSignature)other;
            return IsMatchFor(methodSignature.name, methodSignature.parameterTypes);
        }

        public bool Equals(MethodSignature other)
        {
            if ((object)this == (object)other)
                return true;
            if (other == null)
                return false;

            return IsMatchFor(other.name, other.parameterTypes);
        }
        /// <summary>
        /// Equal signatures always share a name, so hashing only the name keeps GetHashCode
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return name.GetHashCode();
        }
        /// <summary>
        /// Two nulls are equal and a single null is not; only non-null pairs reach Equals.
        /// </summary>
        public static bool operator ==(MethodSignature left, MethodSignature right)
        {
            if (((object)left == null) != ((object)right == null))
                return false;
            if ((object)left == null)
                return true;
            return left.Equals(right);
        }
        public static bool operator !=(MethodSignature left, MethodSignature right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Shows only the member name, so overloads print alike.
        /// </summary>
        public override string ToString()
        {
            return MemberName;
        }
    }
}
