/*
 * Describes a member by its name and the list of its parameter type names, and compares and hashes
 * such descriptions. Names built from reflection follow a fixed textual scheme for by-ref,
 * pointer, array, generic parameter and open generic types. Matching and ComputeId both pass each
 * parameter name through SimplifiedGenericNameBuilder first. Serialize and Deserialize carry only
 * the name and the parameter list, and the 64-bit id is cached on first use.
 */
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace nCrunch.TestExecution.Reflection
{
    [RequiresTypeForSerialization(typeof(String[]))]
    public class MethodSignature : ISelfSerializable
    {
        [CacheForSerialization]
        private string _memberName;
        [CacheForSerialization]
        private string[] _parameterTypeNames;

        /// <summary>
        /// Not serialized; it is recomputed from the name and parameters on the first Id read after
        /// Deserialize.
        /// </summary>
        [NonSerialized]
        private ulong? _id;

        private MethodSignature()
        {
        }

        public void Deserialize(DeserializationContext context)
        {
            // Must read the name and the parameter array in the order Serialize writes them.
            _memberName = context.Serializer.DeserializeKnownType<string>(context, true, false);
            _parameterTypeNames = context.Serializer.DeserializeKnownType<string[]>(context, false, true);
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<string>(context, _memberName, true, false);
            context.Serializer.SerializeKnownType<string[]>(context, _parameterTypeNames, false, true);
        }

        public MethodSignature(string memberName, string[] parameterTypeNames)
        {
            // A null parameter array is kept as null; IsMatchFor then treats it as matching any
            // parameter list, and ToString prints the bare name.
            _parameterTypeNames = parameterTypeNames;
            _memberName = memberName;
        }

        /// <summary>
        /// A member without parameters, such as a field.
        /// </summary>
        public MethodSignature(string memberName) : this(memberName, new string[0])
        {
        }

        public MethodSignature(MethodBase method)
        {
            _memberName = method.Name;
            // Each parameter type is rendered by getParameterTypeName; example: Foo(ref int x,
            // string[] y) gives "Foo" with "System.Int32&" and "System.String[]".
            _parameterTypeNames = method.GetParameters().Select(p => getParameterTypeName(p.ParameterType)).ToArray();
        }

        private string getParameterTypeName(Type parameterType)
        {
            // getParameterTypeNameString unwraps the by-ref or pointer layer to reach the element
            // type, and the marker is appended afterward.
            if (parameterType.IsByRef)
                return getParameterTypeNameString(parameterType) + "&";

            if (parameterType.IsPointer)
                return getParameterTypeNameString(parameterType) + "*";

            return getParameterTypeNameString(parameterType);
        }

        private string getParameterTypeNameString(Type parameterType)
        {
            // Array, by-ref and pointer types recurse on their element type, so nested wrappers
            // build inside out; example: int*[] gives "System.Int32*" and then "[]".
            if (parameterType.HasElementType)
            {
                if (parameterType.IsArray)
                    return getParameterTypeName(parameterType.GetElementType()) + constructArraySuffix(parameterType.GetArrayRank());

                return getParameterTypeName(parameterType.GetElementType());
            }

            // Constructed types that still contain generic parameters are spelled out by hand,
            // because reflection gives them no full name.
            if (!parameterType.IsGenericParameter && ExecutionPlatform.GetContainsGenericParameters(parameterType))
                return constructComplexGenericTypeName(parameterType);

            if (parameterType.FullName != null)
                return parameterType.FullName;

            // A bare generic parameter renders as "!!n" for a method's type parameter at position
            // n and as "!n" for a type's; example: T in Foo<T>(T t) gives "!!0".
            if (ExecutionPlatform.GetDeclaringMethod(parameterType) != null)
                return "!!" + parameterType.GenericParameterPosition;

            return "!" + parameterType.GenericParameterPosition;
        }

        private string constructArraySuffix(int rank)
        {
            // Rank 1 gives "[]", and rank n gives n-1 commas between brackets; example: rank 3
            // gives "[,,]".
            if (rank == 1)
                return "[]";

            var suffix = new StringBuilder("[");
            for (int i = 1; i < rank; i++)
                suffix.Append(',');
            suffix.Append("]");
            return suffix.ToString();
        }

        private string constructComplexGenericTypeName(Type parameterType)
        {
            StringBuilder complexName;
            // A nested type starts with its declaring type's full name plus "+"; any other type
            // starts with its namespace, if it has one, plus a period.
            if (parameterType.DeclaringType != null)
                complexName = new StringBuilder(parameterType.DeclaringType.FullName + "+" + parameterType.Name);
            else if (parameterType.Namespace == null)
                complexName = new StringBuilder(parameterType.Name);
            else
                complexName = new StringBuilder(parameterType.Namespace + "." + parameterType.Name);
            bool firstPass = true;

            // Example: List<T>, with T the method's first type parameter, gives
            // "System.Collections.Generic.List`1[[!!0, " followed by the assembly full name that
            // ExecutionPlatform.GetAssembly returns for T, then "]]".
            if (parameterType.GetGenericArguments().Length != 0)
            {
                complexName.Append("[");
                foreach (Type argument in parameterType.GetGenericArguments())
                {
                    if (firstPass)
                        firstPass = false;
                    else
                        complexName.Append(",");

                    complexName.Append("[");
                    complexName.Append(getParameterTypeNameString(argument));
                    complexName.Append(", ");
                    complexName.Append(ExecutionPlatform.GetAssembly(argument).FullName);
                    complexName.Append("]");
                }
                complexName.Append("]");
            }
            return complexName.ToString();
        }

        public static ulong ComputeId(string memberName, IEnumerable<string> parameterTypeNames)
        {
            var accumulator = new FNV64(2166136261ul);
            // A null name, a null list and null entries are skipped rather than hashed, so each
            // adds nothing to the id.
            if (memberName != null)
                accumulator.AddToHash(memberName);
            if (parameterTypeNames != null)
            {
                foreach (var parameterTypeName in parameterTypeNames)
                {
                    if (parameterTypeName != null)
                        accumulator.AddToHash(SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(parameterTypeName));
                }
            }

            return accumulator.Value;
        }

        public ulong Id
        {
            get
            {
                if (!_id.HasValue)
                    _id = ComputeId(_memberName, _parameterTypeNames);
                return _id.Value;
            }
        }

        public bool IsMatchFor(string memberName, string[] parameterTypeNames)
        {
            // A length mismatch rejects only when both lists exist; if either list is null, the
            // name alone decides.
            if (_parameterTypeNames != null && parameterTypeNames != null && _parameterTypeNames.Length != parameterTypeNames.Length)
                return false;
            if (!string.Equals(_memberName, memberName))
                return false;
            if (_parameterTypeNames != null && parameterTypeNames != null)
            {
                for (var i = 0; i < _parameterTypeNames.Length; i++)
                {
                    if (!parameterIsMatch(_parameterTypeNames[i], parameterTypeNames[i]))
                        return false;
                }
            }
            return true;
        }

        private bool parameterIsMatch(string name1, string name2)
        {
            // Two nulls match and one null does not; otherwise both names are compared after
            // simplification.
            if (name1 == null && name2 == null)
                return true;
            if (name1 == null || name2 == null)
                return false;

            name1 = SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(name1);
            name2 = SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(name2);

            return name1 == name2;
        }

        public string[] ParameterTypeNames
        {
            get { return _parameterTypeNames; }
        }

        public string MemberName
        {
            get { return _memberName; }
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is MethodSignature))
                return false;

            var otherFSD = (MethodSignature)other;
            // Equality goes through IsMatchFor, so a signature with a null parameter list equals
            // any signature with the same name.
            return IsMatchFor(otherFSD._memberName, otherFSD._parameterTypeNames);
        }

        public bool Equals(MethodSignature other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other == null)
                return false;

            return IsMatchFor(other._memberName, other._parameterTypeNames);
        }

        public override int GetHashCode()
        {
            // Only the name is hashed, which keeps equal signatures together even when one has a
            // null parameter list or the names differ before simplification.
            return _memberName.GetHashCode();
        }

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

        public override string ToString()
        {
            if (ParameterTypeNames == null)
                return MemberName;

            // Example: "Foo(System.Int32&, System.String[])".
            return MemberName + "(" + ParameterTypeNames.JoinAsStrings(", ") + ")";
        }
    }
}
